// Stand-in for UnityEngine renderers, meshes and mesh filters (Unity engine), written from the game's calls.
// Nothing is drawn: each renderer holds its state.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private bool instanced;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { materials = new[] { value }; instanced = false; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set { materials = value != null ? (Material[])value.Clone() : new Material[0]; instanced = false; }
        }

        // As the engine does, the first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (!instanced && materials.Length > 0 && materials[0] != null)
                {
                    materials[0] = new Material(materials[0]);
                    instanced = true;
                }
                return materials.Length > 0 ? materials[0] : null;
            }
            set { materials = new[] { value }; instanced = true; }
        }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class SpriteRenderer : Renderer
    {
        // As the engine gives a new sprite renderer, the default sprite material.
        public SpriteRenderer() { sharedMaterial = new Material((Shader)null) { name = "Sprites-Default" }; }

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; }

        // The sprite's rectangle at 100 pixels per unit, scaled by the transform.
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return base.bounds;
                Rect r = sprite.rect;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(r.width / 100f * Mathf.Abs(s.x), r.height / 100f * Mathf.Abs(s.y), 0f));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    }

    public class TrailRenderer : Renderer
    {
        private readonly List<Vector3> positions = new List<Vector3>();

        public bool emitting { get; set; } = true;

        public void Clear() => positions.Clear();
        public void AddPosition(Vector3 position) => positions.Add(position);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }
}
