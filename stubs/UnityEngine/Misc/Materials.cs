// Stand-in for UnityEngine.Material, Shader, RenderTexture and Font (Unity engine), written from the game's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        // A shader here only names its properties, so every shader counts as supported.
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    // Holds the shader and the values set on it.
    public class Material : Object
    {
        private readonly Dictionary<int, float> floats;
        private readonly Dictionary<int, Vector4> vectors;

        private readonly Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            floats = new Dictionary<int, float>();
            vectors = new Dictionary<int, Vector4>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            floats = new Dictionary<int, float>(source.floats);
            vectors = new Dictionary<int, Vector4>(source.vectors);
        }

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public class RenderTexture : Texture
    {
        private bool created;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            width = desc.width;
            height = desc.height;
        }

        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor { width = width, height = height };

        /// <summary>
        /// Create only sets a flag and always returns true; Unity's RenderTexture.Create allocates
        /// the texture on the GPU and returns false when that fails.
        /// </summary>
        public bool Create() => created = true;
        public void Release() => created = false;
        public bool IsCreated() => created;
    }

    public class Font : Object { }
}
