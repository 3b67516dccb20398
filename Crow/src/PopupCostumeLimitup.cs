/*
 * Shows one costume's limit stage and stats and, at max level, raises the limit by spending
 * needLimitCount from the costume's count. SetData picks one of three button states. Below max
 * level the button becomes a Level Up shortcut. At max level with info.Limit at or above maxLimit
 * it reads MAX and is disabled. Otherwise it shows count against needLimitCount and is enabled
 * only when enough are held. ClickLimitUp follows the same cases and reopens PopupCostumeLevelup
 * in the first one. The left and right buttons step through same-part costumes at max level whose
 * limit is below maxLimit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 유물 리밋업 팝업
/// </summary>
public class PopupCostumeLimitup : Popup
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
    ButtonUtil limitButton;
    [SerializeField]
    GameObject needLimitObj;    // 리밋업 필요 오브젝트
    [SerializeField]
    Text costText;              // 현재 능력 개수 / 필요 능력 개수

    /// <summary>
    /// Costume on screen; set by SetData and replaced by the object LimitupCostume returns after a
    /// limit-up.
    /// </summary>
    CostumeList.Data data;

    /// <summary>
    /// 유물 정보 세팅
    /// </summary>
    /// <param name="data"></param>
    public void SetData(CostumeList.Data data)
    {
        InitEffect();

        this.data = data;

        costumeItem.SetData(data);

        nameText.text = TextManager.Get(data.info.Costume_Name);

        // Here the level texts show limit stages: limit 2 of maxLimit 5 shows 2 and 3, and at the
        // cap both show maxLimit.
        currentLevelText.text = data.limit.ToString();

        nextLevelText.text = (data.maxLimit > data.limit) ? (data.limit + 1).ToString() : data.maxLimit.ToString();

        maxLevelText.text = "Max Lv." + data.info.Max_Level.ToString();

        statList.UpdateList(data.stat);
        
        // Below max level no limit-up is possible, so the button is enabled and relabelled Level
        // Up; ClickLimitUp then opens the level-up popup.
        if (data.level < data.info.Max_Level)
        {
            costText.text = TextManager.Get("Skill/Limit/Btn/Complete");
            costText.color = Color.white;
            limitButton.Enable();
            limitButton.SetText(TextManager.Get("Skill/Upgrade/Btn/Level_Up"));
        }
        else
        {
            // Max level with info.Limit at or above maxLimit means the costume is fully limited: a
            // red notice and a disabled MAX button.
            if (data.info.Limit >= data.maxLimit)
            {
                costText.text = TextManager.Get("Popup/Notice/Skill_Limit/Desc/Max_Level");
                costText.color = Color.red;
                limitButton.Disable();
                limitButton.SetText("MAX");
            }
            else
            {
                limitButton.SetText(TextManager.Get("Skill/Limit/Btn/Limit"));

                // With count 3 and needLimitCount 5 this shows 3 / 5 in red with the button
                // disabled; at 5 or more it turns white and the button is enabled.
                costText.text = data.count + " / " + data.needLimitCount;

                costText.color = data.count < data.needLimitCount ? Color.red : Color.white;

                if (data.count >= data.needLimitCount)
                {
                    limitButton.Enable();
                }
                else
                {
                    limitButton.Disable();
                }
            }
        }
        UpdateNaviButton();
    }

    /// <summary>
    /// 리밋업 클릭
    /// </summary>
    public void ClickLimitUp()
    {
        // Mirrors SetData's cases: below max level it swaps to PopupCostumeLevelup with the same
        // data instead of raising the limit.
        if (data.level < data.info.Max_Level)
        {
            Close();

            Singleton<PopupManager>.Instance.Open<PopupCostumeLevelup>(x =>
            {
                x.SetData(data);
            });
        }
        else
        {
            // 재료 부족
            if (data.count < data.needLimitCount)
            {
                // Shown when too few are held; no data changes.
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Skill_Limit/Desc/Skill_Not_Enough"));
            }
            else if (data.info.Limit < data.maxLimit && data.info.Max_Level <= data.level)
            {
                if (data.count >= data.needLimitCount)
                {
                    // Saved before LimitupCostume because data is replaced by its return value,
                    // and the log needs the values from before the limit-up.
                    int before_count = data.count;
                    int needLimitCount = data.needLimitCount;
                    // From here on data is the object DataManager returns, and every later step
                    // reads it.
                    data = Singleton<DataManager>.Instance.LimitupCostume(data.id, data.needLimitCount);

                    PlayEffect();

                    // Refreshes the views and the arrow buttons from the updated costume.
                    SetData(data);

                    // 장비 메인 갱신
                    Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();

                    Singleton<UIManager>.Instance.UpdateAlertEquip();

                    // Confirms success with the completion text.
                    Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Skill/Limit/Btn/Complete"));

                    // Costume_Limit_Level receives info.Limit and Costume_Limit_Count adds 1, both
                    // keyed by parts; Weapon, Head and Body then also update their own limit-level
                    // mission by CostumeTable_Id.
                    Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Limit_Level, data.info.Limit, (int)data.parts);
                    Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Limit_Count, (double)1, (int)data.parts, true);

                    switch (data.parts)
                    {
                        case Chart.CostumeParts.Weapon:
                            Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Weapon_Limit_Level, data.info.Limit, data.info.CostumeTable_Id);
                            break;
                        case Chart.CostumeParts.Head:
                            Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Head_Limit_Level, data.info.Limit, data.info.CostumeTable_Id);
                            break;
                        case Chart.CostumeParts.Body:
                            Singleton<DataManager>.Instance.UpdateMissionCount(Chart.MissionType.Costume_Body_Limit_Level, data.info.Limit, data.info.CostumeTable_Id);
                            break;
                    }

                    // Logs type "5", the table id, the new limit as after_lv, the costume id as
                    // used_type, and the count before the limit-up, the amount spent and the
                    // amount left.
                    Singleton<FirebaseManager>.Instance.Log("log_equip_asc", new FirebaseManager.LogParam("type", "5"), new FirebaseManager.LogParam("idx", data.info.CostumeTable_Id.ToString()), new FirebaseManager.LogParam("after_lv", data.limit.ToString()), new FirebaseManager.LogParam("used_type", data.id.ToString()), new FirebaseManager.LogParam("former_quan", before_count.ToString()), new FirebaseManager.LogParam("used_quan", needLimitCount.ToString()), new FirebaseManager.LogParam("keep_quan", data.count.ToString()));

                    // Called after all the updates above, the same call the level-up popup's
                    // ClickLevelupComplete makes.
                    Singleton<DataManager>.Instance.CompleteLevelup();
                }
            }
        }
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
    /// Seconds before EffectComplete hides the particle and resets the animated transform.
    /// </summary>
    [SerializeField]
    float effectDuration;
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

        // A new effect stops the previous countdown so an older one cannot cut it short.
        if (effectCoroutine != null)
        {
            StopCoroutine(effectCoroutine);
        }

        effectCoroutine = StartCoroutine(EffectComplete());
    }

    IEnumerator EffectComplete()
    {
        // Counts down by each frame's deltaTime; a duration of zero or less finishes without
        // yielding.
        for (float time = effectDuration; time > 0; time -= Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }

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
        // Candidates are unlocked same-part costumes at exactly Max_Level whose limit is below
        // maxLimit, rebuilt on each click.
        var list = Singleton<DataManager>.Instance.GetCostumeListDatas(data.parts).Where(x => x.level > 0 && x.limit < x.maxLimit && x.level == x.info.Max_Level).ToArray();
        // Array.IndexOf uses the type's default equality rather than comparing ids, and gives -1
        // when data is not in the list.
        var idx = System.Array.IndexOf(list, data);

        // Index 0 and -1 both stop here, so there is no left move from the first entry or from
        // outside the list.
        if (idx <= 0) return;

        SetData(list[idx - 1]);
    }

    /// <summary>
    /// 우측버튼
    /// </summary>
    public void ClickRight()
    {
        var list = Singleton<DataManager>.Instance.GetCostumeListDatas(data.parts).Where(x => x.level > 0 && x.limit < x.maxLimit && x.level == x.info.Max_Level).ToArray();
        var idx = System.Array.IndexOf(list, data);

        // With idx -1 this stops only on an empty list; otherwise the click opens the first entry,
        // for example list[0] of a two-entry list.
        if (idx + 1 >= list.Length) return;

        SetData(list[idx + 1]);
    }

    /// <summary>
    /// 좌우 버튼 활성화
    /// </summary>
    private void UpdateNaviButton()
    {
        var list = Singleton<DataManager>.Instance.GetCostumeListDatas(data.parts).Where(x => x.level > 0 && x.limit < x.maxLimit && x.level == x.info.Max_Level).ToArray();
        var idx = System.Array.IndexOf(list, data);

        leftObj.SetActive(idx > 0);
        // Matches ClickRight: with idx -1 the right arrow is still shown when the list is not
        // empty.
        rightObj.SetActive(idx < list.Length - 1);
    }
}
