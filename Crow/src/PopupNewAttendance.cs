/*
 * Shows a seven-day attendance event and hands out two kinds of reward: the reward for today's
 * day, and a separate bonus for the current consecutive-attendance count. UpdatePopup rebuilds the
 * view from the chart and the user's attendance data, and it closes the modal on the next frame if
 * the event is inactive or the chart does not match the prefab. Both claim buttons check their
 * preconditions against the modal's data and then go through ClaimWithCriticalSave. That method
 * re-checks the claim inside a critical mutation against the current table, and it only shows the
 * reward popup and logs if the same account and data generation are still in place once the save
 * completes.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

//신규 출석 체크
public class PopupNewAttendance : Popup
{
    [SerializeField] NewAttendanceItem[] items;                             // 아이템
    [SerializeField] Text ownEffectText;                                    // 마지막 날 코스튬 효과 설명
    [SerializeField] Text continueText;                                     // 연속 출석 몇일째인지
    [SerializeField] CostItem continueRewardItem;                           // 연속 보상
    [SerializeField] GameObject continueCheckObj;                           // 연속 보상 체크
    [SerializeField] GameObject continueRewardEnable;                       // 연속 보상 넘어가주기
    [SerializeField] Text remainTimeText;                                   // 남은 시간
    [SerializeField] GameObject remainTimeObj;                              // 남은 시간 넘어가주기
    [SerializeField] GameObject completeObj;                                // 완료

    /// <summary>
    /// isClaiming is set when a claim is submitted and cleared in the save callback, so repeated
    /// clicks during one save are ignored.
    /// </summary>
    bool isClaiming;             // 같은 모달에서 중복 클릭 방지(진짜 재진입 방어는 ReceiveAttendanceReward 서버 가드)
    /// <summary>
    /// Holds the pending deferred close so CloseFailClosed starts it only once.
    /// </summary>
    Coroutine failClosedCoroutine;
    /// <summary>
    /// Kept so each UpdatePopup can stop the previous timer before starting a new one.
    /// </summary>
    Coroutine remainCoroutine;                                              // 남은 시간 갱신용

    public override void Open()
    {
        base.Open();

        UpdatePopup();
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();
        // Any failure, whether the event is inactive or the chart or prefab is invalid, schedules
        // a deferred close instead of drawing partial data.
        if (!TryGetPopupData(out var chart, out var userData))
        {
            CloseFailClosed();
            return;
        }

        //시간 체크
        userData.CheckDate();

        for (int i = 0; i < items.Length; i++)
        {
            // Item i shows the chart row for day i + 1. FindRowByDate returns null when a day is
            // missing from the chart.
            items[i].SetData(FindRowByDate(chart, i + 1));
        }
        UpdateLastRewardDescription(chart);

        //연속 출석 체크가 0인 경우는 1로 체크
        if (userData.weekContinueCount == 0)
        {
            // This writes back into the user's attendance data, not only the view, so later reads
            // see a count of at least 1.
            userData.weekContinueCount = 1;
        }

        //연속 출석 보상 체크
        var continueData = chart.rows.SingleOrDefault(x => x.date == userData.weekContinueCount);

        //기존 남은 시간 갱신 중지
        if(remainCoroutine != null)
        {
            StopCoroutine(remainCoroutine);
        }

        //연속출석 보상이 없는 경우 마지막 보상으로 더미 데이터 설정
        if (continueData == null)
        {
            // With no row for the current count, day 7's bonus is shown as a finished placeholder,
            // with the check mark on and no timer.
            continueData = FindRowByDate(chart, 7);
            continueText.text = string.Format(TextManager.Get("NewAttendance/Desc/Continuous_Bonus"), continueData.date);

            var data = new CostItem.Data(continueData.Reward_Bonus_Type, continueData.Reward_Bonus_Value);
            continueRewardItem.SetData(data);

            continueCheckObj.SetActive(true);
            continueRewardEnable.SetActive(false);
            remainTimeObj.SetActive(false);
            completeObj.SetActive(true);
            return;
        }

        continueText.text = string.Format(TextManager.Get("NewAttendance/Desc/Continuous_Bonus"), continueData.date);

        var costumeData = new CostItem.Data(continueData.Reward_Bonus_Type, continueData.Reward_Bonus_Value);
        continueRewardItem.SetData(costumeData);

        //다음날 연속 보상이 있는 경우, 연속 보상 받았는지에 따라 체크마크나 넘어가주기 세팅
        continueCheckObj.SetActive(userData.weekCount > 7 || userData.weekContinueReceive);
        continueRewardEnable.SetActive(userData.weekCount <= 7 && userData.weekReceive && !userData.weekContinueReceive);

        //오늘 연속 출석 보상이 다 끝난 경우
        if (userData.weekCount > 7 || (userData.weekCount == 7 && userData.weekReceive && userData.weekContinueReceive))
        {
            remainTimeObj.SetActive(false);
            completeObj.SetActive(true);
            return;
        }

        remainTimeObj.SetActive(true);
        completeObj.SetActive(false);

        //남은 시간 갱신
        remainCoroutine = StartCoroutine(CheckRemainTime());
    }

    /// <summary>
    /// Fills the day-7 text with the costume set's part names, separated by blank lines. The text
    /// is cleared first, so it stays empty when the last reward is not a costume or any part fails
    /// to resolve.
    /// </summary>
    void UpdateLastRewardDescription(Chart.NewAttendanceTable table)
    {
        if (ownEffectText == null)
            return;

        ownEffectText.text = string.Empty;
        var lastReward = FindRowByDate(table, 7);
        if (lastReward == null || lastReward.Reward_Type != Chart.NewAttendanceRewardType.Costume ||
            !TryBuildRewards(lastReward.Reward_Type, lastReward.Reward_Value, out var lastRewards))
            return;

        var descriptions = new System.Collections.Generic.List<string>();
        foreach (var reward in lastRewards)
        {
            var costumeData = Singleton<DataManager>.Instance.GetCostumeData(reward.typeId);
            if (costumeData?.info == null)
                return;

            descriptions.Add(TextManager.Get(costumeData.info.Costume_Name));
        }

        ownEffectText.text = string.Join("\n\n", descriptions);
    }

    //보상 수령
    public void ClickItem(Chart.NewAttendanceInfo data)
    {
        if (isClaiming || data == null || !TryGetPopupData(out _, out var userData))
            return;

        userData.CheckDate();
        if (userData.weekReceive || userData.weekCount != data.date)
            return;

        if (!TryBuildRewards(data.Reward_Type, data.Reward_Value, out var list))
        {
            Debug.LogError($"[NewAttendance] Day {data.date} reward is invalid; claim aborted.");
            return;
        }
        // The date is captured so that canClaim can compare it against the current table inside
        // the mutation and reject a claim if the day rolled over in between.
        var claimDate = data.date;
        // Slot "1" marks a daily reward in the analytics log. The claim sets weekReceive and
        // stamps weekDate with the current UTC date.
        ClaimWithCriticalSave(userData, list, claimDate, "1",
            current => !current.weekReceive && current.weekCount == claimDate,
            current =>
            {
                current.weekReceive = true;
                current.weekDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            });
    }

    //연속 보너스 보상 수령
    public void ClickContinueItem()
    {
        // Claims the consecutive-attendance bonus. It requires today's reward to be received
        // first, rejects a bonus already taken, and does nothing after day 7.
        if (isClaiming || !TryGetPopupData(out var chart, out var userData))
            return;

        userData.CheckDate();
        if (userData.weekCount > 7)
            return;

        //모든 일에 출석을 안 한 경우
        if (userData.weekReceive == false)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("NewAttendance/Desc/Continuous_Bonus/Not_Access_Reward"));
            return;
        }

        //이미 연속 보너스 보상 받은 경우
        if (userData.weekContinueReceive)
            return;

        // The bonus row is the one whose date equals weekContinueCount, with day 7 as the fallback
        // when no row matches.
        var data = chart.rows.SingleOrDefault(x => x.date == userData.weekContinueCount);
        if (data == null)
            data = FindRowByDate(chart, 7);

        if (data == null || !TryBuildRewards(data.Reward_Bonus_Type, data.Reward_Bonus_Value, out var list))
        {
            Debug.LogError("[NewAttendance] Continuous bonus reward is invalid; claim aborted.");
            return;
        }
        // Both counters are captured here and compared inside the mutation, so a change to either
        // between the click and the save cancels the claim.
        var weekCountAtClaim = userData.weekCount;
        var continueCountAtClaim = userData.weekContinueCount;

        // Slot "2" marks the bonus in the analytics log. The log's count field is the bonus row's
        // date.
        ClaimWithCriticalSave(userData, list, data.date, "2",
            current => current.weekReceive &&
                       !current.weekContinueReceive &&
                       current.weekCount == weekCountAtClaim &&
                       current.weekContinueCount == continueCountAtClaim &&
                       current.weekCount <= 7,
            current =>
            {
                current.weekContinueReceive = true;
                current.weekDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
            });
    }

    /// <summary>
    /// Shared claim path. It requires a signed-in uid and no account transition in progress, and it
    /// records the uid and data generation before mutating. canClaim re-validates against the
    /// current table, and markClaimed sets the flags only when that check passes. The completion
    /// callback receives whether the save succeeded.
    /// </summary>
    void ClaimWithCriticalSave(User.AttendanceData userData, System.Collections.Generic.List<CostItem.Data> rewards, int logDate, string slot,
                               System.Func<User.AttendanceData, bool> canClaim,
                               System.Action<User.AttendanceData> markClaimed)
    {
        if (!Singleton<FirebaseAuthManager>.HasInstance || !Singleton<FirebaseUserDataManager>.HasInstance)
        {
            return;
        }
        if (Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress)
        {
            return;
        }

        // Account continuation is explicit. A modal left behind by an auth
        // failure must not mutate whichever account signs in later.
        var ownerUid = Singleton<FirebaseAuthManager>.Instance.UserId;
        if (string.IsNullOrEmpty(ownerUid))
        {
            return;
        }
        var ownerGeneration = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;

        // The gate is closed before submitting, and it is reopened only in the completion
        // callback.
        isClaiming = true;
        var applied = false;
        FirebaseManager.RewardLog rewardLog = null;
        Singleton<FirebaseUserDataManager>.Instance.ExecuteCriticalMutation(() =>
        {
            // Claim against authoritative current state, not the modal snapshot.
            var current = Singleton<DataManager>.Instance.GetTable<User.AttendanceData>("AttendanceData");
            // If the table object was replaced after the modal read it, the claim is abandoned and
            // applied stays false.
            if (!ReferenceEquals(current, userData))
                return;

            current.CheckDate();
            if (!canClaim(current))
                return;

            markClaimed(current);
            // The reward log is built inside the mutation, next to the state change it describes.
            rewardLog = Util.GetFBRewardLog(rewards);
            applied = true;
        }, saved =>
        {
            // Modal references and Firebase singletons are checked independently.
            // A deleted modal must still release its own claim gate, but must not
            // touch UI, popups, or logs that depended on the destroyed modal.
            if (this != null)
            {
                // this != null uses Unity's destroyed-object check. A destroyed modal skips its
                // own field and UI updates, but the account checks below still run.
                isClaiming = false;
            }
            // If the account or data generation changed during the save, no popup, log or refresh
            // happens, because those would act on a different user's session.
            if (!Singleton<FirebaseAuthManager>.HasInstance ||
                Singleton<FirebaseAuthManager>.Instance.UserId != ownerUid ||
                !Singleton<FirebaseUserDataManager>.HasInstance ||
                Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration != ownerGeneration)
            {
                return;
            }

            // The reward popup and the log appear only when the claim was applied and the save
            // reported success. An applied but unacknowledged save only logs a warning.
            if (applied && saved)
            {
                Singleton<PopupManager>.Instance.Open<PopupReward>(x => x.SetData(rewards));
                Singleton<FirebaseManager>.Instance.Log("log_attend", new FirebaseManager.LogParam("count", logDate.ToString()),
                                                                      new FirebaseManager.LogParam("reward_type", rewardLog.types),
                                                                      new FirebaseManager.LogParam("before_quan", rewardLog.before),
                                                                      new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                                                                      new FirebaseManager.LogParam("after_quan", rewardLog.after),
                                                                      new FirebaseManager.LogParam("type", "7days"),
                                                                      new FirebaseManager.LogParam("slot", slot));
            }
            else if (applied)
            {
                Debug.LogWarning("[NewAttendance] Claim snapshot not acknowledged; pending save will retry without re-granting.");
            }

            if (this != null)
            {
                // The modal is refreshed whether or not the claim applied, so it always reflects
                // the current state after an attempt.
                UpdatePopup();
            }
            if (Singleton<UIManager>.HasInstance)
            {
                Singleton<UIManager>.Instance.CheckEvent();
            }
        });
    }

    /// <summary>
    /// Turns one chart reward into reward items, after NewAttendancePolicy accepts the type and
    /// value. A costume value is a set id. For example, a value of 12 becomes three COSTUME items
    /// (Weapon, Head, Body), each with amount 1. If any part cannot be resolved, the method returns
    /// false and rewards stays null.
    /// </summary>
    static bool TryBuildRewards(Chart.NewAttendanceRewardType type, double value,
                                out System.Collections.Generic.List<CostItem.Data> rewards)
    {
        rewards = null;
        if (!NewAttendancePolicy.IsValidRewardGrant(type, value))
            return false;

        var list = new System.Collections.Generic.List<CostItem.Data>();
        if (type == Chart.NewAttendanceRewardType.Costume)
        {
            // Reward_Value holds the costume setId; resolve every part
            // of that set in a fixed order.
            var costumeSetId = (int)value;
            var parts = new[]
            {
                Chart.CostumeParts.Weapon,
                Chart.CostumeParts.Head,
                Chart.CostumeParts.Body
            };
            foreach (var part in parts)
            {
                if (!TryGetCostumeTableId(part, costumeSetId, out var costumeTableId))
                    return false;

                list.Add(new CostItem.Data
                {
                    type = CostItem.Type.COSTUME,
                    typeId = costumeTableId,
                    amount = 1,
                });
            }
        }
        else
        {
            list.Add(new CostItem.Data(type, value));
        }

        rewards = list;
        return true;
    }

    /// <summary>
    /// Resolves one part of a costume set to its table id. A missing costume, a missing info, a
    /// non-positive id, or an InvalidOperationException from the lookup all return false with the
    /// id left at 0.
    /// </summary>
    static bool TryGetCostumeTableId(Chart.CostumeParts part, int setId, out int costumeTableId)
    {
        costumeTableId = 0;
        try
        {
            var costume = Singleton<DataManager>.Instance.GetCostumeDataBySetId(part, setId);
            if (costume?.info == null ||
                costume.info.CostumeTable_Id <= 0)
                return false;

            costumeTableId = costume.info.CostumeTable_Id;
            return true;
        }
        catch (System.InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// SingleOrDefault returns null when no row has this date and throws InvalidOperationException
    /// when more than one does.
    /// </summary>
    static Chart.NewAttendanceInfo FindRowByDate(Chart.NewAttendanceTable table, int date)
    {
        return table.rows.SingleOrDefault(x => x.date == date);
    }

    /// <summary>
    /// userData is always assigned, even when the method returns false. table stays null when the
    /// event is inactive.
    /// </summary>
    bool TryGetPopupData(out Chart.NewAttendanceTable table, out User.AttendanceData userData)
    {
        table = null;
        userData = Singleton<DataManager>.Instance.GetTable<User.AttendanceData>("AttendanceData");

        //새 출석체크 끝난 경우
        if (!Singleton<DataManager>.Instance.IsNewAttendanceActive())
            return false;

        table = Singleton<DataManager>.Instance.GetChart<Chart.NewAttendanceTable>("NewAttendance");
        var itemCount = items != null ? items.Length : 0;

        // The chart is validated against the number of day items in the prefab, so every item slot
        // has a matching row.
        if (NewAttendancePolicy.IsValidTable(table, itemCount))
            return true;

        Debug.LogError($"[NewAttendance] Invalid chart or prefab item count: items={itemCount}.");
        return false;
    }

    /// <summary>
    /// Only one deferred close runs at a time. Later calls while one is pending do nothing.
    /// </summary>
    void CloseFailClosed()
    {
        // BasePopup often registers the modal after Open returns. Close on the
        // next frame so a missing data prerequisite cannot leave an orphan.
        if (failClosedCoroutine == null)
            failClosedCoroutine = StartCoroutine(CloseAfterPopupRegistration());
    }

    IEnumerator CloseAfterPopupRegistration()
    {
        // Waiting until the end of the frame lets the popup system register the modal before Close
        // runs.
        yield return Yielders.EndOfFrame;
        failClosedCoroutine = null;
        Close();
    }

    //남은 시간 갱신
    IEnumerator CheckRemainTime()
    {
        // Starting at -1 makes the first loop iteration always write the text.
        var shownSeconds = -1;

        // The loop ends once the GameObject is deactivated. UpdatePopup stops any earlier timer
        // before starting a new one.
        while (gameObject.activeSelf)
        {
            //다음날 00시 갱신이라 남은 시간 보여줌
            var remainSeconds = Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextDayUtc();
            // The text is rewritten only when the whole-second count changes, not on every frame.
            if (remainSeconds != shownSeconds)
            {
                shownSeconds = remainSeconds;
                remainTimeText.text = Util.GetTimeHourString(remainSeconds);
            }

            yield return Yielders.EndOfFrame;
        }
    }
}
