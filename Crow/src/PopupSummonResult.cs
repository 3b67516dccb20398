/*
 * Shows the rewards of one summon, then offers the three summon buttons again after the reveal and
 * can repeat the last summon automatically. SetData fills the reward list, hides the buttons
 * behind a touch layer and starts ButtonDelay. ButtonDelay waits for the last reward's delay, or a
 * skip, and then resultShowDelay more before showing the buttons. Each summon click calls
 * BackendManager.Summon and, on a non-empty result, opens a new PopupSummonResult with the same
 * gacha data and the button index. That index is what lets the next result repeat the same button
 * when the check is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

public class PopupSummonResult : Popup
{
    [SerializeField]
    GachaRewardList rewardList;
    SummonList.Data summonData;

    [SerializeField]
    SummonButton summonButton1;
    [SerializeField]
    SummonButton summonButton2;
    [SerializeField]
    SummonButton summonButton3;
    [SerializeField]
    ToggleButton check;
    [SerializeField]
    CostItem costItem;

    /// <summary>
    /// Index of the button that produced this result, 0 to 2, or -1 for the free summon; -1 never
    /// triggers a repeat.
    /// </summary>
    int currentIdx;
    /// <summary>
    /// Extra seconds ButtonDelay always waits after the reveal, even when it is skipped.
    /// </summary>
    float resultShowDelay = 1f;

    [SerializeField]
    GameObject touchObj;
    [SerializeField]
    GameObject buttonobj;

    /// <summary>
    /// Set by ClickSkip or Close to cut short the first wait in ButtonDelay.
    /// </summary>
    bool isSkip;


    // Start is called before the first frame update
    void Start()
    {
        check.SetOn(false);
    }

    public void SetData(SummonList.Data data, int idx, List<GachaRewardList.Data> rewardDatas, bool checkOn = false)
    {
        // Follow-up summons pass checkOn true so the check keeps its state from one result to the
        // next; other opens clear it.
        if (!checkOn)
        {
            check.SetOn(false);
        }

        summonData = data;
        summonData.UpdateLevel();
        currentIdx = idx;

        rewardList.UpdateList(rewardDatas);
        touchObj.SetActive(true);
        buttonobj.SetActive(false);

        isSkip = false;
        // Last() needs a non-empty list; the last row's delay is taken as the end of the whole
        // reveal.
        float delay = rewardDatas.Last().delay;
        StartCoroutine(ButtonDelay(delay));

        // All three buttons get the same gacha data, each with its own index.
        summonButton1.SetData(data, 0);
        summonButton2.SetData(data, 1);
        summonButton3.SetData(data, 2);


        // Costume summons show CostumeMTL as the cost currency, and every other type shows Gem.
        if (data.type == Chart.GachaType.Costume)
        {
            costItem.Set(Chart.CostType.CostumeMTL);
        }
        else
        {
            costItem.Set(Chart.CostType.Gem);
        }
        Singleton<SoundManager>.Instance.PlayEffect("SFX_Gacha_Rewards");
    
    }

    IEnumerator ButtonDelay(float delay)
    {       
        for (float time = delay; time > 0 && !isSkip; time -= Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }
        // This second wait always runs in full, so the buttons appear resultShowDelay seconds
        // after the reveal or the skip.
        for (float time = 0 ; time < resultShowDelay; time += Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }
        touchObj.SetActive(false);
        buttonobj.SetActive(true);
        // 체크가 true면 자동 소환 실행하기 (1회소환은 체크불가능)
        if (!Singleton<DataManager>.Instance.IsCompleteGuideMission())
        {
            Singleton<UIManager>.Instance.UpdateGuideMission();
        }
        // An index of -1 never repeats; otherwise the button matching currentIdx is clicked again.
        if (check.isOn && currentIdx >= 0)
        {
            if (currentIdx == 0)
            {
                ClickSummon1();
            }
            else if (currentIdx == 1)
            {
                ClickSummon2();
            }
            else if (currentIdx == 2)
            {
                ClickSummon3();
            }
        }
    }

    public void ClickSkip()
    {
        isSkip = true;
        rewardList.SkipDelay();
    }

    /// <summary>
    /// 1회 무료 소환
    /// </summary>
    public void ClickFree()
    {
        // The ad time and count are recorded before the request, so they change even when the
        // summon returns no rewards.
        summonData.userInfo.adsPlayTime = Singleton<ACManager>.Instance.dateTimeUtc.ToAll();
        summonData.userInfo.adsCount++;
        // The reward count comes from GetAdsRewardCount, and unlike the paid clicks this popup is
        // not closed before the new one opens.
        Singleton<BackendManager>.Instance.Summon(summonData, summonData.GetAdsRewardCount(), Singleton<GameManager>.Instance.GachaRewardDelay, true, (rewardDatas) =>
        {
            if (rewardDatas != null && rewardDatas.Count > 0)
            {
                Singleton<UIManager>.Instance.RefreshPopup<MainPopupSummon>();
                Singleton<PopupManager>.Instance.Open<PopupSummonResult>((popup) =>
                {
                    popup.SetData(summonData, -1, rewardDatas, true);
                });
                // 소환 연출
                Singleton<PopupManager>.Instance.ShowSummomnResult(summonData, rewardDatas.Count);
            }
        });
    }

    public void ClickSummon1()
    {
        // count[0] is the summon amount for button 0; on a null or empty result nothing changes
        // and this popup stays open.
        Singleton<BackendManager>.Instance.Summon(summonData, summonData.count[0], Singleton<GameManager>.Instance.GachaRewardDelay, false, (rewardDatas) =>
        {
            if (rewardDatas != null && rewardDatas.Count > 0)
            {
                Close();
                Singleton<UIManager>.Instance.RefreshPopup<MainPopupSummon>();
                Singleton<PopupManager>.Instance.Open<PopupSummonResult>((popup) =>
                {
                    popup.SetData(summonData, 0, rewardDatas, true);
                });
                // 소환 연출
                Singleton<PopupManager>.Instance.ShowSummomnResult(summonData, summonData.count[0]);
            }
        });
    }
    public void ClickSummon2()
    {
        Singleton<BackendManager>.Instance.Summon(summonData, summonData.count[1], Singleton<GameManager>.Instance.GachaRewardDelay, false, (rewardDatas) =>
        {
            if (rewardDatas != null && rewardDatas.Count > 0)
            {
                Close();
                Singleton<UIManager>.Instance.RefreshPopup<MainPopupSummon>();

                Singleton<PopupManager>.Instance.Open<PopupSummonResult>((popup) =>
                {
                    popup.SetData(summonData, 1, rewardDatas, true);
                });
                Singleton<PopupManager>.Instance.ShowSummomnResult(summonData, summonData.count[1]);
            }
        });
    }
    public void ClickSummon3()
    {
        Singleton<BackendManager>.Instance.Summon(summonData, summonData.count[2], Singleton<GameManager>.Instance.GachaRewardDelay, false, (rewardDatas) =>
        {
            if (rewardDatas != null && rewardDatas.Count > 0)
            {
                Close();
                Singleton<UIManager>.Instance.RefreshPopup<MainPopupSummon>();
                Singleton<PopupManager>.Instance.Open<PopupSummonResult>((popup) =>
                {
                    popup.SetData(summonData, 2, rewardDatas, true);
                });
                Singleton<PopupManager>.Instance.ShowSummomnResult(summonData, summonData.count[2]);
            }
        });
    }

    public override void Close()
    {
        // Ends ButtonDelay's first wait and every row's reveal wait before the popup closes.
        isSkip = true;
        rewardList.SkipDelay();
        base.Close();
    }
}
