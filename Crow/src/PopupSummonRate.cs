/*
 * Shows the summon rates for one gacha type: grade percentages, tier percentages and, for
 * equipment and costume types, the reward for each level, with left and right buttons stepping
 * through levels. SetType must run first; it picks the single SummonList entry for the type,
 * starts at the user's current level and, except for Skill and Artifact, builds rewardDatas from
 * that entry's rate infos. UpdateRateList rebuilds the text, grade list, tier list and reward item
 * for currentLevel. Update calls it again whenever the local rate-up state for the shown level no
 * longer matches what was last drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PopupSummonRate : Popup
{
    /// <summary>
    /// One entry per rate info, built by SetType for types other than Skill and Artifact;
    /// UpdateRateList reads its highest step and the entry for currentLevel.
    /// </summary>
    List<GachaRateRewardList.Data> rewardDatas = new List<GachaRateRewardList.Data>();
    List<SummonList.Data> gachaDatas = new List<SummonList.Data>();
    /// <summary>
    /// An empty entry until SetType replaces it with the entry for the chosen type.
    /// </summary>
    SummonList.Data currentGacha = new SummonList.Data();

    #region Equipments
    [Header("Equipments"),SerializeField]
    GameObject equipments;
    /// <summary>
    /// 장비 확률 - 왼쪽 버튼
    /// </summary>
    [SerializeField]
    GameObject leftObj;
    /// <summary>
    /// 장비 확률 - 오른쪽 버튼
    /// </summary>
    [SerializeField]
    GameObject rightObj;
    /// <summary>
    /// 장비 확률 - 등급 리스트
    /// </summary>
    [SerializeField]
    GachaRateList gradeListEquip;
    /// <summary>
    /// 장비 확률 - 티어 리스트
    /// </summary>
    [SerializeField]
    GachaRateList tierListEquip;
    [SerializeField]
    GachaRateRewardListItem rewardItem;
    
    [SerializeField]
    Text levelTextEquipments;
    [SerializeField]
    Text descTextEquipments;
    #endregion
    
    #region Skill
    [Header("Skill"), SerializeField]
    GameObject skill;
    [SerializeField]
    GachaRateList gradeListSkill;
    [SerializeField]
    GachaRateList skillTypeList;
    [SerializeField]
    GachaRateList costumeTypeList;
    [SerializeField]
    GameObject costumeTypeDesc;
    [SerializeField]
    Text levelTextSkill;
    [SerializeField]
    Text descTextSkill;
    #endregion
    Chart.GachaType type;
    private int currentLevel;

    /// <summary>
    /// Rate-up state for the shown level at the time the lists were last built; Update compares the
    /// live state against it.
    /// </summary>
    bool displayedRateUp = false;

    void Start()
    {
    }

    public override void Open()
    {
        base.Open();
    }

    public void ClickLeft()
    {
        // Levels start at 1, so the left step stops there.
        if (currentLevel > 1)
        {
            currentLevel--;
            UpdateRateList();
        }
    }

    public void ClickRight()
    {
        // The right step stops at the entry's MaxLevel.
        if (currentGacha.MaxLevel > currentLevel)
        {
            currentLevel++;
            UpdateRateList();
        }
    }
    private void Update()
    {
        // There is nothing to compare until SetType has set a type and an entry with user info.
        if (type == Chart.GachaType.None || currentGacha.userInfo == null)
            return;
        // 표시 중인 Level의 RateUp 여부가 바뀌었으면 다시 갱신
        if (displayedRateUp != Singleton<DataManager>.Instance.IsLocalGachaRateUpActive(type, currentLevel))
        {
            UpdateRateList();
        }
    }

    public void SetType(Chart.GachaType gachaType)
    {
        type = gachaType;
        // The equipment panel shows for every type except Skill and Artifact, and the skill panel
        // only for Skill.
        equipments.SetActive(type != Chart.GachaType.Skill && type != Chart.GachaType.Artifact);
        skill.SetActive(type == Chart.GachaType.Skill);
        gachaDatas = Singleton<DataManager>.Instance.GetGachaDatas();
        // SingleOrDefault expects at most one entry per type.
        currentGacha = gachaDatas.SingleOrDefault(x => x.type == type);
        // The rates open at the user's current level rather than at level 1.
        currentLevel = currentGacha.currentLevel;
        if (type != Chart.GachaType.Skill && type != Chart.GachaType.Artifact)
        {
            rewardDatas.Clear();
            for (var i = 0; i < currentGacha.rateInfos.Length; i++)
            {
                GachaRateRewardList.Data data = new GachaRateRewardList.Data();
                // A rate info whose reward type is None gives a row with no reward item.
                if (currentGacha.rateInfos[i].Gacha_Reward_Type == Chart.GachaType.None)
                {
                    data.rewardData = null;
                }
                else
                {
                    data.rewardData = new CostItem.Data();
                    // The item type follows the gacha type: Weapon, Core and Ring give equipment,
                    // and Costume gives a random box.
                    switch (type)
                    {
                        case Chart.GachaType.Weapon:
                        case Chart.GachaType.Core:
                        case Chart.GachaType.Ring:
                            data.rewardData.type = CostItem.Type.EQUIPMENT;
                            break;
                        case Chart.GachaType.Skill:
                            data.rewardData.type = CostItem.Type.SKILL;
                            break;
                        case Chart.GachaType.Costume:
                            data.rewardData.type = CostItem.Type.RANDOM_BOX;
                            break;
                    }
                    data.rewardData.typeId = currentGacha.rateInfos[i].Gacha_Reward_Id;
                    data.rewardData.amount = currentGacha.rateInfos[i].Gacha_Reward_Value;
                }
                data.type = type;
                data.step = currentGacha.rateInfos[i].Gacha_Level;
                // A step counts as received when it is at or below the user's receiveLevel; for
                // example, receiveLevel 3 marks steps 1 to 3.
                data.isReceive = data.step <= currentGacha.userInfo.receiveLevel;
                rewardDatas.Add(data);
            }
        }
        UpdateRateList();
    }

    void UpdateRateList()
    {
        string textFormat;
        // Equipment and costume types format currentLevel into their level description, while
        // Skill and Artifact get a fixed text in the skill panel.
        switch (type)
        {
            case Chart.GachaType.Weapon:
                textFormat = TextManager.Get("Gacha/Rate/Equipment/Gacha_Level/Desc/Weapon");
                levelTextEquipments.text = string.Format(textFormat, currentLevel);
                break;
            case Chart.GachaType.Core:
                textFormat = TextManager.Get("Gacha/Rate/Equipment/Gacha_Level/Desc/Core");
                levelTextEquipments.text = string.Format(textFormat, currentLevel);
                break;
            case Chart.GachaType.Ring:
                textFormat = TextManager.Get("Gacha/Rate/Equipment/Gacha_Level/Desc/Ring");
                levelTextEquipments.text = string.Format(textFormat, currentLevel);
                break;
            case Chart.GachaType.Costume:
                textFormat = TextManager.Get("Gacha/Rate/Equipment/Gacha_Level/Desc/Costume");
                levelTextEquipments.text = string.Format(textFormat, currentLevel);
                break;
            case Chart.GachaType.Skill:
                levelTextSkill.text = TextManager.Get("Gacha/Rate/Desc/Skill");
                break;
            case Chart.GachaType.Artifact:
                levelTextSkill.text = TextManager.Get("Gacha/Rate/Desc/Artifact");
                break;
        }
        List<GachaRateList.Data> gradeDatas = new List<GachaRateList.Data>();
        displayedRateUp = Singleton<DataManager>.Instance.IsLocalGachaRateUpActive(type, currentLevel); // Update에서 확인할 변수에 저장해놓기
        // RateUp으로 보정한 확률 가져옴
        double[] gradePercents = Singleton<DataManager>.Instance.GetLocalGachaGradePercents(type, currentLevel);
        {
            // Adds one row per obtainable grade, with grade g+1 taking gradePercents[g]; for
            // example, a maximum of 5 gives grades 1 to 5 from indices 0 to 4, so the array must
            // be at least that long.
            int maxObtainableEquipmentGrade = Singleton<DataManager>.Instance.GetMaxObtainableEquipmentGrade();
            for (int g = 0; g < maxObtainableEquipmentGrade; g++)
            {
                gradeDatas.Add(new GachaRateList.Data
                {
                    grade = (g + 1),
                    rate = (float)gradePercents[g]
                });
            }
        }
        List<GachaRateList.Data> tierDatas = new List<GachaRateList.Data>();
        // Skill shows two tier rows: tier 1 from Tier_Percent[0] and tier 2 from Tier_Percent[1].
        if (type == Chart.GachaType.Skill)
        {
            gradeListSkill.UpdateList(gradeDatas);
            GachaRateList.Data skillStandard = new GachaRateList.Data();
            skillStandard.tier = 1;
            skillStandard.rate = currentGacha.GetInfo(currentLevel).Tier_Percent[0];

            GachaRateList.Data skillOthers = new GachaRateList.Data();
            skillOthers.tier = 2;
            skillOthers.rate = currentGacha.GetInfo(currentLevel).Tier_Percent[1];

            tierDatas.Add(skillStandard);
            tierDatas.Add(skillOthers);
            skillTypeList.UpdateList(tierDatas);
        }
        else if (type == Chart.GachaType.Costume)
        {
            leftObj.SetActive(currentLevel > 1);
            // Max needs a non-empty rewardDatas; the right arrow hides once currentLevel reaches
            // the highest step.
            rightObj.SetActive(currentLevel < rewardDatas.Select(x => x.step).Max());
            gradeListEquip.UpdateList(gradeDatas);
            for (var i = 1; i <= 3; i++)
            {
                GachaRateList.Data data = new GachaRateList.Data();
                data.tier = i;
                data.rate = currentGacha.GetInfo(currentLevel).Tier_Percent[i - 1];
                tierDatas.Add(data);
            }
            // Costume hides the tier list and shows costumeTypeDesc in its place.
            tierListEquip.gameObject.SetActive(false);

            if (costumeTypeDesc != null)
                costumeTypeDesc.gameObject.SetActive(true);
            // Shows the single entry whose step equals currentLevel, or null when no step matches.
            GachaRateRewardList.Data rewardData = rewardDatas.SingleOrDefault(x => x.step == currentLevel);
            rewardItem.SetData(rewardData);
        }
        else if (type != Chart.GachaType.Artifact)
        {
            leftObj.SetActive(currentLevel > 1);
            rightObj.SetActive(currentLevel < rewardDatas.Select(x => x.step).Max());
            gradeListEquip.UpdateList(gradeDatas);
            // Tiers are listed from 5 down to 1, so Tier_Percent[0] becomes tier 5 and
            // Tier_Percent[4] becomes tier 1.
            for (var i = 0; i < 5; i++)
            {
                GachaRateList.Data data = new GachaRateList.Data();
                data.tier = 5 - i;
                data.rate = currentGacha.GetInfo(currentLevel).Tier_Percent[i];
                tierDatas.Add(data);
            }
            tierListEquip.gameObject.SetActive(true);
            tierListEquip.UpdateList(tierDatas);
            if (costumeTypeDesc != null)
                costumeTypeDesc.gameObject.SetActive(false);
            GachaRateRewardList.Data rewardData = rewardDatas.SingleOrDefault(x => x.step == currentLevel);
            rewardItem.SetData(rewardData);
        }
    }
}
