/*
 * Shows a short message that stays fully visible for showTime seconds and then fades out over
 * hideDuration with DOTween, after which hideCallback receives this object. SetMessage restarts
 * the cycle and stops any pending wait or fade. CancelHide stops both and clears the callback so
 * that no hide is reported.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class SimpleMessage : MonoBehaviour
{
    [SerializeField]
    CanvasGroup canvasGroup;
    [SerializeField]
    Text messageText;

    Coroutine hideCoroutine;
    Tweener hideTweener;

    [SerializeField]
    float showTime;
    [SerializeField]
    float hideDuration;

    UnityEngine.Events.UnityAction<SimpleMessage> hideCallback;

    public string GetMessage()
    {
        return messageText.text;
    }

    public void SetMessage(string message)
    {
        messageText.text = message;
        canvasGroup.alpha = 1.0f;

        // The message neither blocks nor takes input while it is shown.
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;
        // Stopping a pending timer or fade lets a repeated message show for its full time again.
        if (hideCoroutine != null)
        {
            StopCoroutine(hideCoroutine);
        }
        if (hideTweener != null)
        {
            hideTweener.Kill();
            hideTweener = null;
        }
        hideCoroutine = StartCoroutine(Hide());
    }

    public void SetHideCallback(UnityEngine.Events.UnityAction<SimpleMessage> callback)
    {
        hideCallback = callback;
    }

    IEnumerator Hide()
    {
        yield return Yielders.Get(showTime);
        hideTweener = DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 0.0f, hideDuration).OnComplete(() =>
        {
            if (hideCallback != null)
            {
                hideCallback(this);
            }
            hideTweener.Kill();
            hideTweener = null;
        });
        // Cleared as soon as the fade starts; from then on only hideTweener tracks the hide.
        hideCoroutine = null;
    }

    public void HideComplete()
    {
        if (hideCallback != null)
        {
            hideCallback(this);
        }
    }

    public void CancelHide()
    {
        if (hideCoroutine != null)
        {
            StopCoroutine(hideCoroutine);
            hideCoroutine = null;
        }

        if (hideTweener != null)
        {
            hideTweener.Kill();
        }

        // With the callback cleared, a later fade reports nothing until SetHideCallback is called
        // again.
        hideCallback = null;
    }
}
