/*
 * Shows one costume's level, next level, stats and EquipMTL level-up cost, and raises the level by
 * one step per click. SetData fills the views from a CostumeList.Data and picks the level-up
 * button state or the limit-up prompt. UpdatePopup reads the same id again from DataManager and
 * passes it back through SetData, which is how the screen refreshes after a level-up. At max level
 * with limit-ups left, ClickLevelup hands the costume to PopupCostumeLimitup. The left and right
 * buttons step through same-part costumes that are unlocked and below max level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 유물 레벨업 팝업
/// </summary>
public class PopupCostumeLevelup : Popup
{
    [SerializeField]
    Text nameText;      // 이름
    [SerializeField]
    CostumeListItem costumeItem;
    [SerializeField]
    Text currentLevelText;
    [SerializeField]
    Text nextLevelText;
    [SerializeField]
    Text maxLevelText;
    [SerializeField]
    StatAbilityList statList;
    [SerializeField]
    CostItem currentCostItem;
    [SerializeField]
    ButtonUtil levelupButton;
    [SerializeField]
    GameObject needLimitObj;    // 리밋업 필요 오브젝트
    [SerializeField]
    GameObject levelupObj;      // 레벨업 오브젝트

    /// <summary>
    /// Costume on screen; null until SetData runs. GetAvatarId and UpdatePopup check for null, but
    /// the click and navigation handlers read it directly, so SetData has to be called before they
    /// can fire.
    /// </summary>
    CostumeList.Data data;

    /// <summary>
    /// Running total of EquipMTL spent by ClickLevelup on this popup instance; while it is still
    /// zero, the next click records the held amount in beforeOwnCost.
    /// </summary>
    double usedCost;
    /// <summary>
    /// Held EquipMTL amount captured before the first successful spend, reported as former_quan in
    /// every later level-up log from this instance.
    /// </summary>
    double beforeOwnCost;

    /// <summary>
    /// Returns the shown costume's id, or 0 when no costume has been set.
    /// </summary>
    public int GetAvatarId()
    {
        if (data != null)
        {
            return data.id;
        }

        return 0;
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        if (data != null)
        {
            // Looks the costume up again by id instead of reusing data, so SetData shows whatever
            // DataManager now holds; ClickLevelup relies on this to refresh after LevelupCostume.
            SetData(Singleton<DataManager>.Instance.GetCostumeData(data.id));
        }
    }

    /// <summary>
    /// 유물 정보 세팅
    /// </summary>
    /// <param name="data"></param>
    public void SetData(CostumeList.Data data)
    {
        UnityEngine.Debug.Log("PopupCostumeLevelup.SetData   " + data.id + " | " + data.level);

        // Puts the back animation on its init clip and hides the particle on every call, so a
        // level-up effect must be started after this runs.
        InitEffect();

        this.data = data;

        currentCostItem.Set(Chart.CostType.EquipMTL);

        costumeItem.SetData(data);

        nameText.text = TextManager.Get(data.info.Costume_Name);

        currentLevelText.text = data.level.ToString();

        // At the cap the next level shows the cap itself: level 9 of Max_Level 10 shows 10, and
        // level 10 also shows 10.
        nextLevelText.text = (data.info.Max_Level > data.level) ? (data.level + 1).ToString() : data.info.Max_Level.ToString();

        maxLevelText.text = "Max Lv." + data.info.Max_Level.ToString();

        statList.UpdateList(data.stat);

        // 리밋업 필요함
        if (data.level >= data.info.Max_Level)
        {
            // At max level, info.Limit at or above maxLimit means no limit-up is left, so the
            // level-up panel stays visible with its button disabled; otherwise the limit-up prompt
            // replaces it.
            if (data.info.Limit >= data.maxLimit)
            {
                needLimitObj.SetActive(false);
                levelupObj.SetActive(true);
                levelupButton.Disable();
            }
            else
            {
                needLimitObj.SetActive(true);
                levelupObj.SetActive(false);
            }
        }
        else
        {
            needLimitObj.SetActive(false);
            levelupObj.SetActive(true);

            // Below max level the button carries the EquipMTL price from GetLevelupPrice and is
            // enabled only when HasCost reports that much is held.
            CostItem.Data costData = new CostItem.Data();
            costData.type = CostItem.Type.COST;
            costData.costType = Chart.CostType.EquipMTL;
            costData.amount = data.GetLevelupPrice();
            levelupButton.SetCost(costData);

            if (Singleton<DataManager>.Instance.HasCost(costData.costType, costData.amount))
            {
                levelupButton.Enable();
            }
            else
            {
                levelupButton.Disable();
            }
        }
        // Runs last because it reads data.parts and data.id from the costume just assigned.
        UpdateNaviButton();
    }

    /// <summary>
    /// 레벨업 클릭
    /// </summary>
    public void ClickLevelup()
    {
        // Below max level a click spends and levels; at max level it reroutes to the limit-up
        // popup only when limit-ups remain, and otherwise does nothing.
        if (data.info.Max_Level > data.level)
        {
            // Captured before UseCost so the log can report the amount held before this run of
            // clicks.
            if (usedCost == 0) beforeOwnCost = Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.EquipMTL);

            double cost = data.GetLevelupPrice();

            // When UseCost returns false nothing below runs: no level change, log or mission
            // update.
            if (Singleton<DataManager>.Instance.UseCost(Chart.CostType.EquipMTL, cost))
            {
                usedCost += data.GetLevelupPrice();

                Singleton<DataManager>.Instance.LevelupCostume(data.id);

                // Logs type "5", the table id, data.level as after_lv, the cost index, the amount
                // held before the run, this click's price and the amount left.
                Singleton<FirebaseManager>.Instance.Log("log_equip_lvup", new FirebaseManager.LogParam("type", "5"), new FirebaseManager.LogParam("idx", data.info.CostumeTable_Id.ToString()), new FirebaseManager.LogParam("after_lv", data.level.ToString()), new FirebaseManager.LogParam("used_type", Singleton<DataManager>.Instance.GetCostIdx(Chart.CostType.EquipMTL).ToString()), new FirebaseManager.LogParam("former_quan", beforeOwnCost.ToString()), new FirebaseManager.LogParam("used_quan", cost.ToString()), new FirebaseManager.LogParam("keep_quan", Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.EquipMTL).ToString()));

                // UpdatePopup reassigns data to the fresh copy and calls SetData, whose InitEffect
                // resets the effect; PlayEffect therefore has to come after it, and the mission
                // updates below read the refreshed data.
                UpdatePopup();

                PlayEffect();

                // 장비 메인 갱신
                Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();
                
                // Recomputes the equipment alert now that currency and level have changed.
                Singleton<UIManager>.Instance.UpdateAlertEquip();

                // Costume_Level receives the new level and Costume_Level_Count adds 1, both keyed
                // by the parts value cast to int.
                Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Level, (double)data.level, (int)data.parts);
                Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Level_Count, (double)1, (int)data.parts, true);

                // Weapon, Head and Body each also update their own level and count missions keyed
                // by CostumeTable_Id; any other parts value skips this step.
                switch (data.parts)
                {
                    case Chart.CostumeParts.Weapon:
                        Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Weapon_Level, (double)data.level, data.info.CostumeTable_Id);
                        Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Weapon_Level_Count, (double)1, data.info.CostumeTable_Id, true);
                        break;
                    case Chart.CostumeParts.Head:
                        Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Head_Level, (double)data.level, data.info.CostumeTable_Id);
                        Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Head_Level_Count, (double)1, data.info.CostumeTable_Id, true);
                        break;
                    case Chart.CostumeParts.Body:
                        Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Body_Level, (double)data.level, data.info.CostumeTable_Id);
                        Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Body_Level_Count, (double)1, data.info.CostumeTable_Id, true);
                        break;
                }
            }
        }
        else
        {
            if (data.info.Limit < data.maxLimit)
            {
                // Closes this popup first so the limit-up popup, given the same data, replaces it.
                Close();

                Singleton<PopupManager>.Instance.Open<PopupCostumeLimitup>(x =>
                {
                    x.SetData(data);
                });
            }
        }
    }

    /// <summary>
    /// 일괄레벨업 결과 적용전 일괄 클리어
    /// </summary>
    public void ClickLevelupComplete()
    {
        // Calls CompleteLevelup on DataManager before refreshing the equipment alert, so the alert
        // reflects its outcome.
        Singleton<DataManager>.Instance.CompleteLevelup();

        Singleton<UIManager>.Instance.UpdateAlertEquip();
    }

    [SerializeField]
    Animation itemBackAni;
    [SerializeField]
    string itemBackKeyInit;
    [SerializeField]
    string itemBackKey;
    [SerializeField]
    ParticleSystem itemBackParticle;
    /// <summary>
    /// Seconds the level-up effect stays before EffectComplete hides the particle and resets the
    /// transform.
    /// </summary>
    [SerializeField]
    float effectDuration;
    /// <summary>
    /// Handle of the running EffectComplete countdown; null when none is running.
    /// </summary>
    Coroutine effectCoroutine;

    /// <summary>
    /// 연출 초기화
    /// </summary>
    void InitEffect()
    {
        itemBackAni.Play(itemBackKeyInit);

        itemBackParticle.gameObject.SetActive(false);
    }

    /// <summary>
    /// 연출
    /// </summary>
    void PlayEffect()
    {
        itemBackAni.Play(itemBackKey);

        itemBackParticle.gameObject.SetActive(true);

        // Stopping the previous countdown lets rapid clicks restart the full duration instead of
        // an older countdown hiding the particle early.
        if (effectCoroutine != null) 
        {
            StopCoroutine(effectCoroutine);
        }

        effectCoroutine = StartCoroutine(EffectComplete());
    }

    IEnumerator EffectComplete()
    {
        // Counts effectDuration down by each frame's deltaTime; with a duration of zero or less
        // the loop never yields and the reset happens at once.
        for (float time = effectDuration; time > 0; time -= Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }

        // Returns the animated transform to unit scale and zero rotation once the time is up.
        itemBackAni.transform.localScale = Vector3.one;
        itemBackAni.transform.localEulerAngles = Vector3.zero;

        itemBackParticle.gameObject.SetActive(false);

        effectCoroutine = null;
    }

    [SerializeField]
    GameObject leftObj;
    [SerializeField]
    GameObject rightObj;
    /// <summary>
    /// 좌측버튼
    /// </summary>
    public void ClickLeft()
    {
        Navigate(-1);
    }

    /// <summary>
    /// 우측버튼
    /// </summary>
    public void ClickRight()
    {
        Navigate(1);
    }

    /// <summary>
    /// 이전/다음 유물로 이동
    /// </summary>
    private void Navigate(int step)
    {
        // The list is rebuilt on each click, so it follows the current levels in DataManager.
        var list = GetNavigableCostumes();
        var idx = IndexOfCurrent(list);
        var next = idx + step;

        // Stops when the current costume is not in the list, for example once it reaches max
        // level, or when the step leaves the list: with three entries, index 2 and step +1 gives 3
        // and nothing happens.
        if (idx < 0 || next < 0 || next >= list.Length) return;

        SetData(list[next]);
    }

    /// <summary>
    /// 좌우 버튼 활성화
    /// </summary>
    private void UpdateNaviButton()
    {
        var list = GetNavigableCostumes();
        var idx = IndexOfCurrent(list);
        // Both arrows hide when the current costume is not in the list, because idx is then -1.
        leftObj.SetActive(idx > 0);
        rightObj.SetActive(idx >= 0 && idx < list.Length - 1);
    }

    /// <summary>
    /// 같은 파츠 유물 중 언락 + 만렙 미달 유물만
    /// </summary>
    private CostumeList.Data[] GetNavigableCostumes()
    {
        // Keeps unlocked costumes of the same parts (level above 0) that are below Max_Level, in
        // the order DataManager returns them.
        return Singleton<DataManager>.Instance.GetCostumeListDatas(data.parts)
            .Where(x => x.level > 0 && x.level < x.info.Max_Level)
            .ToArray();
    }

    private int IndexOfCurrent(CostumeList.Data[] costumes)
    {
        // Matches by id rather than by object, so the fresh copy from UpdatePopup is still found;
        // the result is -1 when the costume is absent.
        return Array.FindIndex(costumes, x => x.id == data.id);
    }
}
