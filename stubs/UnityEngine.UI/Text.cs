// Stand-in for UnityEngine.UI.Text and UnityEngine.TextGenerator/TextGenerationSettings (Unity UI), written from the game's calls.
using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    /// <summary>A label that holds its text and settings; its preferred size is estimated from them.</summary>
    public class Text : MaskableGraphic
    {
        string value = "";
        TextGenerator layoutGenerator;

        public virtual string text
        {
            get { return value; }
            set { this.value = value ?? ""; }
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        /// <summary>
        /// This is fixed at 1, so the size estimate is never scaled by a canvas, whereas Unity
        /// takes the canvas scale factor for dynamic fonts.
        /// </summary>
        public float pixelsPerUnit { get { return 1f; } }
        public virtual float minHeight { get { return 0f; } }

        public TextGenerator cachedTextGeneratorForLayout
        {
            get { return layoutGenerator ?? (layoutGenerator = new TextGenerator()); }
        }

        /// <summary>Width of the longest line, unwrapped.</summary>
        public virtual float preferredWidth
        {
            get { return cachedTextGeneratorForLayout.GetPreferredWidth(value, GetGenerationSettings(Vector2.zero)); }
        }

        /// <summary>Height of the text wrapped at the rect's current width.</summary>
        public virtual float preferredHeight
        {
            get
            {
                var rt = rectTransform;
                float width = rt != null ? rt.rect.width : 0f;
                return cachedTextGeneratorForLayout.GetPreferredHeight(value, GetGenerationSettings(new Vector2(width, 0f)));
            }
        }

        /// <summary>
        /// Only five fields are filled here, whereas Unity also copies font, line spacing,
        /// alignment, vertical overflow and best-fit settings; none of these affect the estimate
        /// here.
        /// </summary>
        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                generationExtents = extents,
                fontSize = fontSize,
                richText = supportRichText,
                horizontalOverflow = horizontalOverflow,
                scaleFactor = pixelsPerUnit,
            };
        }
    }
}

namespace UnityEngine
{
    public struct TextGenerationSettings
    {
        public int fontSize;
        public bool richText;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public float scaleFactor;
    }

    /// <summary>
    /// Measures text without a font: a narrow character is half the font size wide, a wide one
    /// (CJK, Hangul) the full size, and a line is the font size high.
    /// </summary>
    public sealed class TextGenerator
    {
        static readonly Regex RichTag = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float widest = 0f;
            foreach (string line in Plain(str, settings).Split('\n'))
            {
                float w = 0f;
                foreach (char c in line) w += CharWidth(c, settings.fontSize);
                widest = Mathf.Max(widest, w);
            }
            return widest * Scale(settings);
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float width = settings.generationExtents.x;
            bool wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f;
            int lines = 0;
            foreach (string line in Plain(str, settings).Split('\n'))
                lines += wrap ? WrappedLines(line, settings.fontSize, width) : 1;
            return lines * settings.fontSize * Scale(settings);
        }

        static string Plain(string str, TextGenerationSettings settings)
        {
            str = str ?? "";
            return settings.richText ? RichTag.Replace(str, "") : str;
        }

        static float Scale(TextGenerationSettings settings)
        {
            return settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
        }

        static float CharWidth(char c, int fontSize)
        {
            return c >= '\u1100' ? fontSize : fontSize * 0.5f;
        }

        // Greedy wrap: a line breaks after its last space, or mid-word when it has none.
        static int WrappedLines(string line, int fontSize, float width)
        {
            int lines = 1;
            float used = 0f, sinceSpace = 0f;
            bool hasSpace = false;
            foreach (char c in line)
            {
                float w = CharWidth(c, fontSize);
                if (used + w > width && used > 0f)
                {
                    lines++;
                    used = hasSpace && c != ' ' ? sinceSpace : 0f;
                    sinceSpace = used;
                    hasSpace = false;
                    if (c == ' ') continue;
                }
                used += w;
                sinceSpace = c == ' ' ? 0f : sinceSpace + w;
                if (c == ' ') hasSpace = true;
            }
            return lines;
        }
    }
}
