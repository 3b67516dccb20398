/*
 * After the first scene and after every later scene load, adds a matcher to each CanvasScaler in
 * ScaleWithScreenSize mode, inactive ones included, that lacks one. Each matcher forces
 * MatchWidthOrHeight mode. It sets the match to height when the screen is wider than the reference
 * aspect and to width otherwise. Update polls the screen size and applies the rule again when it
 * changes.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// CanvasScaler 匹配模式同步工具。
///
/// 当分辨率与 referenceResolution 的高宽比不一致时，Screen Matching Mode 的
/// "Scale With Screen Size" 无法保证 UI 完整可见，会出现裁切/变形。
///
/// 本脚本使屏幕匹配模式自洽：当屏幕比参考分辨率更宽时匹配高度，否则匹配宽度，
/// 从而在任意比例下 UI 都完整显示（必要时留黑边）。
///
/// 工作方式：
/// 1. 扫描场景中所有 uiScaleMode 为 ScaleWithScreenSize 的 CanvasScaler 并挂载本组件
/// 2. 匹配 referenceResolution，参考分辨率不变
/// 3. 当分辨率变化时同步更新
/// 4. DefaultExecutionOrder(-50) 使其早于默认顺序的脚本执行
/// </summary>
[DefaultExecutionOrder(-50)]
[RequireComponent(typeof(CanvasScaler))]
public class CanvasScalerMatcher : MonoBehaviour
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void AutoInstall()
    {
        InstallAll();
        // Canvases in newly loaded scenes get the component. Canvases that already have one are
        // skipped by the GetComponent check in InstallAll.
        SceneManager.sceneLoaded += (scene, mode) => InstallAll();
    }

    static void InstallAll()
    {
        foreach (CanvasScaler scaler in FindObjectsByType<CanvasScaler>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (scaler.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize
                && scaler.GetComponent<CanvasScalerMatcher>() == null)
            {
                scaler.gameObject.AddComponent<CanvasScalerMatcher>();
            }
        }
    }

    CanvasScaler scaler;
    int lastWidth;
    int lastHeight;

    void Awake()
    {
        scaler = GetComponent<CanvasScaler>();
        Apply();
    }

    void OnEnable()
    {
        if (scaler == null)
        {
            scaler = GetComponent<CanvasScaler>();
        }
        Apply();
    }

    void Update()
    {
        // lastWidth and lastHeight are updated only by a completed Apply. After an early return
        // they stay stale, so Apply is retried every frame.
        if (Screen.width != lastWidth || Screen.height != lastHeight)
        {
            Apply();
        }
    }

    void Apply()
    {
        if (scaler == null)
        {
            return;
        }

        if (scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize)
        {
            return;
        }

        Vector2 refRes = scaler.referenceResolution;
        // Guards against dividing by a zero size when computing either aspect ratio.
        if (refRes.x <= 0f || refRes.y <= 0f || Screen.width <= 0 || Screen.height <= 0)
        {
            return;
        }

        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;

        // Example with a 1920x1080 reference (aspect about 1.78): a 2400x1080 screen (2.22) gives
        // 1, matching height. A 1440x1080 screen (1.33) gives 0, matching width. An equal aspect
        // also gives 0.
        float referenceAspect = refRes.x / refRes.y;
        float actualAspect = (float)Screen.width / Screen.height;

        // 更宽的屏幕匹配高度，更窄的屏幕匹配宽度
        scaler.matchWidthOrHeight = actualAspect > referenceAspect ? 1f : 0f;

        lastWidth = Screen.width;
        lastHeight = Screen.height;
    }
}
