/*
 * Drives the raid battle HUD: a popping state banner, skill tabs, slide-out damage and chat
 * panels, the enemy HP bar, the countdown, chat input and a full-screen fade overlay. Start calls
 * Initialize once; it hides the damage panel, locks the skill tab, fades the overlay out and tucks
 * chat away. The first SetStageText then fades the main canvas in and hides the warning object.
 * Each panel and the banner keeps its own tweener, which is killed before a new one is made, so
 * one panel never has two motions fighting.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using static DataManager;
using UnityEngine.Events;
using System;
using System.Linq;
using System.Text;

public class RaidUIManager : Singleton<RaidUIManager>
{
    [SerializeField]
    private SkillList skillList;
    [SerializeField]
    private Text stageText;

    /// <summary>
    /// Set by Initialize so a second call returns at once.
    /// </summary>
    private bool isInit;

    [SerializeField]
    private CanvasGroup stateCanvasGroup;
    [SerializeField]
    private Text stateText;
    [SerializeField]
    private Image timeBar;
    [SerializeField]
    private Text debugText;
    [SerializeField]
    private float stateTextShowDuration = 0.25f;
    /// <summary>
    /// Holds whichever banner phase is running: the scale-in first, then the fade-out that replaces
    /// it from OnComplete.
    /// </summary>
    private Tweener stateTextTweener;

    [SerializeField]
    private Text chatText;

    [SerializeField]
    private TabButtonParent skillTab;

    [SerializeField]
    private SkillList passiveSkillList;

    [SerializeField]
    private CanvasGroup uiCanvasGroup;
    private float canvasFadeDuration = 0.5f;
    /// <summary>
    /// Turned on by the first SetStageText so the canvas fade-in happens only once.
    /// </summary>
    private bool isFadeIn;
    [SerializeField]
    private GameObject warningObj;

    [SerializeField]
    private Transform effectTransform;

    [SerializeField]
    private RectTransform damageListRT;
    [SerializeField]
    private Vector2 damageListShowPosition;
    [SerializeField]
    private Vector2 damageListHidePostion;
    private bool isShowDamageList;
    [SerializeField]
    private float damageListShowDuration;
    private Tweener damageListTweener;
    [SerializeField]
    private GameObject damageListShowButton;
    [SerializeField]
    private GameObject damageListHideButton;

    [SerializeField]
    private RectTransform chatListRT;
    [SerializeField]
    private Vector2 chatListShowPosition;
    [SerializeField]
    private Vector2 chatListHidePostion;
    private bool isShowChatList;
    [SerializeField]
    private float chatListShowDuration;
    private Tweener chatListTweener;
    [SerializeField]
    private GameObject chatListShowButton;
    [SerializeField]
    private GameObject chatListHideButton;

    [SerializeField]
    private RaidDamageList raidDamageList;
    [SerializeField]
    private Image enemyDamageBar;
    [SerializeField]
    private Text enemyDamageText;
    [SerializeField]
    private Text raidRemainTime;

    [SerializeField]
    private InputField chatInput;

    [SerializeField]
    private Image fadeImage;
    [SerializeField]
    private float fadeDuration = 0.5f;

    [SerializeField]
    private Text[] nicknameTexts;
    [SerializeField]
    private Vector2 nicknameTextOffset;


    /// <summary>
    /// Timing works out so the whole banner lasts showTime: with showTime 1 and a duration of 0.25,
    /// it scales in over 0.25, waits 1 - 0.5 = 0.5, then fades over 0.25.
    /// </summary>
    public void UpdateState(string state, float showTime = 1.0f)
    {
        stateText.text = state;
        stateText.transform.localScale = Vector3.zero;
        stateCanvasGroup.alpha = 1.0f;

        // Killing the old tween stops a pending fade from an earlier banner from hiding this new
        // text partway through.
        stateTextTweener?.Kill();

        stateTextTweener = stateText.transform.DOScale(Vector3.one, stateTextShowDuration).OnComplete(() =>
        {
            stateTextTweener = DOTween.To(() => stateCanvasGroup.alpha, x => stateCanvasGroup.alpha = x, 0, stateTextShowDuration).SetDelay(showTime - stateTextShowDuration * 2.0f);
        });
    }

    public void ClickAuto()
    {
        PopupManager.I.SimpleMessage(TextManager.Get("Warning/SkillPreset/CanNotChangeAuto"));
    }

    /// <summary>
    /// Writes one row for each key from 0 to 5, showing missing keys as 0; for example, normal
    /// {2:5} with an empty skill map gives "2 : 5 | 0". Keys outside 0–5 are not shown.
    /// </summary>
    public void DebugLog(Dictionary<int, int> normal, Dictionary<int, int> skill)
    {
        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < 6; i++)
        {
            builder.Append(i);
            builder.Append(" : ");
            builder.Append(normal.ContainsKey(i) ? normal[i] : 0);
            builder.Append(" | ");
            builder.Append(skill.ContainsKey(i) ? skill[i] : 0);
            builder.AppendLine();
        }
        debugText.text = builder.ToString();
    }

    public void UpdateChat(string message)
    {
        chatText.text = message;
    }
    private void Start()
    {
        Initialize();
    }

    private void Initialize()
    {
        if (isInit) return;
        isInit = true;
        
        // Matches isShowDamageList, which starts false, so the first toggle slides the panel in.
        damageListRT.anchoredPosition = damageListHidePostion;
        // Any tab click shows a warning and snaps the selection back to the stored raid preset, so
        // the preset can't be changed during the raid.
        skillTab.SetClickEvent((x) =>
        {
            PopupManager.I.SimpleMessage(TextManager.Get("Warning/SkillPreset/CanNotChangeInDungeon"));
            skillTab.ClickSkip(DataManager.I.GetSkillSetNum(BattleManager.Type.RaidStage));
        });
        // Stays hidden until UpdateSkillList fills and reveals it.
        skillTab.gameObject.SetActive(false);
        // Fades the overlay to clear; the overlay is deactivated only if BattleManager exists when
        // the fade ends.
        FadeIn();

        warningObj.SetActive(true);
        // Hides chat by tweening it to the hide position and showing only its show button.
        ShowChat(false);
    }

    public void UpdatePassiveSkill(List<SkillList.Data> datas)
    {
        passiveSkillList.UpdateList(datas);
    }

    public void SetStageText(string text)
    {
        if (!isFadeIn)
        {
            // The warning object stays visible until this canvas fade-in finishes.
            DOTween.To(() => uiCanvasGroup.alpha, x => uiCanvasGroup.alpha = x, 1.0f, canvasFadeDuration).OnComplete(() =>
            {
                warningObj.SetActive(false);
            });
            isFadeIn = true;
        }
        stageText.text = text;
    }

    public void UpdateSkillList()
    {
        // Reveals the tab, selects the preset stored for the raid stage, and fills the list from
        // that same preset number.
        skillTab.gameObject.SetActive(true);

        var skillNum = DataManager.I.GetSkillSetNum(BattleManager.Type.RaidStage);
        skillTab.ClickSkip(skillNum);
        skillList.UpdateList(DataManager.I.GetCurrentSkillDatas(skillNum));
    }

    public void ClickResult()
    {
        Singleton<BackendMatchManager>.Instance.MatchResult();
    }

    public void ClckExit()
    {
        PopupManager.I.Message(TextManager.Get("RaidKnight/Exit/Desc"), true, (isConfirm) =>
           {
               if (isConfirm)
               {
                   // The logged result is the Exit code, and the count is the scene time at the
                   // moment of leaving.
                   FirebaseManager.I.Log("log_dg_result", new FirebaseManager.LogParam("idx", "RaidKnightStage"), new FirebaseManager.LogParam("type", GameManager.I.CurrentSelectRaidChapter.ToString()), new FirebaseManager.LogParam("stage", RaidBattleManager.I.currentStep.ToString()), new FirebaseManager.LogParam("result", ((int)RaidBattle.Result.Exit).ToString()), new FirebaseManager.LogParam("count", RaidBattleManager.I.currentSceneTime.ToString()));

                   // Starts the change to the main scene, then leaves the game server and the
                   // match room.
                   CustomSceneManager.I.GoScene(CustomSceneManager.Scene.Main);
                   Singleton<BackendMatchManager>.Instance.LeaveGameServer();
                   Singleton<BackendMatchManager>.Instance.LeaveMatchRoom();
               }
           }
        );
    }

    public void ShowEffect(string path, Vector3 pos, CharacterAttack.CRITICAL cri, double damage)
    {
        var cam = RaidBattleManager.I.GetMainCam();

        // Viewport coordinates run from 0 to 1. They are turned into pixels measured from the
        // screen centre, so on a 1080-wide screen a viewport x of 0.75 becomes 810 - 540 = 270.
        var viewportPoint = cam.WorldToViewportPoint(pos);

        var num = EffectManager.I.GetEffect(path) as EffectDamageNum;
        num.SetDamage(cri, damage, effectTransform, Vector3.one,
            new Vector2(Screen.width * viewportPoint.x - Screen.width * 0.5f, Screen.height * viewportPoint.y - Screen.height * 0.5f));
    }

    public void ClickDamageShowButton()
    {
        // Flips the stored state and lets ShowDamage move the panel to match.
        isShowDamageList = !isShowDamageList;
        ShowDamage(isShowDamageList);
    }

    public void ShowDamage(bool isShow)
    {
        // Storing the flag here keeps later toggles right even when ShowDamage is called directly.
        isShowDamageList = isShow;
        damageListTweener?.Kill();
        damageListTweener = DOTween.To(() => damageListRT.anchoredPosition, x => damageListRT.anchoredPosition = x,
            isShowDamageList ? damageListShowPosition : damageListHidePostion, damageListShowDuration);

        // Exactly one of the show and hide buttons is active at a time.
        damageListShowButton.SetActive(!isShowDamageList);
        damageListHideButton.SetActive(isShowDamageList);
    }

    public void ClickChatShowButton()
    {
        isShowChatList = !isShowChatList;
        ShowChat(isShowChatList);
    }

    public void ShowChat(bool isShow)
    {
        // Same pattern as ShowDamage, applied to the chat panel.
        isShowChatList = isShow;
        chatListTweener?.Kill();
        chatListTweener = DOTween.To(() => chatListRT.anchoredPosition, x => chatListRT.anchoredPosition = x,
            isShowChatList ? chatListShowPosition : chatListHidePostion, chatListShowDuration);

        chatListShowButton.SetActive(!isShowChatList);
        chatListHideButton.SetActive(isShowChatList);
    }

    public void UpdateDamageList(RaidDamageList.Data[] datas, double enemyMaxHP)
    {
        raidDamageList.UpdateList(datas);        
        // Total damage from every entry; an empty array gives 0 and a full bar.
        var sum = datas.Sum(x => x.damage);

        // Remaining HP is clamped at zero, so with a max HP of 1000 and damage of 250 the text
        // reads 750/1000 and the bar 0.75; damage at or above the maximum shows "0" and an empty
        // bar.
        enemyDamageText.text = new StringBuilder()
            .Append(sum >= enemyMaxHP ? "0" : (enemyMaxHP - sum).ToCurrencyString())
            .Append("/")
            .Append(enemyMaxHP.ToCurrencyString())
            .ToString();
        enemyDamageBar.fillAmount = sum >= enemyMaxHP ? 0.0f : (float)((enemyMaxHP - sum) / enemyMaxHP);
    }

    public void ResetDamage(double enemyMaxHP)
    {
        // Shows the full maximum on both sides and a full bar, as before any damage.
        enemyDamageText.text = new StringBuilder()
            .Append(enemyMaxHP.ToCurrencyString())
            .Append("/")
            .Append(enemyMaxHP.ToCurrencyString())
            .ToString();
        enemyDamageBar.fillAmount = 1.0f;
    }

    public void UpdateRemainTime(int remainTime, int total)
    {
        // Integer seconds are cast to float before dividing, so 30 of 60 gives 0.5 rather than 0.
        timeBar.fillAmount = (float)remainTime / total;
        raidRemainTime.text = Util.GetTimeString(remainTime);
    }

    public void ClickSendChat()
    {
        // Empty input returns early and leaves the field as it is.
        if (string.IsNullOrEmpty(chatInput.text)) return;
        // Messages over 40 characters are not sent and only show a notice; in both cases the input
        // is then cleared.
        if (chatInput.text.Length > 40)
        {
            PopupManager.I.SimpleMessage(TextManager.Get("Chat/Ban_Process"));
        }
        else
        {
            Singleton<BackendMatchManager>.Instance.SendChat(chatInput.text);
        }
        chatInput.text = string.Empty;
    }

    public void FadeOut(UnityAction callback = null)
    {
        // The overlay is activated before the fade so it can cover the screen.
        fadeImage.gameObject.SetActive(true);
        DOTween.ToAlpha(() => fadeImage.color, x => fadeImage.color = x, 1.0f, fadeDuration).OnComplete(() =>
        {
            // The callback is skipped if BattleManager is gone by the end of the fade.
            if (BattleManager.HasInstance)callback?.Invoke();
        });
    }

    public void FadeIn(UnityAction callback = null)
    {
        DOTween.ToAlpha(() => fadeImage.color, x => fadeImage.color = x, 0.0f, fadeDuration).OnComplete(() =>
        {       
            // If BattleManager is gone, the overlay stays active, though transparent, and the
            // callback does not run.
            if (BattleManager.HasInstance)
            {
                fadeImage.gameObject.SetActive(false);
                callback?.Invoke();
            }            
        });
    }

    public void SetNicknames(string[] nicknames)
    {
        // The loop runs over nicknameTexts, so nicknames needs at least that many entries, or the
        // indexing throws.
        for(int i = 0; i < nicknameTexts.Length; i++)
        {
            nicknameTexts[i].text = nicknames[i];
        }
    }

    public void ShowNickname(int idx, Vector3 pos, string nickname)
    {
    }

    /// <summary>
    /// Turns a world point into an offset from the safe area's centre; for example, viewport (0.5,
    /// 0.5) gives (0, 0).
    /// </summary>
    private Vector2 GetPositionFromMainCam(Vector3 pos)
    {
        var cam = RaidBattleManager.I.GetMainCam();
        var viewportPoint = cam.WorldToViewportPoint(pos);

        var safeArea = GameManager.I.GetSafeArea();
        var defaultRatio = GameManager.I.defaultWidth / GameManager.I.defaultHeight;
        var ratio =  safeArea.width / safeArea.height;
        // A safe area narrower than the default aspect ratio uses the default height for y,
        // shifted by half the gap between the scaled height and the safe area's height.
        if (ratio < defaultRatio)
        {
            var defaultsavewidth = GameManager.I.defaultWidth / ratio;
            return new Vector2(safeArea.width * viewportPoint.x - safeArea.width * 0.5f, GameManager.I.defaultHeight * viewportPoint.y - GameManager.I.defaultHeight * 0.5f + (defaultsavewidth - safeArea.height) * 0.5f);
        }
        else
        {
            return new Vector2(safeArea.width * viewportPoint.x - safeArea.width * 0.5f, safeArea.height * viewportPoint.y - safeArea.height * 0.5f);
        }
    }
}
