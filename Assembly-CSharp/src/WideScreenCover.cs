/*
 * In LateUpdate, when the parent RectTransform's width changes, uniformly scales this rect by the
 * parent width divided by its own sizeDelta.x, never below 1.
 */
using UnityEngine;

/// <summary>
/// 横向铺满：父节点比自身更宽时等比放大以铺满横向，纵向溢出的部分由同级的裁剪组件负责裁掉。
/// 用于表现层,直接放在 Panel 的根节点;所有游戏坐标一律挂在它的子节点下。
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class WideScreenCover : MonoBehaviour
{
    RectTransform rect;
    float lastParentWidth = -1f;

    void OnEnable()
    {
        rect = (RectTransform)transform;
        // Resetting to -1 forces the first Apply after enabling to run.
        lastParentWidth = -1f;
        Apply();
    }

    void LateUpdate()
    {
        Apply();
    }

    void Apply()
    {
        RectTransform parent = transform.parent as RectTransform;
        if (parent == null)
        {
            return;
        }

        float parentW = parent.rect.width;
        if (Mathf.Approximately(parentW, lastParentWidth))
        {
            return;
        }

        lastParentWidth = parentW;

        // Example: sizeDelta.x 1920 with a parent 2400 wide gives a scale of 1.25. With a parent
        // 1600 wide it stays 1, so the rect is never shrunk.
        float scale = Mathf.Max(1f, parentW / rect.sizeDelta.x);
        transform.localScale = new Vector3(scale, scale, 1f);
    }
}
