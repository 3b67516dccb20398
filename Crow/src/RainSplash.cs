using UnityEngine;
using Rendering = UnityEngine.Rendering;

/// <summary>
/// Ambient ground splashes: a flat quad sized to the background's ground plane,
/// drawn by <c>Crow/RainSplash</c> where rain lands.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class RainSplash : MonoBehaviour
{
    private static readonly int OpacityId = Shader.PropertyToID("_SplashOpacity");
    private static readonly int ChanceId = Shader.PropertyToID("_SplashChance");
    private static readonly int RadiusId = Shader.PropertyToID("_SplashRadius");

    /// <summary>
    /// Negative, so the quad draws before order 0 renderers in the same sorting layer.
    /// </summary>
    private const int SortingOrder = -1;
    /// <summary>
    /// The height given for every corner, which lifts the quad just off the flat ground sprites.
    /// </summary>
    private const float HeightOffset = 0.02f;

    // Sprites whose forward axis lies at least this close to up lie flat and make up the ground;
    // the others stand upright, and the nearest of their depths caps the ground's far edge.
    private const float FloorFacingThreshold = 0.7f;

    private Mesh mesh;
    private Material material;

    /// <summary>
    /// Returns null, creating nothing, when the shader is missing or unsupported or no ground is
    /// found. Callers must handle null.
    /// </summary>
    public static RainSplash Create(Background background, Shader shader, RainOverlay.Settings settings)
    {
        if (shader == null || !shader.isSupported)
        {
            Debug.LogWarning("[RainSplash] Crow/RainSplash shader is missing or unsupported");
            return null;
        }

        if (TryGetGround(background, out var ground) == false)
            return null;

        // Takes the background's layer, so cameras that cull by layer see the splash with the
        // background.
        var go = new GameObject("RainSplash") { layer = background.gameObject.layer };
        go.transform.SetParent(background.transform, false);
        // The vertices are already world positions, so the object's world position and rotation
        // are zeroed. Any parent scale still applies.
        go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

        var splash = go.AddComponent<RainSplash>();
        // Initialize creates the material before Apply writes to it.
        splash.Initialize(ground, shader, settings);

        return splash;
    }

    private void Initialize(Rect ground, Shader shader, RainOverlay.Settings settings)
    {
        this.material = new Material(shader) { name = "RainSplash" };
        this.Apply(settings);

        this.mesh = new Mesh { name = "RainSplash" };
        // Corners in order: 0 is min/min, 1 is max/min, 2 is min/max and 3 is max/max.
        this.mesh.vertices = new[]
        {
            BattlePlane.ToWorldPosition(new Vector2(ground.xMin, ground.yMin), HeightOffset),
            BattlePlane.ToWorldPosition(new Vector2(ground.xMax, ground.yMin), HeightOffset),
            BattlePlane.ToWorldPosition(new Vector2(ground.xMin, ground.yMax), HeightOffset),
            BattlePlane.ToWorldPosition(new Vector2(ground.xMax, ground.yMax), HeightOffset),
        };
        // Two triangles over the four corners. Their winding decides which side is the front face.
        this.mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        // Bounds must follow the new vertices, or the renderer is culled against stale bounds.
        this.mesh.RecalculateBounds();
        this.GetComponent<MeshFilter>().sharedMesh = this.mesh;

        var renderer = this.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = this.material;
        renderer.sortingOrder = SortingOrder;
        renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    public void Apply(RainOverlay.Settings settings)
    {
        this.material.SetFloat(OpacityId, settings.splashOpacity);
        this.material.SetFloat(ChanceId, settings.splashChance);
        this.material.SetFloat(RadiusId, settings.splashSize);
    }

    /// <summary>
    /// A mesh and material built in code are not freed with the GameObject, so this component,
    /// which owns them, destroys them.
    /// </summary>
    private void OnDestroy()
    {
        if (this.mesh != null)
            Destroy(this.mesh);

        if (this.material != null)
            Destroy(this.material);
    }

    /// <summary>
    /// The background's ground bound, from the <c>Background</c> sprites drawn behind
    /// (negative sorting order).
    /// </summary>
    internal static bool TryGetGround(Background background, out Rect ground)
    {
        // Turns true after the first flat sprite. Until then min and max take its corners outright
        // instead of merging with zero.
        var first = false;
        var min = Vector2.zero;
        var max = Vector2.zero;

        // The nearest upright sprite depth, which bounds the ground's top edge.
        var deepest = float.MaxValue;

        // Inactive children are included as well.
        foreach (var renderer in background.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (renderer.sortingOrder >= 0)
                continue;

            var bounds = renderer.bounds;

            // The absolute value counts sprites facing up or down as flat. 0.7 keeps sprites
            // tilted up to about 45 degrees from up.
            if (Mathf.Abs(Vector3.Dot(renderer.transform.forward, Vector3.up)) < FloorFacingThreshold)
            {
                // Upright sprites only tighten the depth cap; they never widen the rect.
                deepest = Mathf.Min(deepest, BattlePlane.GetDepthPosition(bounds.min));
                continue;
            }

            var cornerMin = BattlePlane.ToPlane(bounds.min);
            var cornerMax = BattlePlane.ToPlane(bounds.max);

            min = first ? Vector2.Min(min, cornerMin) : cornerMin;
            max = first ? Vector2.Max(max, cornerMax) : cornerMax;
            first = true;
        }

        // Clamp the ground's top edge below the upright sprites.
        max.y = Mathf.Min(max.y, deepest);

        // With no upright sprite, deepest stays float.MaxValue and nothing is capped. With flat
        // sprites spanning y 0..10 and an upright one at depth 6, the ground is y 0..6.
        ground = Rect.MinMaxRect(min.x, min.y, max.x, max.y);

        // False when no flat sprite was found, or when the cap leaves a zero or negative height.
        return first && ground.width > 0f && ground.height > 0f;
    }
}
