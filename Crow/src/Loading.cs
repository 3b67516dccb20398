/*
 * Loading overlay: SetData shows a message and an optional cancel button, and starts a timer
 * coroutine that writes elapsed whole seconds into timeText. When the wait ends it acts as if
 * cancel were pressed, running the stored callback and hiding the overlay. Close stops the timer
 * and drops the callback.
 */
using Spine.Unity;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Loading : MonoBehaviour
{
    [SerializeField]
    private Text loadingText;
    [SerializeField]
    private Text timeText;
    [SerializeField]
    private GameObject loadingCancelObj;

    private UnityAction loadingCancelCallback;

    [SerializeField]
    private SkeletonGraphic character;

    private Coroutine loadingCoroutine;

    public void SetData(string message = "", bool showCancel = false, float waitTime = 2f, UnityAction cancelCallback = null)
    {
        this.loadingCancelCallback = cancelCallback;

        if (string.IsNullOrEmpty(message))
        {
            loadingText.text = "Loading...";
        }
        else
        {
            loadingText.text = message;
        }

        loadingCancelObj.SetActive(showCancel);

        // Stops the timer left from a previous SetData so only one counts.
        if (loadingCoroutine is not null)
        {
            StopCoroutine(loadingCoroutine);
        }

        // A waitTime of zero or less starts no timer, so the overlay stays until Close or cancel.
        if (waitTime > 0)
        {
            loadingCoroutine = StartCoroutine(LoadingWait(waitTime));
        }

        if (character != null)
        {
            var player = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");
            if (player != null)
                character.SetSkin(player);
        }
    }

    public void ClickLoadingCancel()
    {
        if(loadingCancelCallback is not null)
        {
            loadingCancelCallback.Invoke();
        }

        Close();
    }

    private IEnumerator LoadingWait(float waitTime)
    {
        float time = 0;

        // Elapsed time is accumulated after each frame and shown floored, so 1.9 s displays as 1
        // second.
        while (time < waitTime)
        {
            yield return null;

            time += Time.deltaTime;
            if(timeText != null)
                timeText.text = Util.GetTimeString(Mathf.FloorToInt(time));
        }

        ClickLoadingCancel();
    }

    public void Close()
    {
        gameObject.SetActive(false);

        if (loadingCoroutine is not null)
        {
            StopCoroutine(loadingCoroutine);
        }

        loadingCoroutine = null;
        // Clearing the callback keeps a later cancel from running a stale action.
        loadingCancelCallback = null;
    }
}
