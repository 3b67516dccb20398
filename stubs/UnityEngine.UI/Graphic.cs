// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, Image, RawImage and VertexHelper (Unity UI), written from the game's calls.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A UI element's look as state only: nothing is drawn.</summary>
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }

        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }

        public virtual void SetAllDirty() { }

        /// <summary>
        /// Unity's default emits a quad covering the rect, while this stub only clears the mesh.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class VertexHelper
    {
        struct Vertex
        {
            public Vector3 position;
            public Color32 color;
            public Vector2 uv0;
        }

        readonly List<Vertex> vertices = new List<Vertex>();
        readonly List<int> indices = new List<int>();

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            vertices.Add(new Vertex { position = position, color = color, uv0 = uv0 });
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }

    public class Image : MaskableGraphic
    {
        float amount = 1f;

        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }

        public float fillAmount
        {
            get { return amount; }
            set { amount = Mathf.Clamp01(value); }
        }

        /// <summary>Sizes the rect to the sprite's own size.</summary>
        public void SetNativeSize()
        {
            // Unlike Unity, this does not divide by pixels per unit and does not pin anchorMax to
            // anchorMin, so the rect simply takes the sprite's pixel size.
            if (sprite != null && rectTransform != null)
                rectTransform.sizeDelta = sprite.rect.size;
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
