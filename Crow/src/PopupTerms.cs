/*
 * Asks for agreement to the terms and privacy policy, plus day and night push notifications, and
 * runs a callback once both required items are accepted. ClickOk or ClickAllOk stores acceptance
 * in the PlayerPrefs keys ACCEPT_TERMS and ACCEPT_PRIVACY, and Close refuses to close until both
 * keys are 1. Close also logs the choice to Firebase, as type 1 for accept-all or as type 2 with a
 * comma list of the four toggles. The push handlers keep night push on only while day push is on.
 */
using UnityEngine;

public class PopupTerms : Popup
{
    [SerializeField]
    ToggleButton termsToggle;
    [SerializeField]
    ToggleButton privacyToggle;
    [SerializeField]
    ToggleButton pushToggle;
    [SerializeField]
    ToggleButton nightPushToggle;

    /// <summary>
    /// True only when ClickAllOk closed the popup; it selects which Firebase log form is sent.
    /// </summary>
    bool isAllOK;

    /// <summary>
    /// Set through SetCallback and run after a successful close.
    /// </summary>
    UnityEngine.Events.UnityAction completeAction;

    // Start is called before the first frame update
    void Start()
    {
        // The push toggles write their options as they change, while the terms and privacy toggles
        // are only read in ClickOk and Close.
        pushToggle.AddEvent(ClickPushDay);
        nightPushToggle.AddEvent(ClickPushNight);
    }

    public override void Open()
    {
        base.Open();
        // Terms and privacy start checked, and the push toggles start from the saved options.
        termsToggle.SetOn(true);
        privacyToggle.SetOn(true);
        pushToggle.SetOn(Singleton<OptionManager>.Instance.Get(OptionManager.Type.DAY_PUSH));
        nightPushToggle.SetOn(Singleton<OptionManager>.Instance.Get(OptionManager.Type.NIGHT_PUSH));
    }

    public void ClickOk()
    {
        // Both required toggles must be on; otherwise a message is shown and nothing is saved.
        if (termsToggle.isOn == false || privacyToggle.isOn == false)
        {
            Singleton<PopupManager>.Instance.Message(TextManager.Get("Popup/Notice/TermService/None_Service_Required"));
        }
        else
        {
            PlayerPrefs.SetInt("ACCEPT_TERMS", 1);
            PlayerPrefs.SetInt("ACCEPT_PRIVACY", 1);
            // Server push follows the day toggle only.
            Singleton<BackendManager>.Instance.SetServerPush(pushToggle.isOn);
            isAllOK = false;
            Close();
        }
    }

    public void ClickAllOk()
    {
        PlayerPrefs.SetInt("ACCEPT_TERMS", 1);
        PlayerPrefs.SetInt("ACCEPT_PRIVACY", 1);
        Singleton<OptionManager>.Instance.Set(OptionManager.Type.DAY_PUSH, true);
        Singleton<OptionManager>.Instance.Set(OptionManager.Type.NIGHT_PUSH, true);
        Singleton<BackendManager>.Instance.SetServerPush(true);
        isAllOK = true;
        Close();
    }

    public void SetCallback(UnityEngine.Events.UnityAction callback)
    {
        completeAction = callback;
    }

    public override void Close()
    {
        // A missing key or a value other than 1 blocks closing, so neither the log nor the
        // callback runs.
        if (!PlayerPrefs.HasKey("ACCEPT_TERMS") || PlayerPrefs.GetInt("ACCEPT_TERMS") != 1 ||
            !PlayerPrefs.HasKey("ACCEPT_PRIVACY") || PlayerPrefs.GetInt("ACCEPT_PRIVACY") != 1)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/TermService/None_Service_Required"));
            return;
        }

        if(isAllOK == true)
        {   // 모두 동의 한 경우 firebase로 전송
            Singleton<FirebaseManager>.Instance.Log("log_agree", new FirebaseManager.LogParam("type", "1"));
        }
        else
        {
            // The result lists terms, privacy, day push and night push in order; for example, all
            // on except night push gives "1,1,1,0".
            string agreeList = termsToggle.isOn ? "1" : "0";
            agreeList += privacyToggle.isOn ? ",1" : ",0";
            agreeList += pushToggle.isOn ? ",1" : ",0";
            agreeList += nightPushToggle.isOn ? ",1" : ",0";
            Singleton<FirebaseManager>.Instance.Log("log_agree", new FirebaseManager.LogParam("type", "2"), new FirebaseManager.LogParam("result", agreeList));
        }
        
        base.Close();

        // The callback runs after base.Close on every close that passes the acceptance check.
        if (completeAction != null)
        {
            completeAction.Invoke();
        }
    }

    public void ClickTerms(bool on)
    {
    }

    public void ClickPrivacy(bool on)
    {
    }

    public void ClickTermsLink()
    {
        Application.OpenURL(GameManager.URL(GameManager.URLType.Terms));
    }

    public void ClickPrivacyLink()
    {
        Application.OpenURL(GameManager.URL(GameManager.URLType.Privacy));
    }

    public void ClickPushDay(bool on)
    {
        Singleton<OptionManager>.Instance.Set(OptionManager.Type.DAY_PUSH, on);
        Debug.Log("ClickPushDay" + "   on : " + on + "   | night push : " + Singleton<OptionManager>.Instance.Get(OptionManager.Type.NIGHT_PUSH));
        // Turning day push off also turns night push off and updates its toggle.
        if (!on && Singleton<OptionManager>.Instance.Get(OptionManager.Type.NIGHT_PUSH))
        {
            Singleton<OptionManager>.Instance.Set(OptionManager.Type.NIGHT_PUSH, false);
            nightPushToggle.SetOn(false);
        }
    }

    public void ClickPushNight(bool on)
    {
        if (on)
        {
            // Turning night push on shows a notice first.
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/TermService/Night_Push_Agree"));
        }
        Singleton<OptionManager>.Instance.Set(OptionManager.Type.NIGHT_PUSH, on);
        Debug.Log("ClickPushNight" + "   on : " + on + "   | day push : "  + Singleton<OptionManager>.Instance.Get(OptionManager.Type.DAY_PUSH));
        // Turning night push on forces day push on as well.
        if (on && !Singleton<OptionManager>.Instance.Get(OptionManager.Type.DAY_PUSH))
        {
            Singleton<OptionManager>.Instance.Set(OptionManager.Type.DAY_PUSH, true);
            pushToggle.SetOn(true);
        }
    }
}
