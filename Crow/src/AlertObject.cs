using UnityEngine;

/// <summary>Anchors an existing alert sprite to a live scroll row without reparenting the row.</summary>
public class AlertObject : MonoBehaviour
{
    [SerializeField] protected RectTransform rt;

    /// <summary>
    /// Target must have a RectTransform. The alert copies its anchors, pivot and size.
    /// </summary>
    public void SetTarget(GameObject target)
    {
        gameObject.SetActive(true);
        transform.SetParent(target.transform);
        var anchor = target.GetComponent<RectTransform>();
        rt.anchorMin = anchor.anchorMin;
        rt.anchorMax = anchor.anchorMax;
        rt.pivot = anchor.pivot;
        // SetParent keeps world scale by default, so scale and position are reset here.
        transform.localScale = Vector3.one;
        transform.localPosition = Vector3.zero;
        rt.sizeDelta = anchor.sizeDelta;
    }
}
