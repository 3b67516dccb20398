// Stand-in for spine-unity components SkeletonDataAsset, SkeletonRenderer, SkeletonAnimation, SkeletonGraphic and the Spine attributes (Spine.Unity), written from the game's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Spine.Unity
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SpineAnimation : Attribute
    {
        /// <summary>
        /// This stub drops the arguments, whereas spine-unity keeps them on the attribute for its
        /// inspector's animation picker.
        /// </summary>
        public SpineAnimation(string startsWith = "", string dataField = "", bool includeNone = true) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SpineSkin : Attribute { }

    /// <summary>The exported skeleton art; it is not here, so its data is a blank placeholder (see SkeletonData).</summary>
    public class SkeletonDataAsset : ScriptableObject
    {
        public float scale = 0.01f;
        SkeletonData data;

        /// <summary>
        /// The quiet flag and scale are ignored and no file is read: the first call makes one blank
        /// SkeletonData that later calls return, whereas spine-unity loads the exported skeleton
        /// and its atlases at this scale.
        /// </summary>
        public SkeletonData GetSkeletonData(bool quiet) => data ?? (data = new SkeletonData());
    }

    /// <summary>Shared set-up of the Spine components: a skeleton and animation state made from the data asset.</summary>
    internal struct SpineInstance
    {
        internal Skeleton skeleton;
        internal AnimationState state;

        /// <summary>Returns true when a new skeleton was made; without a data asset there is none.</summary>
        internal bool Initialize(SkeletonDataAsset asset, bool overwrite)
        {
            if (skeleton != null && !overwrite) return false;
            SkeletonData data = asset != null ? asset.GetSkeletonData(false) : null;
            if (data == null)
            {
                skeleton = null;
                state = null;
                return false;
            }
            skeleton = new Skeleton(data);
            state = new AnimationState(data);
            return true;
        }

        internal void Update(float deltaTime)
        {
            if (state == null) return;
            state.Update(deltaTime);
            state.Apply(skeleton);
        }
    }

    public class SkeletonRenderer : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;
        internal SpineInstance instance;

        public SkeletonDataAsset SkeletonDataAsset => skeletonDataAsset;
        public Dictionary<Material, Material> CustomMaterialOverride { get; } = new Dictionary<Material, Material>();
        public bool IsValid => instance.skeleton != null;

        public Skeleton Skeleton
        {
            get
            {
                Initialize(false);
                return instance.skeleton;
            }
        }

        public Skeleton skeleton => Skeleton;

        public virtual void Initialize(bool overwrite) => instance.Initialize(skeletonDataAsset, overwrite);

        public virtual void Awake() => Initialize(false);

        /// <summary>Builds the mesh in Spine; nothing is drawn here.</summary>
        public virtual void LateUpdate() { }
    }

    public class SkeletonAnimation : SkeletonRenderer
    {
        public float timeScale = 1f;
        public bool unscaledTime;
        public bool clearStateOnDisable;

        public AnimationState AnimationState
        {
            get
            {
                Initialize(false);
                return instance.state;
            }
        }

        void Update() => Update(unscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);

        public virtual void Update(float deltaTime) => instance.Update(deltaTime * timeScale);

        void OnDisable()
        {
            if (!clearStateOnDisable || instance.state == null) return;
            instance.state.ClearTracks();
            instance.skeleton.SetToSetupPose();
        }
    }

    public class SkeletonGraphic : MaskableGraphic
    {
        public delegate void SkeletonRendererDelegate(SkeletonGraphic skeletonGraphic);

        public event SkeletonRendererDelegate OnRebuild;

        public SkeletonDataAsset skeletonDataAsset;
        public Material additiveMaterial;
        public Material multiplyMaterial;
        public Material screenMaterial;
        public bool allowMultipleCanvasRenderers;
        public float timeScale = 1f;
        public bool unscaledTime;
        /// <summary>The animation that the scene or prefab sets to play on track 0 once the skeleton is made.</summary>
        public string startingAnimation;
        public bool startingLoop;
        SpineInstance instance;

        public bool IsValid => instance.skeleton != null;
        public SkeletonData SkeletonData => Skeleton?.Data;

        public Skeleton Skeleton
        {
            get
            {
                Initialize(false);
                return instance.skeleton;
            }
        }

        public AnimationState AnimationState
        {
            get
            {
                Initialize(false);
                return instance.state;
            }
        }

        public static SkeletonGraphic NewSkeletonGraphicGameObject(SkeletonDataAsset skeletonDataAsset, Transform parent, Material material)
        {
            var go = new GameObject("New Spine GameObject", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            SkeletonGraphic graphic = go.AddComponent<SkeletonGraphic>();
            graphic.skeletonDataAsset = skeletonDataAsset;
            graphic.material = material;
            graphic.Initialize(false);
            return graphic;
        }

        public void Initialize(bool overwrite)
        {
            if (!instance.Initialize(skeletonDataAsset, overwrite)) return;
            if (!string.IsNullOrEmpty(startingAnimation)) instance.state.SetAnimation(0, startingAnimation, startingLoop);
            OnRebuild?.Invoke(this);
        }

        /// <summary>Fits the RectTransform to the drawn bounds; nothing is drawn, so there are none and it answers false.</summary>
        public bool MatchRectTransformWithBounds() => false;

        void Awake() => Initialize(false);

        void Update() => Update(unscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);

        public virtual void Update(float deltaTime) => instance.Update(deltaTime * timeScale);
    }
}
