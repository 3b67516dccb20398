/*
 * Fits a panel's anchors to the safe area that GameManager reports, converting that pixel
 * rectangle into screen fractions. This happens in Awake and whenever Refresh is called again.
 */
using UnityEngine;
using UnityEngine.UI;

public class SafeArea : MonoBehaviour
{
    [SerializeField] private RectTransform Panel;

    private void Awake()
    {
        // Falls back to this object's own RectTransform when no panel is assigned.
        if(Panel == null)
            Panel = GetComponent<RectTransform>();

        Refresh();
    }    

    public void Refresh()
    {
        // Without a GameManager, the anchors are left unchanged.
        if(Singleton<GameManager>.HasInstance)
        {            
            Rect safeArea = Singleton<GameManager>.Instance.GetSafeArea();
        
            ApplySafeArea (safeArea);
        }
    }
    
    /// <summary>
    /// Example: on a 1080x2400 screen with a safe rect at y 100 and height 2200, the vertical
    /// anchors become about 0.0417 and 0.9583.
    /// </summary>
    private void ApplySafeArea (Rect r) {
        var anchorMin = r.position;
        var anchorMax = r.position + r.size;
        anchorMin.x /= Screen.width;
        anchorMin.y /= Screen.height;
        anchorMax.x /= Screen.width;
        anchorMax.y /= Screen.height;
        Panel.anchorMin = anchorMin ;
        Panel.anchorMax = anchorMax;
    }


}
