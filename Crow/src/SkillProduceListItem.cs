/*
 * Renders one row of a skill production list and lets the player spend production material on it.
 * SetData picks sprites by grade, shows a grade-wide random icon when the row can yield more than
 * one skill, builds the material cost display, and enables the button only if the player holds
 * that amount. ClickItem resolves the produced skill first and charges material only after that
 * succeeds. It then grants the skill, refreshes skill data and the skill popup, opens a reward
 * popup, and logs the material and reward quantities before and after.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SkillProduceListItem : ListItem<SkillProduceList.Data>
{
    [SerializeField] private Image bgImage;
    [SerializeField] private Image frameImage;
    [SerializeField] private Image iconImage;
    [SerializeField] private Image gradeNameImage;
    [SerializeField] private Text nameText;
    [SerializeField] private CostItem costItem;
    [SerializeField] private Image randomIconImage;
    [SerializeField] private GameObject frameBgObj;
    [SerializeField] private ButtonUtil produceButton;
    [SerializeField] private Text costText;

    /// <summary>
    /// Cost shown by the last SetData, rebuilt on every bind; ClickItem reads the amount from
    /// data.info instead.
    /// </summary>
    private CostItem.Data costData;


    public override void SetData(SkillProduceList.Data data)
    {
        base.SetData(data);
        // Alternating row background: even idx values such as 0, 2 and 4 show frameBgObj, odd ones
        // hide it.
        frameBgObj.SetActive(data.idx % 2 == 0);
        var gradeInfo = GameManager.Instance.GetSkillGradeInfo(data.grade);
        bgImage.sprite = gradeInfo.bgSprite;
        frameImage.sprite = gradeInfo.frameSprite;

        // Several candidate skills mean the result is not fixed, so the grade's random sprite
        // replaces a specific icon. The single-skill branch reads element 0, so the list needs at
        // least one entry.
        if (data.info.SkillProduce_List.Length > 1)
        {
            iconImage.gameObject.SetActive(false);
            randomIconImage.gameObject.SetActive(true);
            randomIconImage.sprite = gradeInfo.randomSprite;
        }
        else
        {
            iconImage.gameObject.SetActive(true);
            randomIconImage.gameObject.SetActive(false);
            var skillData = DataManager.Instance.GetSkillData(data.info.SkillProduce_List[0]);
            iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Skill/" + skillData.limitInfo.Skill_Icon);
        }
            
        gradeNameImage.sprite = gradeInfo.nameSprite;
        // Runs after the sprite is assigned so the image takes the new sprite's own size.
        gradeNameImage.SetNativeSize();
        nameText.text = TextManager.Get(data.info.SkillProduce_Desc);

        costData = new CostItem.Data();
        costData.type = CostItem.Type.COST;
        costData.costType = Chart.CostType.SkillProduceMTL;
        costData.amount = data.info.SkillProduce_Value;
        costItem.SetData(costData);

        // Checked at bind time only; ClickItem relies on UseCost for the real check when it
        // charges.
        if (DataManager.Instance.HasCost(costData.costType, costData.amount))
        {
            produceButton.Enable();
            costText.color = Color.white;
        }
        else
        {
            produceButton.Disable();
            costText.color = Color.red;
        }
    }

    public override void ClickItem()
    {
        base.ClickItem();
        Debug.Log("ClickSkillProduceItem   " + data.id);

        // Read before anything is spent so that former_quan in the log holds the amount before the
        // purchase.
        double currentSkillScrollCount = DataManager.Instance.GetCurrentCost(Chart.CostType.SkillProduceMTL);
        var result = DataManager.Instance.ProduceSkill(data);

        // Production is resolved before charging, so a null result returns here with no material
        // taken.
        if (result == null)
        {
            Debug.LogError("[SkillProduceListItem] No valid skill for produce row " + data.id + "; material not charged.");
            return;
        }

        // A false return means the material could not be spent and the coin-empty notice is shown
        // instead.
        if (DataManager.Instance.UseCost(Chart.CostType.SkillProduceMTL, data.info.SkillProduce_Value))
        {
            // Captured before ChargeCost grants the skill, so it becomes before_quan in the log.
            var before = DataManager.Instance.GetSkillData(result.typeId).count;
            // Level 0 in the SkillData table counts as a first acquisition and logs log_skill_get
            // with ref 1. This is checked before ChargeCost and UpdateSkillData run.
            if (DataManager.Instance.GetTable<User.SkillData>("SkillData").GetLevel(result.typeId) == 0)
            {
                FirebaseManager.Instance.Log("log_skill_get", new FirebaseManager.LogParam("type", ((int)DataManager.Instance.GetSkillData(result.typeId).limitInfo.Skill_Property).ToString()),
                                                              new FirebaseManager.LogParam("idx", result.typeId.ToString()),
                                                              new FirebaseManager.LogParam("ref", "1"));
            }
            DataManager.Instance.UpdateMissionCount(Chart.MissionType.SkillProduct_Count, 1, DataManager.Instance.GetSkillData(result.typeId).limitInfo.Grade, true);
            DataManager.Instance.ChargeCost(result);

            DataManager.Instance.UpdateSkillData(result.typeId);
            PopupManager.Instance.Open<PopupReward>((x) =>
            {
                x.SetData(new List<CostItem.Data> { result });
            });
            UIManager.Instance.RefreshPopup<MainPopupSkill>();
            // Logged after the grant, so keep_quan and after_quan read the updated amounts.
            FirebaseManager.Instance.Log("log_skill_cre", new FirebaseManager.LogParam("grade", data.grade.ToString()),            //  등급
                                                           new FirebaseManager.LogParam("used_type", ((int)DataManager.Instance.GetCostIdx(Chart.CostType.SkillProduceMTL)).ToString()),   // 사용 재화 type
                                                           new FirebaseManager.LogParam("former_quan", currentSkillScrollCount.ToString()),    // 사용 전 재화 quan
                                                           new FirebaseManager.LogParam("used_quan", data.info.SkillProduce_Value.ToString()), // 사용 재화 quan
                                                           new FirebaseManager.LogParam("keep_quan", DataManager.Instance.GetCurrentCost(Chart.CostType.SkillProduceMTL).ToString()),              // 남는 재화
                                                           new FirebaseManager.LogParam("reward_type",  result.typeId.ToString()),                                                            // 보상 type
                                                           new FirebaseManager.LogParam("before_quan", before.ToString()),                                                 // 보상 받기 전 quan
                                                           new FirebaseManager.LogParam("reward_quan", result.amount.ToString()),                                                                // 보상 quan
                                                           new FirebaseManager.LogParam("after_quan", DataManager.Instance.GetSkillData(result.typeId).count.ToString()));                                         // 보상 후 quan
            
            DataManager.Instance.CompleteLevelup();
        }
        else
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Coin_Empty"));
        }
    }
}
