// Stand-in for TMPro.TMP_Text and TMPro.TextMeshPro (TextMesh Pro package), written from the game's calls.
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        string value = "";

        public virtual string text
        {
            get { return value; }
            set { this.value = value ?? ""; }
        }
    }

    public class TextMeshPro : TMP_Text { }
}
