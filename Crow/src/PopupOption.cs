using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Settings popup. It shows the player's nickname, which is refreshed after the nickname changes, and
/// the saved settings: language, graphics tier, the option toggles and the camera zoom. Each button
/// passes the user's choice on to the call that keeps it; the account buttons link, log out and leave.
/// The BGM and EFFECT toggles are the mute flags that OptionManager keeps (on mutes).
/// </summary>
public class PopupOption : Popup
{
    [SerializeField] private Text nicknameText = null;
    [SerializeField] private Text localeText = null;
    [SerializeField] private Text tierText = null;
    [SerializeField] ToggleButton bgmToggle;
    [SerializeField] ToggleButton effectToggle;
    [SerializeField] ToggleButton camShakeToggle;
    [SerializeField] ToggleButton showDamageToggle;
    [SerializeField] ToggleButton showRewardToggle;
    [SerializeField] ToggleButton pushToggle;
    [SerializeField] ToggleButton nightPushToggle;
    [SerializeField] OptionCameraZoomList cameraZoomList;

    protected override void Init()
    {
        base.Init();
        bgmToggle.AddEvent(ClickBgm);
        effectToggle.AddEvent(ClickEffect);
        camShakeToggle.AddEvent(ClickCamShake);
        showDamageToggle.AddEvent(ClickShowDamage);
        showRewardToggle.AddEvent(ClickShowReward);
        pushToggle.AddEvent(ClickPushDay);
        nightPushToggle.AddEvent(ClickPushNight);
        cameraZoomList.SetEvent(ClickCameraZoom);
        Singleton<AccountLinkManager>.Instance.onLinkFailed += ShowLinkFailed;
    }

    void OnDestroy()
    {
        if (Singleton<AccountLinkManager>.HasInstance)
            Singleton<AccountLinkManager>.Instance.onLinkFailed -= ShowLinkFailed;
    }

    public override void Open()
    {
        base.Open();

        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        OptionManager option = Singleton<OptionManager>.Instance;
        nicknameText.text = Singleton<BackendManager>.Instance.nickName;
        localeText.text = Singleton<TextManager>.Instance.locale.ToString();
        tierText.text = GraphicsQuality.Current.ToString();
        bgmToggle.SetOn(option.Get(OptionManager.Type.BGM));
        effectToggle.SetOn(option.Get(OptionManager.Type.EFFECT));
        camShakeToggle.SetOn(option.Get(OptionManager.Type.CAM_SHAKE));
        showDamageToggle.SetOn(option.Get(OptionManager.Type.SHOW_DAMAGE));
        showRewardToggle.SetOn(option.Get(OptionManager.Type.SHOW_REWARD));
        pushToggle.SetOn(option.Get(OptionManager.Type.DAY_PUSH));
        nightPushToggle.SetOn(option.Get(OptionManager.Type.NIGHT_PUSH));

        // One row per zoom step of the battle camera (1 to camZoomStep), the saved one focused.
        var zooms = new List<OptionCameraZoomList.Data>();
        int steps = Singleton<BattleManager>.HasInstance ? Singleton<BattleManager>.Instance.camZoomStep : 0;
        for (int zoom = 1; zoom <= steps; zoom++)
        {
            zooms.Add(new OptionCameraZoomList.Data { zoom = zoom });
        }
        cameraZoomList.UpdateList(zooms);
        cameraZoomList.Focus(option.GetNum(OptionManager.Type.CAM_ZOOM) - 1);
    }

    public void ClickLocale(Locale locale)
    {
        Singleton<TextManager>.Instance.ChangeLocale(locale);
        UpdatePopup();
    }

    public void ClickTier(GraphicsQuality.Tier tier)
    {
        GraphicsQuality.SetTierByUser(tier);
        UpdatePopup();
    }

    public void ClickBgm(bool on)
    {
        SetOption(OptionManager.Type.BGM, on);
    }

    public void ClickEffect(bool on)
    {
        SetOption(OptionManager.Type.EFFECT, on);
    }

    public void ClickCamShake(bool on)
    {
        SetOption(OptionManager.Type.CAM_SHAKE, on);
    }

    public void ClickShowDamage(bool on)
    {
        SetOption(OptionManager.Type.SHOW_DAMAGE, on);
    }

    public void ClickShowReward(bool on)
    {
        SetOption(OptionManager.Type.SHOW_REWARD, on);
    }

    /// <summary>Keeps the toggle's new value and shows it.</summary>
    void SetOption(OptionManager.Type type, bool on)
    {
        Singleton<OptionManager>.Instance.Set(type, on);
        UpdatePopup();
    }

    public void ClickPushDay(bool on)
    {
        Singleton<OptionManager>.Instance.Set(OptionManager.Type.DAY_PUSH, on);
        // Night push needs day push, as on the terms popup: day push off turns night push off.
        if (!on && Singleton<OptionManager>.Instance.Get(OptionManager.Type.NIGHT_PUSH))
        {
            Singleton<OptionManager>.Instance.Set(OptionManager.Type.NIGHT_PUSH, false);
        }
        UpdatePopup();
    }

    public void ClickPushNight(bool on)
    {
        if (on)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/TermService/Night_Push_Agree"));
        }
        Singleton<OptionManager>.Instance.Set(OptionManager.Type.NIGHT_PUSH, on);
        // Night push on turns day push on, as on the terms popup.
        if (on && !Singleton<OptionManager>.Instance.Get(OptionManager.Type.DAY_PUSH))
        {
            Singleton<OptionManager>.Instance.Set(OptionManager.Type.DAY_PUSH, true);
        }
        UpdatePopup();
    }

    /// <summary>A row of the camera zoom list: its step is saved and the battle camera follows it.</summary>
    public void ClickCameraZoom(OptionCameraZoomList.Data data)
    {
        Singleton<OptionManager>.Instance.Set(OptionManager.Type.CAM_ZOOM, data.zoom);
        if (Singleton<BattleManager>.HasInstance)
        {
            Singleton<BattleManager>.Instance.UpdateCameraZoom();
        }
        UpdatePopup();
    }

    public void ClickLink(AccountLinkManager.SocialProvider provider)
    {
        Singleton<AccountLinkManager>.Instance.LinkToSocial(provider);
    }

    void ShowLinkFailed(string errorMessage)
    {
        Singleton<PopupManager>.Instance.Message(errorMessage);
    }

    /// <summary>The user data is saved first; once it is, the account signs out on the way to the Title.</summary>
    public void ClickLogout()
    {
        Singleton<BackendManager>.Instance.LogOut(success =>
        {
            if (success)
            {
                Singleton<BackendManager>.Instance.GoTitle();
            }
        });
    }

    public void ClickLeave()
    {
        Singleton<BackendManager>.Instance.DrawAccount();
    }
}
