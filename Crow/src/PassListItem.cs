/*
 * Draws one pass step and claims its rewards. SetData fills up to four reward CostItems and writes
 * the step target as text in a form chosen by pass type. It also toggles the complete markers,
 * claimed marks and locks, and on layouts without an ad reward item fills two gauges. Each click
 * method checks that the step is complete and its track unclaimed, and purchase tracks also that
 * the pass was bought. It then grants through DataManager, opens PopupReward and refreshes
 * PopupPass so rows rebind. Finally it logs a "log_pass" event whose type is "1" free, "2" ad, "3"
 * purchase or "4" second purchase.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class PassListItem : ListItem<PassList.Data>
{
    [SerializeField]
    private CostItem rewardItemFree;
    [SerializeField]
    private GameObject rewardedFree;
    [SerializeField]
    private GameObject rewardFreeLock;
    [SerializeField]
    private CostItem rewardItemAdvertise;
    [SerializeField]
    private GameObject rewardedAdvertise;
    [SerializeField]
    private CostItem rewardItemPurchase;
    [SerializeField]
    private GameObject rewardedPurchase;
    [SerializeField]
    private GameObject rewardPurchaseLock;
    [SerializeField]
    private CostItem rewardItemPurchase2;
    [SerializeField]
    private GameObject rewardedPurchase2;
    [SerializeField]
    private GameObject rewardPurchaseLock2;
    [SerializeField]
    private Text[] progressText;
    [SerializeField]
    private GameObject progressGaugeObj1;
    [SerializeField]
    private Image progressGauge1;
    [SerializeField]
    private GameObject progressGaugeObj2;
    [SerializeField]
    private Image progressGauge2;
    [SerializeField]
    private GameObject[] progressCompleteObjs;
    [SerializeField]
    private GameObject[] progressUnCompleteObjs;
    [SerializeField] private GameObject advertiseAlert;

    public override void SetData(PassList.Data data)
    {
        base.SetData(data);
        
        // Each reward view is optional so one item class fits prefabs that lack some tracks; the
        // ad view is also skipped when the row has no ad reward.
        if(rewardItemFree != null)
            rewardItemFree.SetData(data.rewardFree);

        if (rewardItemAdvertise != null && data.rewardAds != null)
            rewardItemAdvertise.SetData(data.rewardAds);

        if (rewardItemPurchase != null)
            rewardItemPurchase.SetData(data.rewardPurchase);

        if (rewardItemPurchase2 != null)
            rewardItemPurchase2.SetData(data.rewardPurchase2);

        // Every progress text receives the same string.
        for (int i = 0; i < progressText.Length; ++i)
        {
            switch (data.type)
            {
                case Chart.PassType.Access:
                    // Access targets are divided by 60 as integers: a stepValue of 150 shows 2.
                    progressText[i].text = string.Format(TextManager.Get("Pass/Target/Access/Time_Count"), data.stepValue/60);
                    break;
                case Chart.PassType.Monster:
                    progressText[i].text = string.Format(TextManager.Get("Pass/Target/Monster/Kill_Count"), data.stepValue);
                    break;
                case Chart.PassType.Level:
                    progressText[i].text = string.Format(TextManager.Get("Pass/Target/Level/Count"), data.stepValue);
                    break;
                case Chart.PassType.Stage:
                    {                        
                        // Stage targets look up the normal-battle stage numbered stepValue and
                        // show it as "chapter-index".
                        Chart.StageInfo info = Singleton<DataManager>.Instance.GetStageData(BattleManager.Type.Normal, data.stepValue);
                        progressText[i].text = info.Chapter_Info.ToString() + "-" + info.Idx.ToString();
                    }
                    break;
                case Chart.PassType.StageMission:
                    progressText[i].text = string.Format(TextManager.Get("Pass/Target/StageMission/Count"), data.stepValue);
                    break;
            }
        }
        // The complete and uncomplete markers are always in opposite states.
        for (int i = 0; i < progressCompleteObjs.Length; ++i)
        {
            progressCompleteObjs[i].SetActive(data.complete);
        }
        for (int i = 0; i < progressUnCompleteObjs.Length; ++i)
        {
            progressUnCompleteObjs[i].SetActive(!data.complete);
        }

        if (rewardedFree != null)
            rewardedFree.SetActive(data.isRewardFree);

        if(rewardedAdvertise != null)
            rewardedAdvertise.SetActive(data.isRewardAds);

        if (rewardedPurchase != null)
            rewardedPurchase.SetActive(data.isRewardPurchase);

        if (rewardedPurchase2 != null)
            rewardedPurchase2.SetActive(data.isRewardPurchase2);

        // The ad alert shows while the step is complete and its ad reward is unclaimed.
        if (advertiseAlert != null)
            advertiseAlert.SetActive(data.complete && data.isRewardAds == false);

        // Gauges are driven only on layouts with no ad reward item, and those layouts need both
        // gauge fields assigned.
        if (rewardItemAdvertise == null)
        {
            // The first step hides the leading gauge segment.
            if (data.idx == 0)
                progressGaugeObj1.SetActive(false);

            // With progress 0.4, a complete step shows gauges of 1 and 0.4 (full up to this step,
            // partial toward the next), while an incomplete step shows 0.4 and 0.
            if (data.complete)
            {
                progressGauge1.fillAmount = 1;
                progressGauge2.fillAmount = data.progress;
            }
            else
            {
                progressGauge1.fillAmount = data.progress;
                progressGauge2.fillAmount = 0;
            }
        }

        if (rewardFreeLock != null)
            rewardFreeLock.SetActive(!data.complete);

        // Purchase tracks unlock only when the step is complete and the matching pass was bought;
        // the free track needs only completion.
        if (rewardPurchaseLock != null)
            rewardPurchaseLock.SetActive(!(data.complete && data.isPurchase));

        if (rewardPurchaseLock2 != null)
            rewardPurchaseLock2.SetActive(!(data.complete && data.isPurchase2));
    }
    /// <summary>
    /// Claims the free reward once per complete step.
    /// </summary>
    public void ClickFree()
    {
        if (data.complete && data.isRewardFree == false)
        {
            Singleton<DataManager>.Instance.RewardPassFree(data.type, data.idx);

            // The reward log is read after the grant has been made.
            FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(new List<CostItem.Data>() { data.rewardFree });
            Singleton<PopupManager>.Instance.Open<PopupReward>((x) => {
                x.SetData(data.rewardFree);
            });
            // The popup refresh rebinds the list so this row shows the new flags.
            Singleton<PopupManager>.Instance.UpdatePopup<PopupPass>();

            // idx joins pass type and category, such as "Monster_2"; stage carries the step index.
            Singleton<FirebaseManager>.Instance.Log("log_pass", 
                new FirebaseManager.LogParam("idx", data.type.ToString() + "_" +data.category.ToString()),
                new FirebaseManager.LogParam("type", "1"),
                new FirebaseManager.LogParam("stage", data.idx.ToString()),
                new FirebaseManager.LogParam("reward_type", rewardLog.types),
                new FirebaseManager.LogParam("before_quan", rewardLog.before),
                new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                new FirebaseManager.LogParam("after_quan", rewardLog.after));
        }
    }
    public void ClickAds()
    {
        // Nothing happens without an ad reward; the ad starts only for a complete step whose ad
        // reward is unclaimed.
        if (data.complete && data.isRewardAds == false && data.rewardAds != null)
        {
            Singleton<ADManager>.Instance.ShowReward((adResult) =>
            {
                if(adResult)
                {
                    // The flag is read again when the ad ends, since the bound row may have been
                    // claimed while the ad played.
                    if (data.isRewardAds)
                        return;

                    Singleton<DataManager>.Instance.RewardPassAds(data.type, data.idx);
                    // A successful ad also advances the ad-watch mission count by 1.
                    Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Ads_Watch_Count, 1, 4);
                    
                    FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(new List<CostItem.Data>() { data.rewardAds });
                    // Pass alert badges are refreshed after the grant.
                    Singleton<UIManager>.Instance.UpdateAlertPass();
                    Singleton<PopupManager>.Instance.Open<PopupReward>((x) => {
                        x.SetData(data.rewardAds);
                    });
                    Singleton<PopupManager>.Instance.UpdatePopup<PopupPass>();

                    // The ad event adds skip_flag: "1" when IsRemoveAdvertise is true, else "2".
                    Singleton<FirebaseManager>.Instance.Log("log_pass", 
                        new FirebaseManager.LogParam("idx", data.type.ToString() + "_" + data.category.ToString()),
                        new FirebaseManager.LogParam("type", "2"),
                        new FirebaseManager.LogParam("skip_flag", Singleton<DataManager>.Instance.IsRemoveAdvertise() ? "1" : "2"),
                        new FirebaseManager.LogParam("stage", data.idx.ToString()),
                        new FirebaseManager.LogParam("reward_type", rewardLog.types),
                        new FirebaseManager.LogParam("before_quan", rewardLog.before),
                        new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                        new FirebaseManager.LogParam("after_quan", rewardLog.after));
                }
            });
        }
    }
    public void ClickPurchase()
    {
        // Purchase status comes from DataManager for this pass type and category, not from the
        // row's isPurchase copy.
        if (Singleton<DataManager>.Instance.IsPurchasedPass(data.type, data.category) && data.complete && data.isRewardPurchase == false)
        {
            Singleton<DataManager>.Instance.RewardPassPurchase(data.type, data.idx);
            
            FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(new List<CostItem.Data>() { data.rewardPurchase });
            Singleton<UIManager>.Instance.UpdateAlertPass();
            Singleton<PopupManager>.Instance.Open<PopupReward>((x) => {
                x.SetData(data.rewardPurchase);
            });
            Singleton<PopupManager>.Instance.UpdatePopup<PopupPass>();

            Singleton<FirebaseManager>.Instance.Log("log_pass", 
                new FirebaseManager.LogParam("idx", data.type.ToString() + "_" + data.category.ToString()),
                new FirebaseManager.LogParam("type", "3"),
                new FirebaseManager.LogParam("stage", data.idx.ToString()),
                new FirebaseManager.LogParam("reward_type", rewardLog.types),
                new FirebaseManager.LogParam("before_quan", rewardLog.before),
                new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                new FirebaseManager.LogParam("after_quan", rewardLog.after));
        }
    }
    public void ClickPurchase2()
    {
        // Same flow as ClickPurchase for the second purchase track, checked with IsPurchasedPass2
        // and logged as type "4".
        if (Singleton<DataManager>.Instance.IsPurchasedPass2(data.type, data.category) && data.complete && data.isRewardPurchase2 == false)
        {
            Singleton<DataManager>.Instance.RewardPassPurchase2(data.type, data.idx);
            
            FirebaseManager.RewardLog rewardLog = Util.GetFBRewardLog(new List<CostItem.Data>() { data.rewardPurchase2 });
            Singleton<UIManager>.Instance.UpdateAlertPass();
            Singleton<PopupManager>.Instance.Open<PopupReward>((x) => {
                x.SetData(data.rewardPurchase2);
            });
            Singleton<PopupManager>.Instance.UpdatePopup<PopupPass>();

            Singleton<FirebaseManager>.Instance.Log("log_pass", 
                new FirebaseManager.LogParam("idx", data.type.ToString() + "_" + data.category.ToString()),
                new FirebaseManager.LogParam("type", "4"),
                new FirebaseManager.LogParam("stage", data.idx.ToString()),
                new FirebaseManager.LogParam("reward_type", rewardLog.types),
                new FirebaseManager.LogParam("before_quan", rewardLog.before),
                new FirebaseManager.LogParam("reward_quan", rewardLog.amount),
                new FirebaseManager.LogParam("after_quan", rewardLog.after));
        }
    }
}
