/*
 * Picks a graphics tier (High or Low), saves it in PlayerPrefs, and applies it by cloning the
 * project's URP asset with that tier's render scale and shadow distance. Applying a tier also sets
 * a frame cap and texture mip limit, then raises TierApplied. Initialize restores the saved tier,
 * and SetTierByUser records a manual choice, which stops the probe from running. ProbeRoutine, run
 * as a coroutine, waits for steady play in the main scene, then samples unscaled frame times and
 * may downgrade to Low. SetIdle changes only the frame cap.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public static class GraphicsQuality
{
    private const string TierPrefsKey = "GraphicsQuality.Tier";
    private const string UserChoicePrefsKey = "GraphicsQuality.UserChoice";

    private const int HighTargetFrameRate = 40;
    private const int LowTargetFrameRate = 30;
    private const int IdleTargetFrameRate = 30;

    private const float LowRenderScale = 0.75f;
    private const float LowShadowDistance = 20f;

    private const float HighRenderScale = 0.85f;
    private const float HighShadowDistance = 30f;

    private const float ProbeWarmupSeconds = 6f;
    private const float ProbeWindowSeconds = 8f;
    private const int ProbeMinSamples = 120;
    /// <summary>
    /// The probe downgrades when the median frame time exceeds the 40 fps budget (25 ms) by this
    /// factor, so above 33.75 ms.
    /// </summary>
    private const float DowngradeRatio = 1.35f;

    public enum Tier { High = 0, Low = 1 }

    public static Tier Current { get; private set; } = Tier.High;
    public static bool IsIdle { get; private set; }

    public static float RenderScale => Current == Tier.Low ? LowRenderScale : HighRenderScale;

    public static event Action TierApplied;

    private static UniversalRenderPipelineAsset tierPipeline;
    private static bool hasProbed;
    /// <summary>
    /// Fixed capacity for the probe's frame-time samples; the sampling loop also stops once it is
    /// full.
    /// </summary>
    private static readonly float[] probeSamples = new float[900];

    // Set once the player picks a tier in the settings; the auto-probe never
    // runs after that.
    public static bool IsUserChosen => PlayerPrefs.GetInt(UserChoicePrefsKey, 0) == 1;

    public static void Initialize()
    {
        Current = (Tier)PlayerPrefs.GetInt(TierPrefsKey, (int)Tier.High);
        Apply(Current);
    }

    public static void SetTierByUser(Tier tier)
    {
        PlayerPrefs.SetInt(UserChoicePrefsKey, 1);
        Store(tier);
        Apply(tier);
    }

    private static void Store(Tier tier)
    {
        // Current is set before Apply runs, so ApplyFrameRate reads the new tier when SetIdle
        // later calls it.
        Current = tier;
        PlayerPrefs.SetInt(TierPrefsKey, (int)tier);
        PlayerPrefs.Save();
    }

    private static void Apply(Tier tier)
    {
        ApplyPipeline(tier);
        ApplyFrameRate(tier);
        QualitySettings.globalTextureMipmapLimit = tier == Tier.Low ? 1 : 0;
        Debug.Log($"[GraphicsQuality] tier={tier} targetFrameRate={Application.targetFrameRate} " +
                  $"renderScale={(tierPipeline != null ? tierPipeline.renderScale : 1f)}");
        TierApplied?.Invoke();
    }

    public static void SetIdle(bool idle)
    {
        if (IsIdle == idle)
        {
            return;
        }

        IsIdle = idle;
        ApplyFrameRate(Current);
    }

    private static void ApplyFrameRate(Tier tier)
    {
        int busy = tier == Tier.Low ? LowTargetFrameRate : HighTargetFrameRate;
        QualitySettings.vSyncCount = 0;
        // Idle takes the lower of the two caps: High drops from 40 to 30, and Low stays at 30.
        Application.targetFrameRate = IsIdle ? Mathf.Min(busy, IdleTargetFrameRate) : busy;
    }

    // Per-tier instance of the project's single URP asset, so the tier's
    // scale and shadow distance live on the asset itself. The source remains
    // untouched between tiers; the previous tier's instance is destroyed first.
    private static void ApplyPipeline(Tier tier)
    {
        var source = UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline as UniversalRenderPipelineAsset;
        if (source == null)
        {
            Debug.LogWarning("[GraphicsQuality] No URP asset in GraphicsSettings; only the frame cap is applied.");
            return;
        }

        // The active pipeline is detached before the previous instance is destroyed, so
        // QualitySettings never points at a destroyed asset.
        QualitySettings.renderPipeline = null;
        DestroyTierPipeline();

        tierPipeline = UnityEngine.Object.Instantiate(source);
        var low = tier == Tier.Low;
        tierPipeline.name = source.name + (low ? " (Low)" : " (High)");
        tierPipeline.renderScale = low ? LowRenderScale : HighRenderScale;
        tierPipeline.shadowDistance = low ? LowShadowDistance : HighShadowDistance;
        // HDR off and a single MSAA sample apply to both tiers; only scale and shadow distance
        // differ.
        tierPipeline.supportsHDR = false;
        tierPipeline.msaaSampleCount = 1;
        QualitySettings.renderPipeline = tierPipeline;
    }

    private static void DestroyTierPipeline()
    {
        if (tierPipeline == null)
        {
            return;
        }

        UnityEngine.Object.Destroy(tierPipeline);
        tierPipeline = null;
    }

    public static IEnumerator ProbeRoutine()
    {
        // The flag is set before any waiting, so a later call exits at once even if this run
        // aborts part way.
        if (hasProbed || IsUserChosen || Current == Tier.Low)
        {
            yield break;
        }
        hasProbed = true;

        while (!IsSteadyGameplay())
        {
            yield return null;
        }

        float warmupUntil = Time.unscaledTime + ProbeWarmupSeconds;
        while (Time.unscaledTime < warmupUntil)
        {
            // Leaving steady play during warmup ends the probe for good, because hasProbed stays
            // true.
            if (!IsSteadyGameplay())
            {
                yield break;
            }
            yield return null;
        }

        int count = 0;
        float until = Time.unscaledTime + ProbeWindowSeconds;
        while (Time.unscaledTime < until && count < probeSamples.Length)
        {
            if (!IsSteadyGameplay())
            {
                yield break;
            }
            // Idle frames run under a different cap, so they are left out of the samples, and the
            // window is extended by their duration instead.
            if (IsIdle)
            {
                until += Time.unscaledDeltaTime;
            }
            else
            {
                probeSamples[count++] = Time.unscaledDeltaTime;
            }
            yield return null;
        }

        // With fewer than 120 samples the run is treated as inconclusive, and the tier stays
        // unchanged.
        if (count < ProbeMinSamples)
        {
            yield break;
        }

        Array.Sort(probeSamples, 0, count);
        // After the first count entries are sorted, index count/2 is the upper median; with 300
        // samples this is element 150.
        float medianMs = probeSamples[count / 2] * 1000f;
        float budgetMs = 1000f / HighTargetFrameRate;

        Debug.Log($"[GraphicsQuality] probe median={medianMs:0.0}ms budget={budgetMs:0.0}ms samples={count}");

        if (medianMs > budgetMs * DowngradeRatio)
        {
            Debug.Log("[GraphicsQuality] Device is below budget; downgrading to Low.");
            Store(Tier.Low);
            Apply(Tier.Low);
        }
    }

    private static bool IsSteadyGameplay()
    {
        if (!Singleton<CustomSceneManager>.HasInstance)
        {
            return false;
        }
        if (Singleton<CustomSceneManager>.Instance.CurrentScene != CustomSceneManager.Scene.Main)
        {
            return false;
        }
        // Only a Main scene in state None counts as steady gameplay.
        return Singleton<CustomSceneManager>.Instance.state == CustomSceneManager.State.None;
    }
}
