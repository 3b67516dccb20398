/*
 * Developer panel for editing currencies, guide-mission progress, the game clock, battle flags,
 * shop purchases, stage missions and guild tickets at runtime. The whole object stays active only
 * when AppRuntimeConfig.CanShowCheatButton is true. The inner cheatObj panel starts hidden and is
 * opened and closed by ClickCheatToggle. Opening it starts a clock display that updates once a
 * second, captures rank data from an open rank popup, and loads the current guide index into its
 * input. Public flags such as isContentsLock, isCheatSkill, isInvinciblePlayer and
 * isMaxAttackPlayer are exposed for other code to read. Most handlers flip one flag and refresh a
 * label, or push a change through the DataManager and UI singletons.
 */
using BackendCustom;
using static Chart;
using Crow;
using Crow.Guild;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using User;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class CheatManager : MonoBehaviour
{
    /// <summary>
    /// Set to true in Start and in InitCheat, and flipped by ClickContentsLock.
    /// </summary>
    public bool isContentsLock { get; private set; }
    public bool isPackageLock { get; private set; }

    [SerializeField] GameObject cheatObj;

    [SerializeField] CostItem costItem;
    [SerializeField] InputField costInput;

    [SerializeField] CostItem weaponItem;
    [SerializeField] CostList weaponList;
    [SerializeField] InputField weaponInput;

    [SerializeField] CostItem coreItem;
    [SerializeField] CostList coreList;
    [SerializeField] InputField coreInput;

    [SerializeField] CostItem skillItem;
    [SerializeField] CostList skillList;
    [SerializeField] InputField skillInput;

    [SerializeField] Text contentsLockText;
    [SerializeField] InputField missionType;
    [SerializeField] InputField missionId;
    [SerializeField] InputField missionValue;

    [SerializeField] InputField shopIdInput;

    [SerializeField] InputField stageMissionChapterInput;

    [SerializeField] InputField dice1;
    [SerializeField] InputField dice2;

    [SerializeField] Text rankerNicknameText;

    /// <summary>
    /// Filled only when the panel opens while a PopupRank is the current popup. It stays null
    /// otherwise, and GetRankerIndate then returns null.
    /// </summary>
    BackendCustom.RankData rankData;

    /// <summary>
    /// Parses the dice input as an int and falls back to 0 when the text is empty or not a whole
    /// number; for example, "3.5" gives 0.
    /// </summary>
    public int Dice1
    {
        get
        {
            if (int.TryParse(dice1.text, out int result))
            {
                return result;
            }

            return 0;
        }
    }

    public int Dice2
    {
        get
        {
            if (int.TryParse(dice2.text, out int result))
            {
                return result;
            }

            return 0;
        }
    }

    /// <summary>
    /// Handle to the running CheckTime loop, kept so that reopening the panel stops the old loop
    /// before starting a new one.
    /// </summary>
    Coroutine timeCoroutine;

    [SerializeField] InputField guideInput;

    [SerializeField] Text dateTimeText;

    public bool isCheatSkill = false;
    [SerializeField] Text skillCheatText;
    [SerializeField] InputField idleRankDamage;

    [SerializeField] Text invincibleText;
    [SerializeField] Text maxAttackText;
    [SerializeField] Text pauseStateText;

    /// <summary>
    /// The inner panel is hidden before deciding whether the whole object stays active, so an
    /// allowed cheat button still starts collapsed.
    /// </summary>
    void Awake()
    {
        if (cheatObj != null)
        {
            cheatObj.SetActive(false);
        }

        gameObject.SetActive(AppRuntimeConfig.CanShowCheatButton);
    }

    void Start()
    {
        isContentsLock = true;

        // onEndEdit fires when editing ends, so a typed guide index takes effect only on submit or
        // when the field loses focus.
        guideInput.onEndEdit.AddListener(ChangedGuideMissionInput);
    }

    public void ClickCheatToggle()
    {
        // Checks the config flag again here, because SetButtonVisible can activate the object
        // regardless of it.
        if (!AppRuntimeConfig.CanShowCheatButton)
        {
            return;
        }

        cheatObj.SetActive(!cheatObj.activeSelf);

        // The steps below run only on opening. Closing just hides the panel and lets CheckTime
        // finish on its next tick.
        if (cheatObj.activeSelf)
        {
            if (timeCoroutine != null)
            {
                StopCoroutine(timeCoroutine);
            }
            timeCoroutine = StartCoroutine(CheckTime());

            // Remembers the ranker whose popup is open. The ?. operators pass null to Bind when
            // gamerIndate or nickname is missing.
            var rank = PopupManager.Instance.GetCurrentPopup<PopupRank>();
            if (rank != null)
            {
                rankData = rank.rankData;
                Crow.Guild.GuildNickname.Bind(
                    rankerNicknameText, rankData.gamerIndate?.S, rankData.nickname?.S);
            }

            var missionData = DataManager.Instance.GetTable<MissionData>("MissionData");
            if (missionData != null)
            {
                guideInput.text = missionData.GuideIdx.ToString();
            }
        }
    }

    public string GetRankerIndate()
    {
        return rankData == null ? null : rankData.gamerIndate.S;
    }

    /// <summary>
    /// NumberStyles.Float with the invariant culture accepts "2.5" and "1e6" but rejects "1,000".
    /// On failure it shows a message and leaves the data unchanged.
    /// </summary>
    public void ApplyCost()
    {
        double amount;
        if (!double.TryParse(costInput.text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out amount))
        {
            PopupManager.Instance.SimpleMessage("Invalid cost value");
            return;
        }

        // The currency kind comes from costItem; only its amount is replaced.
        var costData = costItem.GetData();
        costData.amount = amount;
        DataManager.Instance.SetCostData(costData);
    }

    public void ClickWeaponType(CostItem.Data data)
    {
    }

    public void ClickCoreType(CostItem.Data data)
    {
    }

    public void ClickSkillType(CostItem.Data data)
    {
    }

    public void InitCheat()
    {
        isContentsLock = true;
    }

    /// <summary>
    /// Hiding also collapses the inner panel so it reopens closed. Showing leaves cheatObj as it
    /// was.
    /// </summary>
    public void SetButtonVisible(bool visible)
    {
        if (!visible && cheatObj != null)
        {
            cheatObj.SetActive(false);
        }

        gameObject.SetActive(visible);
    }

    /// <summary>
    /// Loops while the panel is visible in the hierarchy. If the panel closes during the wait, the
    /// text still updates once more before the loop ends and clears the handle.
    /// </summary>
    IEnumerator CheckTime()
    {
        while (cheatObj.activeInHierarchy)
        {
            yield return ACManager.Instance.wait1Sec;

            dateTimeText.text = ACManager.Instance.dateTime.ToAll();
        }

        timeCoroutine = null;
    }

    public void ClickCheatButton()
    {
    }

    /// <summary>
    /// Moves the guide index down by one, then refreshes missions, the UI and content locks in that
    /// order. UIManager must exist because the refresh calls it.
    /// </summary>
    public void ClickGuideLeft()
    {
        if (UIManager.HasInstance == false)
        {
            PopupManager.Instance.SimpleMessage("Not Ready");
            return;
        }

        var table = DataManager.Instance.GetTable<MissionData>("MissionData");

        // At 0 nothing changes, so the index never goes below zero.
        if (table.GuideIdx > 0)
        {
            table.GuideIdx--;
            guideInput.text = table.GuideIdx.ToString();

            MissionManager.Instance.UpdateGuideMission();
            UIManager.Instance.UpdateGuideMission();
            ContentLockManager.Instance.UpdateContents();
        }
    }

    /// <summary>
    /// Zeroes the progress count of the current guide. GuideCount is indexed by GuideIdx - 1, so
    /// guide 3 clears slot 2.
    /// </summary>
    public void ClickResetCurrentGuide()
    {
        var table = DataManager.Instance.GetTable<MissionData>("MissionData");
        table.GuideCount[table.GuideIdx - 1] = 0;

        MissionManager.Instance.UpdateGuideMission();
        UIManager.Instance.UpdateGuideMission();
    }

    /// <summary>
    /// Moves the guide index up by one, but only while GuideIdx is above 0. Cached stats are
    /// invalidated before the mission views refresh.
    /// </summary>
    public void ClickGuideRight()
    {
        if (UIManager.HasInstance == false)
        {
            PopupManager.Instance.SimpleMessage("Not Ready");
            return;
        }

        var table = DataManager.Instance.GetTable<MissionData>("MissionData");

        if (table.GuideIdx > 0)
        {
            table.GuideIdx++;
            StatusManager.Instance.InvalidateStats();
            guideInput.text = table.GuideIdx.ToString();

            MissionManager.Instance.UpdateGuideMission();
            UIManager.Instance.UpdateGuideMission();
        }
    }

    /// <summary>
    /// Sets the guide index to any typed integer. Non-numeric text throws inside the try, and the
    /// exception text is shown in a popup.
    /// </summary>
    public void ChangedGuideMissionInput(string input)
    {
        if (UIManager.HasInstance == false)
        {
            PopupManager.Instance.SimpleMessage("Not Ready");
            return;
        }

        try
        {
            var idx = int.Parse(input, CultureInfo.InvariantCulture);
            var table = DataManager.Instance.GetTable<MissionData>("MissionData");
            table.GuideIdx = idx;
            StatusManager.Instance.InvalidateStats();
            // Rewrites the field with the stored value, so an entry of "007" shows as "7".
            guideInput.text = table.GuideIdx.ToString();

            MissionManager.Instance.UpdateGuideMission();
            UIManager.Instance.UpdateGuideMission();
        }
        catch (System.Exception e)
        {
            PopupManager.Instance.SimpleMessage("ChangeGuideMissionInput : " + e);
        }


    }

    /// <summary>
    /// Each click flips the flag, shows the new value on the label, and refreshes locked content if
    /// a ContentLockManager exists.
    /// </summary>
    public void ClickContentsLock()
    {
        isContentsLock = !isContentsLock;
        contentsLockText.text = "Contents Lock\n" + isContentsLock.ToString();

        if (ContentLockManager.HasInstance)
        {
            ContentLockManager.Instance.UpdateContents();
        }
    }

    /// <summary>
    /// Shifts the game clock through ACManager and resets the hot-time cache before the UI hot-time
    /// refresh. The new time is then shown right away instead of waiting for the next CheckTime
    /// tick.
    /// </summary>
    public void ClickCheatTime(int min)
    {
        ACManager.Instance.CheatDateTime(min);
        DataManager.Instance.ResetHottimeCache();
        if (UIManager.HasInstance)
            UIManager.Instance.UpdateHotTime();

        dateTimeText.text = ACManager.Instance.dateTime.ToAll();
    }

    /// <summary>
    /// Turning the cheat on also resets every skill cooldown of the current player once. Turning it
    /// off only updates the label.
    /// </summary>
    public void ClickSkillCheat()
    {
        isCheatSkill = !isCheatSkill;
        skillCheatText.text = "skill cheat\n" + isCheatSkill;
        if (isCheatSkill == false)
        {
            return;
        }

        if (BattleManager.HasInstance)
        {
            var player = BattleManager.Instance.GetPlayerCharacter();

            if (player == null)
            {
                return;
            }

            player.SkillCoolDownAll();
        }
    }

    /// <summary>
    /// Logs the current time and the ids of the current and next hot time. The ?. operators print
    /// nothing for an id when there is no such hot time.
    /// </summary>
    public void ClickTestHottime()
    {
        var hottimeInfo = DataManager.Instance.GetCurrentHottime();
        Debug.Log($"ClickTestHottime   " +
            $"{ACManager.Instance.dateTime} | " +
            $"{hottimeInfo?.HotTimeTable_ID} | " +
            $"{DataManager.Instance.GetNextHottime()?.HotTimeTable_ID}");
    }

    public void ClickMaxLevelAll()
    {
        DataManager.Instance.CheatMaxLevel();
    }

    /// <summary>
    /// Feeds a typed damage value into the idle-rank score, using the same parsing rules as
    /// ApplyCost.
    /// </summary>
    public void ClickIdleRankDamage()
    {
        double damageLog;
        if (!double.TryParse(idleRankDamage.text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out damageLog))
        {
            PopupManager.Instance.SimpleMessage("Invalid damage value");
            return;
        }
        var idleRankTable = DataManager.Instance.GetTable<User.RankData>("RankData");
        idleRankTable.UpdateScoreIdleRank(damageLog);
    }

    /// <summary>
    /// Stops every coroutine on this component, including CheckTime, before loading the Title
    /// scene.
    /// </summary>
    public void ClickGetRankerData()
    {
        StopAllCoroutines();

        CustomSceneManager.Instance.GoScene(CustomSceneManager.Scene.Title);
    }

    /// <summary>
    /// Does nothing unless a MissionManager exists. missionType must name a MissionType value, and
    /// any parse error goes to the debug log instead of a popup.
    /// </summary>
    public void ClickMissionApply()
    {
        if (MissionManager.HasInstance)
        {
            try
            {
                var type = Util.EnumParse<MissionType>(missionType.text);
                var id = int.Parse(missionId.text, CultureInfo.InvariantCulture);
                var value = double.Parse(missionValue.text, CultureInfo.InvariantCulture);

                DataManager.Instance.UpdateMissionCount(type, value, id, sum: false);
            }
            catch (Exception e)
            {
                Debug.Log($"MissionApply Exception : {e}");
            }
        }
    }

    public bool isInvinciblePlayer { get; private set; }
    public bool isMaxAttackPlayer { get; private set; }

    /// <summary>
    /// The flag is stored even outside battle. During a battle it is also set on the current player
    /// character.
    /// </summary>
    public void ClickInvinvible()
    {
        isInvinciblePlayer = !isInvinciblePlayer;
        invincibleText.text = $"Player No Damage : {isInvinciblePlayer}";

        if (BattleManager.HasInstance)
        {
            var player = BattleManager.Instance.GetPlayerCharacter();
            player.IsInvincible = isInvinciblePlayer;

        }
    }

    public void ClickMaxAttack()
    {
        isMaxAttackPlayer = !isMaxAttackPlayer;
        maxAttackText.text = $"Player Max Attack : {isMaxAttackPlayer}";
    }

    /// <summary>
    /// PauseBattle receives the current isBattle value. The label then shows the negation of
    /// isBattle as read afterwards.
    /// </summary>
    public void ClickPauseBattle()
    {
        if (BattleManager.HasInstance)
        {
            BattleManager.Instance.PauseBattle(BattleManager.Instance.isBattle);
            pauseStateText.text = $"Battle Pause : {!BattleManager.Instance.isBattle}";
        }
    }

    /// <summary>
    /// Records a purchase of the shop row whose ShopTable_ID matches. A missing ShopData table or
    /// an unknown id does nothing. Bad input or duplicate ids throw into the catch and are shown in
    /// a popup.
    /// </summary>
    public void ClickShopPurchase()
    {
        try
        {
            var shopId = int.Parse(shopIdInput.text, CultureInfo.InvariantCulture);
            var table = DataManager.Instance.GetTable<ShopData>("ShopData");

            if (table != null)
            {
                var info = DataManager.Instance.GetChart<ShopTable>("Shop").rows
                    .SingleOrDefault(x => x.ShopTable_ID == shopId);

                if (info != null)
                {
                    table.AddPurchase(info);
                }
            }
        }
        catch (Exception e)
        {
            PopupManager.Instance.SimpleMessage("ClickShopPurchase : " + e);
        }
    }

    public void ClickReviewReady()
    {
        GameManager.Instance.StartReadyReview();
    }

    public void ClickReviewStart()
    {
        GameManager.Instance.Review();
    }

    /// <summary>
    /// Marks every mission slot of every stage in the chapter as Received, then refreshes content
    /// locks. A chapter missing from progress leaves everything unchanged.
    /// </summary>
    public void ClickStageMissionClear()
    {
        try
        {
            var chapter = int.Parse(stageMissionChapterInput.text, CultureInfo.InvariantCulture);
            var table = DataManager.Instance.GetTable<StageMissionData>("StageJudgmentData");
            if (table.progress.ContainsKey(chapter))
            {
                var stageKeys = table.progress[chapter].Keys.ToArray();

                for (int i = 0; i < stageKeys.Length; i++)
                {
                    for (int j = 0; j < table.progress[chapter][stageKeys[i]].Length; j++)
                    {
                        table.progress[chapter][stageKeys[i]][j] = MissionProgressType.Received;
                    }
                }

                if (ContentLockManager.HasInstance)
                {
                    ContentLockManager.Instance.UpdateContents();
                }
            }
        }
        catch (Exception e)
        {
            PopupManager.Instance.SimpleMessage("ClickStageMissionClear : " + e);
        }
    }

    /// <summary>
    /// Charges one knight-parts item. The three charge handlers differ only in the CostType they
    /// send.
    /// </summary>
    public void ClickChargeKnightPartsHelmet()
    {
        var data = new CostItem.Data();
        data.type = CostItem.Type.KNIGHTPARTS;
        data.costType = CostType.RandomParts1;
        data.amount = 1;

        DataManager.Instance.ChargeCost(data);
    }

    public void ClickChargeKnightPartsArmor()
    {
        var data = new CostItem.Data();
        data.type = CostItem.Type.KNIGHTPARTS;
        data.costType = CostType.RandomParts2;
        data.amount = 1;

        DataManager.Instance.ChargeCost(data);
    }

    public void ClickChargeKnightPartsGuntlet()
    {
        var data = new CostItem.Data();
        data.type = CostItem.Type.KNIGHTPARTS;
        data.costType = CostType.RandomParts3;
        data.amount = 1;

        DataManager.Instance.ChargeCost(data);
    }

    /// <summary>
    /// Adds a fixed 7200 to play time; ClickPassMonster adds a fixed 10000 monster kills in the
    /// same way.
    /// </summary>
    public void ClickPassAccess()
    {
        DataManager.Instance.AddPlayTime(7200);
    }

    public void ClickPassMonster()
    {
        DataManager.Instance.AddMonsterKill(10000);
    }

    public void ClickOpenGuild()
    {
        GuildManager.Instance.OpenEntry();
    }

    /// <summary>
    /// Calls the guild backend function that grants boss tickets, sending contractVersion 1.
    /// Success needs an ok field equal to true. On success, local tickets are filled and the boss
    /// view is refreshed, each only if its manager exists.
    /// </summary>
    public void ClickGuildBossTickets()
    {
        if (!FirebaseFunctionsManager.HasInstance) { return; }
        FirebaseFunctionsManager.Instance.CallGuild(
            "devGrantGuildBossTickets",
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "contractVersion", 1 }
            },
            delegate (JObject json)
            {
                var okToken = (json == null) ? null : json["ok"];
                // A missing ok becomes null, so the != true test treats a missing flag the same as
                // false and shows the reply's code field.
                var okValue = (okToken == null) ? (bool?)null : okToken.ToObject<bool>();
                if (okValue != true)
                {
                    PopupManager.Instance.SimpleMessage(
                        "길드 입장권 지급 실패: " +
                        ((json == null) ? null : json["code"]));
                    return;
                }
                if (GuildEconomyManager.HasInstance)
                {
                    GuildEconomyManager.Instance.DevFillTickets();
                }
                PopupManager.Instance.SimpleMessage(
                    "길드 입장권 " +
                    ((json == null) ? null : json["balance"]) +
                    "장 · 오늘 도전 횟수 초기화");
                if (GuildBossManager.HasInstance)
                {
                    GuildBossManager.Instance.Refresh();
                }
            },
            delegate (GuildTransportError error)
            {
                // Transport failures show the error's Reason, or nothing when the error object is
                // null.
                PopupManager.Instance.SimpleMessage(
                    "길드 입장권 지급 실패: " + (error == null ? null : error.Reason));
            }
        );
    }
}
