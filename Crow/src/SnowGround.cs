/*
 * Snow that settles on the ground, drawn as a quad over the ground rect from
 * RainSplash.TryGetGround. Create builds the quad and Apply starts accumulation. Each frame,
 * Update moves cover toward full while snowing and moves fade toward 0 once Melt is called, passes
 * both to the shader, and destroys the object when it is fully faded. OnDestroy frees the mesh and
 * material it created.
 */
using UnityEngine;
using Rendering = UnityEngine.Rendering;

/// <summary>
/// Snow gathering on the ground: a flat quad sized to the background's ground plane,
/// drawn by <c>Crow/SnowGround</c>. It builds up while snowing and melts away afterwards.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class SnowGround : MonoBehaviour
{
    private static readonly int LandLifeId = Shader.PropertyToID("_SnowLandLife");
    private static readonly int CoverId = Shader.PropertyToID("_SnowCover");
    private static readonly int CoverOpacityId = Shader.PropertyToID("_SnowCoverOpacity");
    private static readonly int FadeId = Shader.PropertyToID("_SnowFade");
    private static readonly int LandChanceId = Shader.PropertyToID("_SnowLandChance");
    private static readonly int GroundMinId = Shader.PropertyToID("_SnowGroundMin");
    private static readonly int GroundMaxId = Shader.PropertyToID("_SnowGroundMax");

    private const int SortingOrder = -1;
    private const float HeightOffset = 0.015f;
    private const float MarkMeltSeconds = 1.5f;
    /// <summary>
    /// Melt durations are 8 s when a settled layer exists and 1.5 s for marks only. Each frame,
    /// fade drops by deltaTime divided by the chosen duration.
    /// </summary>
    private const float LayerMeltSeconds = 8f;

    private Mesh mesh;
    private Material material;
    /// <summary>
    /// cover runs from 0 to 1 toward the full layer. fade is overall visibility and starts at 1, so
    /// the snow shows from the first frame.
    /// </summary>
    private float cover;
    private float fade = 1f;
    /// <summary>
    /// Seconds to go from no cover to full. Apply keeps this at least 1, so Update never divides by
    /// zero.
    /// </summary>
    private float coverSeconds = 30f;
    private bool hasLayer;
    private bool snowing;

    /// <summary>True once the visible caps have fully gone.</summary>
    public bool IsMelted => this.snowing == false && this.fade <= 0f;

    public static SnowGround Create(Background background, Shader shader, SnowOverlay.Settings settings)
    {
        if (shader == null || !shader.isSupported)
        {
            Debug.LogWarning("[SnowGround] Crow/SnowGround shader is missing or unsupported");
            return null;
        }

        // Returns null when the background gives no ground area, so callers must check the result.
        if (RainSplash.TryGetGround(background, out var ground) == false)
            return null;

        var go = new GameObject("SnowGround") { layer = background.gameObject.layer };
        go.transform.SetParent(background.transform, false);
        go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

        var snowGround = go.AddComponent<SnowGround>();
        snowGround.Initialize(ground, shader);
        // Apply runs after Initialize because it writes into the material that Initialize creates.
        snowGround.Apply(settings);

        return snowGround;
    }

    private void Initialize(Rect ground, Shader shader)
    {
        this.material = new Material(shader) { name = "SnowGround" };

        // The same ground rect the vertices use, given to the shader as explicit ranges.
        var p0 = BattlePlane.ToWorldPosition(new Vector2(ground.xMin, ground.yMin), HeightOffset);
        var p1 = BattlePlane.ToWorldPosition(new Vector2(ground.xMax, ground.yMax), HeightOffset);
        // Min and max are taken per axis, so the ranges stay ordered however ToWorldPosition maps
        // plane axes to world x and z.
        this.material.SetVector(GroundMinId, new Vector4(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.z, p1.z), 0f, 0f));
        this.material.SetVector(GroundMaxId, new Vector4(Mathf.Max(p0.x, p1.x), Mathf.Max(p0.z, p1.z), 0f, 0f));
        this.material.SetFloat(FadeId, 1f);

        this.mesh = new Mesh { name = "SnowGround" };
        this.mesh.vertices = new[]
        {
            BattlePlane.ToWorldPosition(new Vector2(ground.xMin, ground.yMin), HeightOffset),
            BattlePlane.ToWorldPosition(new Vector2(ground.xMax, ground.yMin), HeightOffset),
            BattlePlane.ToWorldPosition(new Vector2(ground.xMin, ground.yMax), HeightOffset),
            BattlePlane.ToWorldPosition(new Vector2(ground.xMax, ground.yMax), HeightOffset),
        };
        this.mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        this.mesh.RecalculateBounds();
        this.GetComponent<MeshFilter>().sharedMesh = this.mesh;

        var renderer = this.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = this.material;
        renderer.sortingOrder = SortingOrder;
        renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    public void Apply(SnowOverlay.Settings settings)
    {
        // Calling Apply also restarts accumulation, even after Melt.
        this.snowing = true;
        this.material.SetFloat(LandLifeId, Mathf.Max(0.05f, settings.groundMarkLife));
        this.material.SetFloat(LandChanceId, Mathf.Clamp01(settings.groundLandingChance));
        this.material.SetFloat(CoverOpacityId, Mathf.Clamp01(settings.groundCoverOpacity));
        // A cover opacity of zero means marks only: cover then heads to 0 and the short melt time
        // is used.
        this.hasLayer = settings.groundCoverOpacity > 0f;
        this.coverSeconds = Mathf.Max(1f, settings.groundCoverSeconds);
    }

    /// <summary>Stops accumulating and melts the caps away.</summary>
    public void Melt() => this.snowing = false;

    private void Update()
    {
        // cover moves only while snowing, and after Melt it stays where it was while only fade
        // moves. Example: with coverSeconds 30, cover takes 30 s to go from 0 to 1.
        if (this.snowing)
            this.cover = Mathf.MoveTowards(this.cover, this.hasLayer ? 1f : 0f, Time.deltaTime / this.coverSeconds);

        var meltSeconds = this.hasLayer ? LayerMeltSeconds : MarkMeltSeconds;
        this.fade = Mathf.MoveTowards(this.fade, this.snowing ? 1f : 0f, Time.deltaTime / meltSeconds);

        this.material.SetFloat(CoverId, this.cover);
        this.material.SetFloat(FadeId, this.fade);

        // Once melted, the component removes its own GameObject, and Apply cannot revive it after
        // that.
        if (this.IsMelted)
            Destroy(this.gameObject);
    }

    private void OnDestroy()
    {
        if (this.mesh != null)
            Destroy(this.mesh);

        if (this.material != null)
            Destroy(this.material);
    }
}
