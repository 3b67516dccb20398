/*
 * Runs the login popup, which cannot be closed until login completes. Guest login only shows a
 * status message. Google and Apple login also disable the buttons and mark an external attempt in
 * progress. If the app regains focus during that attempt, a guard waits 1.5 seconds of real time.
 * If the attempt is still in progress and login has not completed after that wait, the guard
 * restores the buttons through ResetButtons.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class PopupLogin : Popup
{
    [Header("Buttons")]
    [SerializeField] private ButtonUtil guestBtn;
    [SerializeField] private ButtonUtil googleBtn;
    [SerializeField] private ButtonUtil appleBtn;

    [Header("Status")]
    [SerializeField] private Text statusText;

    private bool loginCompleted;
    /// <summary>
    /// Set only by Google and Apple clicks; guest login never sets it, so no guard runs for guest.
    /// </summary>
    private bool externalLoginInProgress;
    private Coroutine returnGuardCoroutine;
    /// <summary>
    /// Waited in real time, so a changed timeScale does not stretch it.
    /// </summary>
    private const float EXTERNAL_LOGIN_RETURN_GUARD_DELAY = 1.5f;

    public override void Open()
    {
        base.Open();
        loginCompleted = false;
        externalLoginInProgress = false;
        SetStatus(string.Empty);
        SetupPlatformButtons();
        SetButtonsInteractable(true);
    }

    public override void Close()
    {
        // Ordinary Close requests are ignored before login; CloseByLoginComplete sets the flag and
        // calls base.Close directly.
        if (!loginCompleted)
            return;

        StopReturnGuard();
        base.Close();
    }

    public void CloseByLoginComplete()
    {
        loginCompleted = true;
        StopReturnGuard();
        base.Close();
    }

    public void ResetButtons()
    {
        externalLoginInProgress = false;
        StopReturnGuard();
        SetStatus(string.Empty);
        SetButtonsInteractable(true);
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus || !externalLoginInProgress || loginCompleted)
            return;

        StopReturnGuard();
        returnGuardCoroutine = StartCoroutine(RecoverIfNoCallback());
    }

    public void ClickGuest()
    {
        SetStatus(TextManager.Get("MainTitle/SeverAccess/Desc/Login_Ing"));
        Singleton<BackendManager>.Instance.GuestLogin();
    }

    public void ClickGoogle()
    {
        GameLog.Diagnostic("AuthTrace", "Title Google login selected");
        BeginExternalLoginAttempt();
        Singleton<BackendManager>.Instance.GoogleLogin();
    }

    public void ClickApple()
    {
        GameLog.Diagnostic("AuthTrace", "Title Apple login selected");
        BeginExternalLoginAttempt();
        Singleton<BackendManager>.Instance.AppleLogin();
    }

    private void BeginExternalLoginAttempt()
    {
        // Cancels any guard left from an earlier attempt so it cannot reset the new one.
        StopReturnGuard();
        externalLoginInProgress = true;
        SetStatus(TextManager.Get("MainTitle/SeverAccess/Desc/Login_Ing"));
        SetButtonsInteractable(false);
    }

    private IEnumerator RecoverIfNoCallback()
    {
        yield return new WaitForSecondsRealtime(EXTERNAL_LOGIN_RETURN_GUARD_DELAY);
        // Cleared before ResetButtons, whose StopReturnGuard would otherwise try to stop this
        // running coroutine.
        returnGuardCoroutine = null;
        if (!externalLoginInProgress || loginCompleted)
            yield break;

        Debug.LogWarning("[PopupLogin] External login returned without callback — restoring buttons");
        ResetButtons();
    }

    private void StopReturnGuard()
    {
        if (returnGuardCoroutine == null)
            return;

        StopCoroutine(returnGuardCoroutine);
        returnGuardCoroutine = null;
    }

    private void SetupPlatformButtons()
    {
        // The Apple button is shown whenever it is assigned, on any platform.
        if (appleBtn != null)
            appleBtn.gameObject.SetActive(true);
    }

    private void SetStatus(string msg)
    {
        if (statusText != null)
            statusText.text = msg;
    }

    private void SetButtonsInteractable(bool on)
    {
        SetBtnInteractable(guestBtn, on);
        SetBtnInteractable(googleBtn, on);
        SetBtnInteractable(appleBtn, on);
    }

    private static void SetBtnInteractable(ButtonUtil btn, bool on)
    {
        // Unassigned buttons are skipped, so any of the three may be left empty.
        if (btn == null) return;
        if (on) btn.Enable();
        else btn.Disable();
    }
}
