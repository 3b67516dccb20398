/*
 * Shows the rewards gathered by automatic stage clearing, with the first and last stage and the
 * clear count, and chooses which single action the player gets: collect, watch an ad, wait out a
 * countdown or buy. UpdatePopup does all the rendering and is called again from Open, each click
 * handler and the ad callback, so the button state always follows the latest data from
 * BattleManager and DataManager. Its order of checks sets the priority: remaining time first, then
 * pending rewards, then remaining ad count, and purchase last. A coroutine counts the visible
 * remaining time down once per second.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Linq.Expressions;
using static Chart;
using System.Linq;
using System;
using System.Text;

/// <summary>
/// 일괄 소탕 보상 획득 팝업
/// </summary>
public class PopupAutoStageMove : Popup
{
    // 보상 리스트
    [SerializeField] private CostList rewardList;
    // 보상 없을때
    [SerializeField] private GameObject noRewards;
    // 일괄 소탕 광고 보상 버튼
    [SerializeField] private GameObject adsButtonObj;
    // 일괄 소탕 광고 보상 시간 텍스트
    [SerializeField] private Text adsTimeText;
    // 일괄 소탕 광고 개수 텍스트
    [SerializeField] private Text adsCountText;
    // 일괄 소탕 광고 기간 텍스트 오브젝트
    [SerializeField] private GameObject adsActivateObj;
    [SerializeField] private Text adsRemainTimeText;
    // 일괄 소탕 광고 아이콘 오브젝트
    [SerializeField] private GameObject adsIconObj;
    // 일괄 소탕 구매 버튼
    [SerializeField] private GameObject purchaseButtonObj;
    // 보상 수령 버튼
    [SerializeField] private ButtonUtil okButtonObj;
    // 시작 스테이지
    [SerializeField] private Text autoStageMinText;
    // 최종 스테이지
    [SerializeField] private Text autoStageMaxText;
    // 일괄 소탕 횟수
    [SerializeField] private Text autoStageCountText;

    /// <summary>
    /// Produces "chapter-index" text; for example Chapter_Info 3 and Idx 5 give "3-5".
    /// </summary>
    private const string stageFormat = "{0}-{1}";

    // 남은 시간 계산 코루틴
    Coroutine remainCoroutine = null;

    /// <summary>
    /// 팝업 열기
    /// </summary>
    public override void Open()
    {
        base.Open();

        UpdatePopup();
    }

    /// <summary>
    /// Looks the stage up in the normal battle data and writes "-" when no row is found, so an
    /// unset stage number still gives readable text.
    /// </summary>
    private void SetStageProgressText(Text text, int stage)
    {
        Chart.StageInfo stageInfo = DataManager.Instance.GetStageData(BattleManager.Type.Normal, stage);

        if (stageInfo != null)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(stageFormat, stageInfo.Chapter_Info, stageInfo.Idx);
            text.text = sb.ToString();
        }
        else
        {
            text.text = "-";
        }
    }

    /// <summary>
    /// 팝업 갱신
    /// </summary>
    public override void UpdatePopup()
    {
        base.UpdatePopup();

        // The reward count decides both whether the list or the empty marker is shown and which
        // button branch below applies.
        var rewardData = BattleManager.Instance.GetAutoRewards();

        if (rewardData.Count > 0)
        {
            rewardList.gameObject.SetActive(true);
            noRewards.SetActive(false);
            rewardList.UpdateList(rewardData);
        }
        else
        {
            rewardList.gameObject.SetActive(false);
            noRewards.SetActive(true);
        }

        // This value splits the layout three ways: below zero, above zero, and exactly zero, which
        // falls through to the reward, ad and purchase checks.
        var remainTime = DataManager.Instance.RemainAutoStageMoveTime();

        SetStageProgressText(autoStageMinText, BattleManager.Instance.autoStageMin);
        SetStageProgressText(autoStageMaxText, BattleManager.Instance.autoStageMax);
        autoStageCountText.text = BattleManager.Instance.autoStageCount.ToString();


        // With a negative time only the OK button is shown, and it is enabled only when there are
        // rewards to collect.
        if (remainTime < 0)
        {
            adsButtonObj.SetActive(false);
            adsActivateObj.SetActive(false);
            purchaseButtonObj.SetActive(false);
            okButtonObj.gameObject.SetActive(true);
            if (rewardData.Count > 0)
                okButtonObj.Enable();
            else
                okButtonObj.Disable();
            return;
        }

        // With time left, pending rewards take priority: only the OK button is shown, and its
        // enabled state is left as it was.
        if (remainTime > 0)
        {
            if (rewardData.Count > 0)
            {
                adsButtonObj.SetActive(false);
                adsActivateObj.SetActive(false);
                purchaseButtonObj.SetActive(false);
                okButtonObj.gameObject.SetActive(true);
                return;
            }
            // 기간이 있는 광고 보상 활성화중
            adsButtonObj.SetActive(false);
            adsActivateObj.SetActive(true);
            purchaseButtonObj.SetActive(false);

            okButtonObj.gameObject.SetActive(false);

            adsRemainTimeText.text = Util.GetTimeString(remainTime);

            // The previous countdown is stopped first so repeated refreshes never leave two
            // coroutines writing the same text.
            if (remainCoroutine != null)
            {
                StopCoroutine(remainCoroutine);
            }
            remainCoroutine = StartCoroutine(CheckRemainTime(remainTime));
            return;
        }

        // Reached only when the time is exactly zero; pending rewards come before any ad or
        // purchase offer.
        if (rewardData.Count > 0)
        {
            // 보상 수령 가능한 상태
            adsButtonObj.SetActive(false);
            adsActivateObj.SetActive(false);
            purchaseButtonObj.SetActive(false);

            okButtonObj.gameObject.SetActive(true);
            okButtonObj.Enable();

            return;
        }

        var remainAdsCount = DataManager.Instance.RemainAutoStageMoveCount();
        if (remainAdsCount > 0)
        {
            // 광고 시청 가능한 상태
            adsButtonObj.SetActive(true);
            adsActivateObj.SetActive(false);
            purchaseButtonObj.SetActive(false);

            okButtonObj.gameObject.SetActive(false);

            // The constant is divided by 60.0 before formatting; for example 1800 is shown as 30.
            adsTimeText.text = string.Format(TextManager.Get("Popup/StageMoveAuto/Btn/Ad"), DataManager.Instance.GetConstValue("StageMoveAutoAds_Reward_Time") / 60.0d);

            // The first reward is free, so the count is replaced by the free label and the ad icon
            // is hidden.
            if (DataManager.Instance.IsFirstAutoStageMoveReward())
            {
                adsCountText.text = TextManager.Get("Popup/StageMoveAuto/Btn/Free");
                adsIconObj.SetActive(false);
            }
            else
            {
                // Shows remaining over daily allowance, for example "2 / 5".
                adsCountText.text = $"{remainAdsCount} / {DataManager.Instance.GetConstValue("StageMoveAutoAds_Daily_Count")}";
                adsIconObj.SetActive(true);
            }

            return;
        }

        // 모든 광고 시청 완료, 구매 필요
        adsButtonObj.SetActive(false);
        adsActivateObj.SetActive(false);
        purchaseButtonObj.SetActive(true);

        okButtonObj.gameObject.SetActive(false);
    }


    /// <summary>
    /// 구매시 만료 시간까지 남은 시간 체크 코루틴
    /// </summary>
    /// <param name="remainTime">남은 시간</param>
    /// <returns></returns>
    IEnumerator CheckRemainTime(int remainTime)
    {
        // Counts down a local copy of the start value; for example 3 shows 2, 1, 0 at one-second
        // steps and then stops without refreshing the popup.
        while (remainTime > 0)
        {
            yield return Yielders.Get(1.0f);
            remainTime--;
            adsRemainTimeText.text = Util.GetTimeString(remainTime);
        }
    }


    /// <summary>
    /// 광고 보상 버튼 클릭
    /// </summary>
    public void ClickAdsButton()
    {
        // The free path refreshes at once, while the ad path refreshes only inside the callback
        // and only when it reports success.
        if (DataManager.Instance.IsFirstAutoStageMoveReward())
        {
            DataManager.Instance.AddAutoStageMoveFree();
            UpdatePopup();

            FirebaseManager.Instance.Log("log_map_master_auto", new FirebaseManager.LogParam("skip_flag", "0"));
        }
        else
        {
            ADManager.Instance.ShowReward(x =>
            {
                if (x)
                {
                    DataManager.Instance.AddAutoStageMoveAds();
                    UpdatePopup();

                    // 광고 제거 검수
                    var type = DataManager.Instance.IsRemoveAdvertise() ? "1" : "2";
                    FirebaseManager.Instance.Log("log_map_master_auto", new FirebaseManager.LogParam("skip_flag", type));
                }
            });
        }

        // Called after either branch, so it runs whether or not the ad callback has fired yet.
        UIManager.Instance.UpdateAlertAutoStageMoveReward();
    }


    /// <summary>
    /// 구매 버튼 클릭
    /// </summary>
    public void ClickPurchaseButton()
    {
        // 착오 방지
        if (DataManager.Instance.RemainAutoStageMoveTime() == -1)
            return;

        // The shop rows are picked by fixed IDs; a positive event time on the first row opens the
        // sale popup with it, otherwise the second row opens the normal check popup.
        var shopTable = DataManager.Instance.GetChart<ShopTable>("Shop");

        var removeInfo = shopTable.rows.SingleOrDefault(x => x.ShopTable_ID == 1111);

        // 할인중?
        if (DataManager.Instance.GetTable<User.ShopData>("ShopData").GetEventRemainTime(removeInfo) > 0)
        {
            // 할인 구매 팝업 오픈
            PopupManager.Instance.Open<PopupShopSale>(x =>
            {
                x.SetData(removeInfo);
            });
        }
        else
        {
            var originInfo = shopTable.rows.SingleOrDefault(x => x.ShopTable_ID == 1110);

            // 팝업 오픈
            PopupManager.Instance.Open<PopupShopCheck>(x =>
            {
                x.SetData(originInfo);
            });
        }
    }


    /// <summary>
    /// 보상 수령 버튼 클릭
    /// </summary>
    public void ClickRewardButton()
    {
        // Clearing first means the refresh sees an empty reward list and moves to the next state.
        BattleManager.Instance.ClearAutoRewards();
        UpdatePopup();
    }

    /// <summary>
    /// 새로고침 클릭
    /// </summary>
    public void ClickRefresh()
    {
        UpdatePopup();
    }
}
