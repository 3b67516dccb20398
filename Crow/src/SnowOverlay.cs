using System;
using UnityEngine;

/// <summary>
/// Full screen snow: a camera-bound overlay quad like the rain overlay, whose shader
/// draws the falling flakes.
/// </summary>
public class SnowOverlay : CameraOverlayQuad
{
    /// <summary>
    /// Property IDs are looked up once per type.
    /// </summary>
    private static readonly int OpacityId = Shader.PropertyToID("_SnowOpacity");
    private static readonly int DensityId = Shader.PropertyToID("_SnowDensity");
    private static readonly int FallId = Shader.PropertyToID("_SnowFall");
    private static readonly int WindId = Shader.PropertyToID("_SnowWind");
    private static readonly int GustId = Shader.PropertyToID("_SnowGust");
    private static readonly int LayersId = Shader.PropertyToID("_SnowLayers");
    private static readonly int WhiteoutId = Shader.PropertyToID("_SnowWhiteout");
    private static readonly int SizeId = Shader.PropertyToID("_SnowSize");
    private static readonly int StreakId = Shader.PropertyToID("_SnowStreak");
    private static readonly int SwayId = Shader.PropertyToID("_SnowSway");
    private static readonly int SoftnessId = Shader.PropertyToID("_SnowSoftness");

    /// <summary>
    /// The ground fields are read by SnowGround.Apply, not by this overlay. enabled and accumulate
    /// are not read in either Apply.
    /// </summary>
    [Serializable]
    public class Settings
    {
        // =========================
        // 📌 Entrance flags
        // =========================
        public bool enabled = false;

        // =========================
        // 📌 Snow curtain
        // =========================
        [Range(0f, 1f)] public float opacity = 0.9f;
        /// <summary>
        /// Passed through to the shader unclamped.
        /// </summary>
        public float density = 14f;

        // ### Flake anatomy: size sets the diameter, streak how far a fast one leans into
        // a tail, sway the weaving as it falls, softness the blur of its edge ###
        public float fallSpeed = 0.35f;
        public float windSpeed = 0.7f;
        [Range(0f, 1f)] public float gust = 0.5f;
        /// <summary>
        /// Apply clamps this to 1..3 even when it is set from code.
        /// </summary>
        [Range(1f, 3f)] public int layers = 3;
        [Range(0f, 0.6f)] public float whiteout = 0.18f;
        [Range(0.02f, 0.5f)] public float size = 0.14f;
        [Range(0f, 3f)] public float streak = 1.2f;
        [Range(0f, 0.5f)] public float sway = 0.2f;
        [Range(0.02f, 0.8f)] public float softness = 0.25f;

        // =========================
        // 📌 Ground: flakes land and pile up there
        // =========================
        public bool accumulate = true;
        /// <summary>
        /// SnowGround raises anything below 0.05 to 0.05.
        /// </summary>
        public float groundMarkLife = 3f;

        // # Share of flakes that settle
        [Range(0f, 1f)] public float groundLandingChance = 0.45f;
        /// <summary>
        /// Seconds for the settled cover to go from 0 to full. Values below 1 are raised to 1.
        /// </summary>
        public float groundCoverSeconds = 30f;
        
        // Settled snow layer
        [Range(0f, 1f)] public float groundCoverOpacity = 0f;
    }

    /// <summary>
    /// Returns null when the base Create yields null; settings are applied only to a live instance.
    /// </summary>
    public static SnowOverlay Create(Camera camera, Shader shader,
                                     SnowOverlay.Settings settings, int layer)
    {
        var instance = Create<SnowOverlay>(camera, shader, layer);
        if (instance != null)
            instance.Apply(settings);

        return instance;
    }

    /// <summary>
    /// Apart from layers, values go to the shader as given. Inspector ranges are not enforced for
    /// values set from code.
    /// </summary>
    public void Apply(SnowOverlay.Settings settings)
    {
        this.material.SetFloat(OpacityId, settings.opacity);
        this.material.SetFloat(DensityId, settings.density);
        this.material.SetFloat(FallId, settings.fallSpeed);
        this.material.SetFloat(WindId, settings.windSpeed);
        this.material.SetFloat(GustId, settings.gust);
        this.material.SetFloat(LayersId, Mathf.Clamp(settings.layers, 1, 3));
        this.material.SetFloat(WhiteoutId, settings.whiteout);
        this.material.SetFloat(SizeId, settings.size);
        this.material.SetFloat(StreakId, settings.streak);
        this.material.SetFloat(SwayId, settings.sway);
        this.material.SetFloat(SoftnessId, settings.softness);
    }
}
