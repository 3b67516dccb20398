/*
 * Masks or detects registered slang with a character trie, ignoring case after NFKC normalization.
 * AddSlang builds paths from the root held in IMPL, and Filter and Contains try Match at each
 * position. Filter overwrites each matched span with asterisks and resumes after it, so masked
 * spans never overlap.
 */
using UnityEngine;

namespace ChatFilter
{
    class SlangFilter
    {
        /// <summary>
        /// Holds the trie root, reached only through Root.
        /// </summary>
        public class IMPL
        {
            public SlangNode Root
            {
                get { return m_Root; }
            }

            SlangNode m_Root = new SlangNode();
        }


        SlangFilter.IMPL m_IMPL = new SlangFilter.IMPL();

        /// <summary>
        /// Matching runs on the lowercased copy while masking writes into the normalized original,
        /// both indexed by the same positions, so unmatched text keeps its case; after
        /// AddSlang("AAA"), "xAAAy" becomes "x***y". Null or empty input is returned unchanged.
        /// </summary>
        public string Filter(string original)
        {
            if (string.IsNullOrEmpty(original)) return original;

            // Normalize input to NFKC before filtering.
            string normalized = original.Normalize(System.Text.NormalizationForm.FormKC);
            string text = normalized.ToLowerInvariant();
            char[] charArray = normalized.ToCharArray();

            int index = 0;
            while (index < text.Length)
            {
                int count = Match(text, index);

                if (count > 0)
                {
                    Replace(charArray, index, count);
                    index += count;
                }
                else
                {
                    ++index;
                }
            }

            return new string(charArray);
        }

        /// <summary>
        /// Same normalization as Filter; returns true as soon as any position starts a registered
        /// word.
        /// </summary>
        public bool Contains(string original)
        {
            if (string.IsNullOrEmpty(original))
                return false;

            string text = original.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();
            for (int index = 0; index < text.Length; index++)
            {
                if (Match(text, index) > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each character of the normalized, lowercased word extends the path from the root, and
        /// the last node is marked as a word end; empty input adds nothing.
        /// </summary>
        public void AddSlang(string slang)
        {
            if (string.IsNullOrEmpty(slang))
                return;

            string text = slang.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();
            SlangNode node = m_IMPL.Root;

            for (int index = 0; index < text.Length; ++index)
            {
                if(node != null)
                    node = node.AddChild(text[index]);
            }

            if(node != null)
                node.IsLeafNode = true;
        }

        /// <summary>
        /// Returns the length of the longest registered word starting at start, or 0: it keeps the
        /// length at each word-end node passed and stops where the trie has no child. With AAA and
        /// BB registered, "aaab" from 0 gives 3 and "aa" gives 0.
        /// </summary>
        int Match(string text, int start)
        {
            SlangNode node = m_IMPL.Root;
            int lastWordCount = 0;

            for (int index = start; index < text.Length; ++index)
            {
                node = node.FindChild(text[index]);

                if (node == null)
                {
                    return lastWordCount;
                }

                if (node.IsLeafNode)
                {
                    lastWordCount = index - start + 1;
                }
            }

            return lastWordCount;
        }

        void Replace(char[] charArray, int start, int count)
        {
            for (int i = start; i < start + count; ++i)
            {
                charArray[i] = '*';
            }
        }
    }
}
