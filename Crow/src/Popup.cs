/*
 * Base class for popups: Open runs Init once, plays a two-stage slide of showObj, stores the close
 * callback, and calls OpenComplete when the slide ends. Close goes straight to CloseComplete,
 * which reports to PopupManager and then invokes the stored callback. Subclasses override these
 * hooks, and UpdatePopup to refresh the lock buttons.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class Popup : MonoBehaviour
{
    [SerializeField]
    private RectTransform showObj;

    [SerializeField]
    private string openSoundEffectPath;

    [SerializeField]
    private string firebaseIdx;

    [SerializeField]
    private ChartContentsLock[] lockButtons;

    /// <summary>
    /// The slide starts 100 units below, moves to 100 above in 0.3 s, then settles at zero in 0.125
    /// s.
    /// </summary>
    private Vector2 showInitPos = new Vector2(0, -100);
    private float showDuration = 0.3f;
    private Ease showEase = Ease.OutQuad;

    private Vector2 stepInitPos = new Vector2(0, 100);
    private float stepDuration = 0.125f;
    private Ease stepEase = Ease.InQuad;

    protected bool init = false;
    
    private UnityAction closeCallback;

    private Vector3 initPosition = Vector3.zero;

    public bool showCost = false;

    public bool showBlur = false;

    public bool noBlock = false;

    /// <summary>
    /// True while the slide runs; cleared in OpenComplete.
    /// </summary>
    protected bool openTween = false;

    protected virtual void Init()
    {
        init = true;
    }

    public virtual void Open()
    {
        Open(null);
    }

    public virtual void Open(UnityAction closeCallback)
    {
        if (init == false)
        {
            Init();
        }

        // When showObj is not set, no tween runs and OpenComplete is not called from here.
        if (showObj != null)
        {
            openTween = true;
            showObj.anchoredPosition = showInitPos;
            DOTween.To(() => showObj.anchoredPosition, x => showObj.anchoredPosition = x, stepInitPos, showDuration).SetEase(showEase).OnComplete(() =>
            {
                DOTween.To(() => showObj.anchoredPosition, x => showObj.anchoredPosition = x, Vector2.zero, stepDuration).SetEase(stepEase).OnComplete(() =>
                {
                    OpenComplete();
                });
            });
        }

        // Hides the manager's raycast blocker for popups flagged noBlock.
        if (noBlock)
        {
            PopupManager.Instance.HideBlockRaycast();
        }

        // A later Open replaces the previously stored callback.
        this.closeCallback = closeCallback;
    }

    public virtual void OpenComplete()
    {
        // Refreshes the guide mission display only during battle and while guide missions are
        // incomplete.
        if (BattleManager.HasInstance && Singleton<DataManager>.Instance.IsCompleteGuideMission() == false) { if (UIManager.HasInstance) Singleton<UIManager>.Instance.UpdateGuideMission(); }
        openTween = false;
    }

    public virtual void UpdatePopup()
    {
        for (int i = 0; i < lockButtons.Length; i++)
        {
            if (lockButtons[i] != null)
            {
                lockButtons[i].CheckLock();
            }
        }
    }

    public virtual void Close()
    {
        CloseComplete();
        if (ContentLockManager.HasInstance)
            ContentLockManager.Instance.UpdateContentsIfChanged();
    }

    protected virtual void CloseComplete()
    {
        // The manager is notified before the callback runs.
        PopupManager.Instance.CloseComplete(this);

        if(closeCallback is not null)
        {
            closeCallback.Invoke();
        }
    }

    public virtual int PopupCount()
    {
        return 1;
    }
}
