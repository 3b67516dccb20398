/*
 * Shows the idle-rank dungeon details: time left before the ranking resets, the player's rank and
 * score, and whether a ranking reward mail can be claimed. Open calls UpdatePopup, which fills
 * rank and score from local rank data and starts a once-per-second countdown. It then requests the
 * player's rank and the rank mail list from BackendManager. The public SetMyRank and SetRewardMail
 * methods overwrite those values later. The filtered claimable mails are kept in mailDatas and
 * handed to PopupDungeonMailReward when the reward box is clicked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using UnityEngine.UI;
using Crow.Guild;

public class PopupDungeonDetailIdleRank : Popup
{
    [SerializeField]
    private Text remainText;
    [SerializeField]
    private Text rankText;
    [SerializeField]
    private Text damageText;
    /// <summary>
    /// Handle to the running countdown, kept so UpdatePopup can stop it before starting another and
    /// repeated refreshes never leave two loops ticking.
    /// </summary>
    private Coroutine remainCoroutine;
    [SerializeField]
    private GameObject boxDisable;
    /// <summary>
    /// False from each UpdatePopup until SetRewardMail runs; ClickDisableBox uses it to choose
    /// between the "loading" and the "no reward" message.
    /// </summary>
    private bool isLoadedReward = false;
    [SerializeField]
    private GameObject rankingRewardAlert;
    public override void Open()
    {
        base.Open();
        UpdatePopup();
    }
    IEnumerator CheckRemain()
    {
        // Ticks once per second on the shared wait object and checks activeInHierarchy before each
        // wait.
        while (gameObject.activeInHierarchy)
        {
            yield return Singleton<ACManager>.Instance.wait1Sec;
            UpdateRemainTime();
        }
        remainCoroutine = null;
    }
    private void UpdateRemainTime()
    {
        //남은시간
        int remainTime = ExtensionMethods.GetRemainTimeNextWeekUtc(Singleton<ACManager>.Instance.dateTimeUtc) - ExtensionMethods.rankingResetPrepareDuration;
        // Servers other than Live count down to the next daily reset instead of the weekly one.
        if (Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live)
        {
            remainTime = ExtensionMethods.GetRemainTimeNextDayUtc(Singleton<ACManager>.Instance.dateTimeUtc) - ExtensionMethods.rankingResetPrepareDuration;
        }

        remainText.text = Util.GetTimeDaySecString(remainTime);
        if (remainTime < 0)
        {
            Close();
        }
    }
    public override void UpdatePopup()
    {
        base.UpdatePopup();
        UpdateRemainTime();

        // Rank shows "no record" until SetMyRank supplies it; damage uses the locally stored score
        // and shows "no record" when that score is zero or less.
        rankText.text = TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/My_Rank/None_Record");
        double score = Singleton<DataManager>.Instance.GetTable<User.RankData>("RankData").GetCurrentIdleRankScore();
        damageText.text = score > 0 ? score.ToCurrencyString(0) : TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/My_Rank/None_Record");

        //Rank탭과 공유
        if (remainCoroutine != null)
            StopCoroutine(remainCoroutine);
        remainCoroutine = StartCoroutine(CheckRemain());
        // The rank request is sent after the countdown starts, so the remaining time is shown
        // while the rank is still pending.
        Singleton<BackendManager>.Instance.GetMyRank(BackendCustom.RankUUID.Type.IdleRank);

        // The reward box stays disabled and the load flag stays false until SetRewardMail delivers
        // the mail list.
        boxDisable.SetActive(true);
        isLoadedReward = false;
        Singleton<BackendManager>.Instance.GetRankMailList();
        // The alert starts from AlertManager's state; SetRewardMail later sets it from the count
        // of claimable mails.
        UpdateAlert();
    }
    public void SetMyRank(int rank, double score)
    {
        // Only a rank above zero is formatted into the rank text; zero or negative means no
        // record.
        rankText.text = rank > 0 ? string.Format(TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/User_Rank"), rank) : TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/My_Rank/None_Record");
        damageText.text = score > 0 ? score.ToCurrencyString(0) : TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/My_Rank/None_Record");
    }
    public void ClickPreset()
    {
        Singleton<PopupManager>.Instance.Open<PopupPreset>(x =>
        {
            x.SetType(BattleManager.Type.IdleRankStage);
        });
    }
    public void ClickEnter()
    {
        Singleton<BattleManager>.Instance.GoStage(BattleManager.Type.IdleRankStage);
        // After the stage starts, this popup closes and UIManager's back action also runs.
        Close();

        //Popup 뒤로 가기
        Singleton<UIManager>.Instance.ClickClosePopup();
    }
    public void ClickRewardList()
    {
        Singleton<PopupManager>.Instance.Open<PopupDungeonIdleRankReward>();
    }
    public void ClickRank()
    {
        Singleton<PopupManager>.Instance.Open<PopupRank>(x => x.ClickTab((int)BackendCustom.RankUUID.Type.IdleRank));
    }

    private List<MailList.Data> mailDatas = new List<MailList.Data>();
    public void SetRewardMail(List<MailList.Data> postData)
    {
        isLoadedReward = true;
        // Keeps only mails that RankRewardMailPresentation judges claimable at the current Unix
        // time in milliseconds.
        mailDatas = RankRewardMailPresentation.Claimable(postData, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The disabled overlay covers the box when nothing is claimable, and the alert lights when
        // at least one mail is.
        boxDisable.SetActive(mailDatas == null || !(mailDatas.Count > 0));
        rankingRewardAlert.SetActive(mailDatas.Count > 0);
    }

    public void SetRewardMail(List<FirebaseMailManager.MailItem> firebaseList)
    {
        // Firebase mail items are converted to MailList.Data and go through the same filtering
        // path.
        SetRewardMail(ConvertFirebaseMail(firebaseList));
    }

    List<MailList.Data> ConvertFirebaseMail(List<FirebaseMailManager.MailItem> list)
    {
        return RankRewardMailPresentation.Convert(list);
    }

    public void ClickDisableBox()
    {
        if (isLoadedReward)
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Dungeon/IdleRankStage/Ranking/Reward/None_Record"));
        }
        else
        {
            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Dungeon/IdleRankStage/Loading/Reward"));
        }
    }
    public void ClickBox()
    {
        // Passes the filtered list on; PopupDungeonMailReward filters it again with its own
        // current time.
        Singleton<PopupManager>.Instance.Open<PopupDungeonMailReward>(x => x.SetRewardMail(mailDatas));
    }
    public void UpdateAlert()
    {
        
        rankingRewardAlert.SetActive(Singleton<AlertManager>.Instance.IsRankingRewardAlert());
    }
}
