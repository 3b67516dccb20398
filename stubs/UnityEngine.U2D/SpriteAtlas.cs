// Stand-in for UnityEngine.U2D (Unity engine): SpriteAtlas and SpriteAtlasManager, written from the game's calls.
using System;

namespace UnityEngine.U2D
{
    /// <summary>A blank atlas: the one an asset bundle file holds, tagged with the bundle's name.</summary>
    public class SpriteAtlas : Object
    {
        public string tag { get; internal set; } = "";

        /// <summary>The art is not here: every name gives a new blank sprite of that name.</summary>
        public Sprite GetSprite(string name) => new Sprite { name = name };
    }

    public static class SpriteAtlasManager
    {
        /// <summary>Nothing here loads late-bound atlases, so the engine never raises it.</summary>
        public static event Action<string, Action<SpriteAtlas>> atlasRequested;
    }
}
