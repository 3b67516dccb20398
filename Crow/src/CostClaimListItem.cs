/*
 * Shows one claim row for a cost type, and SetData picks one of three layouts for it. The guild
 * shop gets only a move button. The guild stage ticket daily refill gets a live refill clock.
 * Every other row is named from a localization key built from its claim type. Each SetData first
 * disposes the guild ticket subscription and stops the running coroutine, so a reused item keeps
 * no timer or subscription from its earlier data. Daily resets count down to the next UTC day,
 * while the guild ticket row both subscribes to GuildTicketCurrency and polls its current state
 * every second. The remaining claim types configure a content lock or an event lock button.
 */
using System;
using System.Collections;
using System.Linq;
using static Chart;
using Crow;
using Crow.Guild;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

public class CostClaimListItem : ListItem<CostClaimList.Data>
{
    [SerializeField]
    Text nameText;
    [SerializeField]
    GameObject moveButton;

    [SerializeField]
    GameObject timeObj;
    [SerializeField]
    Text remainTimeText;
    [SerializeField]
    GameObject ticketObj;
    [SerializeField]
    Image ticketImage;
    [SerializeField]
    Text ticketText;
    [SerializeField]
    ChartContentsLock lockButton;

    [SerializeField]
    ClaimContents[] onlyNormalType;

    [SerializeField]
    EventLockButton eventLockButton;

    /// <summary>
    /// Subscription to guild ticket changes; it is replaced on every guild ticket SetData and
    /// disposed on disable and destroy.
    /// </summary>
    private IDisposable guildTicketSubscription;
    /// <summary>
    /// True from subscription start until the stream completes, SetData runs again or the item is
    /// disabled; CheckGuildTicketTime stops once it turns false.
    /// </summary>
    private bool guildTicketObservationOpen;
    /// <summary>
    /// One handle shared by both countdown coroutines, since a row shows only one timer.
    /// </summary>
    private Coroutine remainCoroutine;

    /// <summary>
    /// One cached realtime wait is reused on every tick, so polling allocates nothing and ignores
    /// Time.timeScale.
    /// </summary>
    private readonly WaitForSecondsRealtime guildTicketTick = new WaitForSecondsRealtime(1f);

    public override void SetData(CostClaimList.Data data)
    {
        base.SetData(data);

        // Teardown runs before any branch, so switching from the guild ticket row to another type
        // leaves no subscription or poll behind.
        guildTicketSubscription?.Dispose();
        guildTicketSubscription = null;
        guildTicketObservationOpen = false;

        if (remainCoroutine != null)
        {
            StopCoroutine(remainCoroutine);
            remainCoroutine = null;
        }

        // The guild shop row returns early, showing only the move button with no timer, ticket or
        // lock.
        if (data.claimType == ClaimContents.GuildShop)
        {
            nameText.text = GuildLocalization.T("길드 상점");
            moveButton.SetActive(true);
            timeObj.SetActive(false);
            ticketObj.SetActive(false);
            lockButton.gameObject.SetActive(false);
            eventLockButton.gameObject.SetActive(false);
            return;
        }

        // Only the guild ticket with a daily reset takes this path, and its shown refill count is
        // fixed at two.
        if (data.costType == CostType.GuildStageTicket
            && data.claimType == ClaimContents.Daily_Reset)
        {
            nameText.text = GuildTicketPresentation.RefillDescription;
            moveButton.SetActive(false);
            timeObj.SetActive(true);
            ticketObj.SetActive(true);
            ticketImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/GuildStageTicket");
            ticketText.text = "x" + 2;
            lockButton.gameObject.SetActive(false);
            eventLockButton.gameObject.SetActive(false);
            // The subscription starts before the coroutine, so guildTicketObservationOpen is
            // already true when the loop's first check runs inside StartCoroutine.
            BeginGuildTicketObservation();
            remainCoroutine = StartCoroutine(CheckGuildTicketTime());
            return;
        }

        nameText.text = TextManager.Get("Cost_Insufficient/Desc/Contents/" + data.claimType);
        Debug.Log("CostClaimItem.SetData  " + data.claimType);

        if (data.claimType == ClaimContents.Daily_Reset)
        {
            moveButton.SetActive(false);
            timeObj.SetActive(true);

            // These stage tickets show their daily refill amount from the Coin chart row whose
            // title is this cost type.
            if (data.costType == CostType.AvatarStageTicket
                || data.costType == CostType.CoinStageTicket
                || data.costType == CostType.CostumeStageTicket
                || data.costType == CostType.DefenseStageTicket
                || data.costType == CostType.EquipmentStageTicket
                || data.costType == CostType.FactoryStageTicket
                || data.costType == CostType.SkillStageTicket
                || data.costType == CostType.TreasureStageTicket)
            {
                // SingleOrDefault expects at most one matching row and throws when there are more.
                CoinInfo coinInfo = DataManager.Instance.GetChart<CoinTable>("Coin").rows.SingleOrDefault(x => x.CoinTable_Title == data.costType);

                ticketObj.SetActive(true);

                ticketImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/" + data.costType);
                ticketText.text = "x" + coinInfo.Daily_Reset_Coin_Value.ToCurrencyString();
            }
            else
            {
                ticketObj.SetActive(false);
            }

            if (remainCoroutine != null)
            {
                StopCoroutine(remainCoroutine);
            }
            // Counts down to the next UTC day reset.
            remainCoroutine = StartCoroutine(CheckRemainTime());
        }
        else
        {
            moveButton.SetActive(true);
            timeObj.SetActive(false);
            ticketObj.SetActive(false);
        }

        // The event lock starts hidden; only the event mission and event shop branches configure
        // it.
        eventLockButton.gameObject.SetActive(false);

        // Each claim type maps to the content category and subcategory whose unlock the lock
        // button reflects.
        if (data.claimType == ClaimContents.StageMission)
        {
            lockButton.SetData(ContentsCategory.Stage, ContentsSubCategory.StageMission);
            lockButton.gameObject.SetActive(true);
        }
        else if (data.claimType == ClaimContents.Mission_Daily
            || data.claimType == ClaimContents.Mission_Weekly
            || data.claimType == ClaimContents.Mission_Repeat
            || data.claimType == ClaimContents.Mission)
        {
            lockButton.SetData(ContentsCategory.Mission, ContentsSubCategory.Main);
            lockButton.gameObject.SetActive(true);
        }
        else if (data.claimType == ClaimContents.Shop_Cost)
        {
            lockButton.SetData(ContentsCategory.Shop, ContentsSubCategory.Main);
            lockButton.gameObject.SetActive(true);
        }
        else if (data.claimType == ClaimContents.Summon_Weapon
            || data.claimType == ClaimContents.Summon_Core
            || data.claimType == ClaimContents.Summon_Ring
            || data.claimType == ClaimContents.Summon_Skill
            || data.claimType == ClaimContents.Summon_Costume
            || data.claimType == ClaimContents.Summon_Reward_Weapon
            || data.claimType == ClaimContents.Summon_Reward_Core
            || data.claimType == ClaimContents.Summon_Reward_Ring
            || data.claimType == ClaimContents.Summon_Reward_Costume)
        {
            lockButton.SetData(ContentsCategory.Gacha, ContentsSubCategory.Main);
            lockButton.gameObject.SetActive(true);
        }
        else if (data.claimType == ClaimContents.Compose_Weapon
            || data.claimType == ClaimContents.Compose_Core
            || data.claimType == ClaimContents.Compose_Ring)
        {
            lockButton.SetData(ContentsCategory.Bag, ContentsSubCategory.Main);
            lockButton.gameObject.SetActive(true);
        }
        else if (data.claimType == ClaimContents.Skill_Break)
        {
            lockButton.SetData(ContentsCategory.Skill, ContentsSubCategory.Main);
            lockButton.gameObject.SetActive(true);
        }
        else if (data.claimType == ClaimContents.Attendance)
        {
            lockButton.SetData(ContentsCategory.Attendance, ContentsSubCategory.Main);
            lockButton.gameObject.SetActive(true);
        }
        else if (data.claimType == ClaimContents.Dungeon_Avatar)
        {
            lockButton.SetData(ContentsCategory.Dungeon, ContentsSubCategory.AvatarStage);
        }
        else if (data.claimType == ClaimContents.Dungeon_Coin)
        {
            lockButton.SetData(ContentsCategory.Dungeon, ContentsSubCategory.CoinStage);
        }
        else if (data.claimType == ClaimContents.Dungeon_Skill)
        {
            lockButton.SetData(ContentsCategory.Dungeon, ContentsSubCategory.SkillStage);
        }
        else if (data.claimType == ClaimContents.Dungeon_Job)
        {
            lockButton.gameObject.SetActive(true);
            lockButton.SetData(ContentsCategory.Dungeon, ContentsSubCategory.JobStage);
        }
        else if (data.claimType == ClaimContents.Dungeon_Rune)
        {
            lockButton.gameObject.SetActive(true);
            lockButton.SetData(ContentsCategory.Dungeon, ContentsSubCategory.TreasureStage);
        }
        else if (data.claimType == ClaimContents.Dungeon_Equipment)
        {
            lockButton.gameObject.SetActive(true);
            lockButton.SetData(ContentsCategory.Dungeon, ContentsSubCategory.EquipmentStage);
        }
        else if (data.claimType == ClaimContents.Dungeon_IdleRank)
        {
            lockButton.SetData(ContentsCategory.Dungeon, ContentsSubCategory.IdleRankStage);
        }
        else if (data.claimType == ClaimContents.Dungeon_Costume)
        {
            lockButton.SetData(ContentsCategory.Dungeon, ContentsSubCategory.CostumeStage);
        }
        else if (data.claimType == ClaimContents.EventMission)
        {
            lockButton.gameObject.SetActive(false);
            // Event rows look up the event id for this cost type and lock on that event's mission
            // or shop.
            eventLockButton.SetEventId(DataManager.Instance.GetEventId(data.costType), Chart.EventType.Mission);
        }
        else if (data.claimType == ClaimContents.EventShop)
        {
            lockButton.gameObject.SetActive(false);
            eventLockButton.SetEventId(DataManager.Instance.GetEventId(data.costType), Chart.EventType.Shop);
        }
        else if (data.claimType == ClaimContents.Gacha)
        {
            lockButton.gameObject.SetActive(true);
            lockButton.SetData(ContentsCategory.Gacha, ContentsSubCategory.Main);
        }
        else
        {
            lockButton.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Opens a fresh subscription that redraws the clock on each state change and closes the
    /// observation when the stream completes.
    /// </summary>
    private void BeginGuildTicketObservation()
    {
        // `SetData` can replace the multicast owner without re-entering Unity's
        // object lifecycle, so disposal and recreation are both mandatory.
        guildTicketSubscription?.Dispose();
        guildTicketObservationOpen = true;
        guildTicketSubscription = GuildTicketCurrency.Observe()
            .Subscribe(UpdateGuildTicketText, CloseGuildTicketObservation);
    }

    /// <summary>
    /// Writes only while the row still holds guild ticket data, so late events after reuse leave
    /// the row's text untouched.
    /// </summary>
    private void UpdateGuildTicketText(GuildTicketCurrencyState state)
    {
        if (data?.costType == CostType.GuildStageTicket)
        {
            remainTimeText.text = GuildTicketPresentation.RefillClock(state);
        }
    }

    /// <summary>
    /// Completion handler: stops the poll and shows the clock for the Unavailable state.
    /// </summary>
    private void CloseGuildTicketObservation()
    {
        guildTicketObservationOpen = false;
        if (remainCoroutine != null)
        {
            StopCoroutine(remainCoroutine);
            remainCoroutine = null;
        }
        UpdateGuildTicketText(GuildTicketCurrencyState.Unavailable);
    }

    /// <summary>
    /// Drops the subscription while hidden; a guild row shown again needs SetData to subscribe
    /// anew.
    /// </summary>
    private void OnDisable()
    {
        guildTicketSubscription?.Dispose();
        guildTicketSubscription = null;
        guildTicketObservationOpen = false;
    }

    /// <summary>
    /// Disposes the subscription if the object is destroyed while still holding it.
    /// </summary>
    private void OnDestroy()
    {
        guildTicketSubscription?.Dispose();
    }

    /// <summary>
    /// Polls the current guild ticket state each realtime second while observation is open, the
    /// object is active and the row still holds guild ticket data.
    /// </summary>
    private IEnumerator CheckGuildTicketTime()
    {
        // `isActiveAndEnabled` cannot observe a reused pool item becoming
        // inactive before Unity invokes `OnDisable`; the live GameObject does.
        while (guildTicketObservationOpen
               && gameObject.activeInHierarchy
               && data?.costType == CostType.GuildStageTicket)
        {
            UpdateGuildTicketText(GuildTicketCurrency.Current);
            yield return guildTicketTick;
        }

        remainCoroutine = null;
    }

    /// <summary>
    /// Counts down to the next UTC day from ACManager's UTC time, subtracting frame time and
    /// redrawing only when the whole second changes.
    /// </summary>
    IEnumerator CheckRemainTime()
    {
        float remainTime = ExtensionMethods.GetRemainTimeNextDayUtc(
            ACManager.Instance.dateTimeUtc);
        // int.MinValue never equals a real count, so the first frame always draws.
        int shownSeconds = int.MinValue;

        while (gameObject.activeSelf)
        {
            yield return Yielders.EndOfFrame;

            remainTime -= Time.deltaTime;
            // Rounding up keeps a fraction shown as the next whole second, so 3599.2 shows 3600
            // and 0.4 shows 1.
            int seconds = Mathf.CeilToInt(remainTime);
            if (seconds != shownSeconds)
            {
                shownSeconds = seconds;
                remainTimeText.text = Util.GetTimeHourString(seconds);
            }
        }
    }
}
