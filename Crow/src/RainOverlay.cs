/*
 * Fullscreen rain on a CameraOverlayQuad. Create makes the quad for a camera and, when that
 * succeeds, Apply copies the curtain settings into the material's shader properties.
 */
using System;
using UnityEngine;

/// <summary>
/// Full screen rain: a camera-bound overlay quad whose shader draws the falling rain
/// and darkens the view beneath it.
/// </summary>
public class RainOverlay : CameraOverlayQuad
{
    /// <summary>
    /// Property IDs are resolved once per type instead of by name on every set call.
    /// </summary>
    private static readonly int OpacityId = Shader.PropertyToID("_RainOpacity");
    private static readonly int AngleId = Shader.PropertyToID("_RainAngle");
    private static readonly int SpeedId = Shader.PropertyToID("_RainSpeed");
    private static readonly int DensityId = Shader.PropertyToID("_RainDensity");
    private static readonly int LayersId = Shader.PropertyToID("_RainLayers");
    private static readonly int DarkenId = Shader.PropertyToID("_RainDarken");

    /// <summary>
    /// Settings editable in the inspector. Apply here reads neither enabled nor the splash fields,
    /// which RainSplash.Apply takes.
    /// </summary>
    [Serializable]
    public class Settings
    {
        // ### Entrance flags ###
        public bool enabled = false;

        // ### Rain curtain ###
        [Range(0f, 1f)] public float opacity = 0.5f;
        [Range(-45f, 45f)] public float angle = 12f;
        public float speed = 1.6f;
        public float density = 40f;
        /// <summary>
        /// The Range attribute only limits the inspector, so Apply clamps layers to 1..3 again for
        /// values set from code.
        /// </summary>
        [Range(1f, 3f)] public int layers = 3;

        // # 0.15 little darker
        // # 0.30 overcast
        [Range(0f, 0.6f)] public float overcast = 0.15f;

        // ### Ground splashes ###
        public bool splash = true;
        [Range(0f, 1f)] public float splashOpacity = 0.6f;
        [Range(0f, 1f)] public float splashChance = 0.6f;
        public float splashSize = 0.22f;
    }

    public static RainOverlay Create(Camera camera, Shader shader,
                                     RainOverlay.Settings settings, int layer)
    {
        // Create<RainOverlay> may return null, in which case settings are not applied and null
        // goes back to the caller.
        var instance = Create<RainOverlay>(camera, shader, layer);
        if (instance != null)
            instance.Apply(settings);

        return instance;
    }

    public void Apply(RainOverlay.Settings settings)
    {
        this.material.SetFloat(OpacityId, settings.opacity);
        this.material.SetFloat(AngleId, settings.angle);
        this.material.SetFloat(SpeedId, settings.speed);
        this.material.SetFloat(DensityId, settings.density);
        this.material.SetFloat(LayersId, Mathf.Clamp(settings.layers, 1, 3));
        this.material.SetFloat(DarkenId, settings.overcast);
    }
}
