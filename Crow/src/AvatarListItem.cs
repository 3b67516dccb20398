/*
 * Fills one avatar card from an AvatarList.Data entry: background, Spine skin, grade frames,
 * title, equip mark, lock state, unlock progress, and alert and new badges. SetData calls the base
 * first and then reads data.infos, whose rows are indexed by the avatar's limit step, so infos
 * must hold at least one row. An unlocked avatar (level above zero) plays the looping idle
 * animation. A locked one plays sleep and may show mission progress toward its next step.
 */
using System.Linq;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

public class AvatarListItem : ListItem<AvatarList.Data>
{
    [SerializeField] Image bgImage;
    [SerializeField] GameObject lightObj;
    [SerializeField] SkeletonGraphic characterSkeleton;
    [SerializeField] Image frameImage;
    [SerializeField] Image gradeFrameImage;
    [SerializeField] Text gradeText;
    [SerializeField] Text nameText1;
    [SerializeField] Text nameText2;
    [SerializeField] GameObject lockObj;
    [SerializeField] Text unlockConditionText;
    [SerializeField] GameObject equipObj;
    [SerializeField] GameObject alertObj;
    [SerializeField] GameObject newObj;

    public override void SetData(AvatarList.Data data)
    {
        base.SetData(data);

        // The background sprite comes from the first info row's Sort_Index; First throws if infos
        // is empty.
        int bgIndex = data.infos.First().Sort_Index;
        bgImage.sprite = GameManager.Instance.GetAvatarBGSprite(bgIndex);

        var weapon = DataManager.Instance.GetEquipData(EquipmentList.Type.Weapon);
        // An equipped avatar shows its equipped limit step. Otherwise limits 0 and 1 both map to
        // skin step 1, and limit 3 gives step 3. The equipped weapon's id, or 0 when none is
        // equipped, is passed with the avatar id.
        if (data.equipmentLimit > 0)
        {
            characterSkeleton.SetSkin(weapon?.id ?? 0, data.id, data.equipmentLimit);
        }
        else
        {
            characterSkeleton.SetSkin(weapon?.id ?? 0, data.id, data.limit == 0 || data.limit == 1 ? 1 : data.limit);
        }

        GradeInfo gradeInfo = GameManager.Instance.GetGradeInfo(data.infos[0].Grade);
        if (gradeFrameImage != null)
        {
            gradeFrameImage.sprite = gradeInfo.frameSprite;
        }
        if (gradeText != null)
        {
            gradeText.text = gradeInfo.text;
        }

        SkillGradeInfo skillGradeInfo = GameManager.Instance.GetSkillGradeInfo(data.infos[0].Grade);
        frameImage.sprite = skillGradeInfo.frameSprite;

        // The title comes from the info row of the current limit step, counted from one: limit 2
        // reads infos[1], and limit 0 falls back to infos[0].
        nameText1.text = TextManager.Get(data.infos[data.limit > 0 ? data.limit - 1 : 0].Avatar_Title);
        nameText2.text = nameText1.text;

        equipObj.SetActive(data.equipmentLimit > 0);

        if (data.level > 0)
        {
            lockObj.SetActive(false);
            characterSkeleton.AnimationState.SetAnimation(0, "idle", true);
            lightObj.SetActive(true);
        }
        else
        {
            lockObj.SetActive(true);
            characterSkeleton.AnimationState.SetAnimation(0, "sleep", true);
            lightObj.SetActive(false);

            if (unlockConditionText != null)
            {
                // infos[data.limit] is the next step to unlock, so the text shows only while that
                // row exists; with 3 rows and limit 3 it is hidden.
                if (data.limit < data.infos.Length)
                {
                    unlockConditionText.gameObject.SetActive(true);

                    double current = DataManager.Instance.GetMissionCount(
                        data.infos[data.limit].Avatar_Unlock_Mission,
                        data.infos[data.limit].Avatar_Unlock_Mission_Id,
                        data.infos[data.limit].Avatar_Unlock_MIssion_Value);

                    // The localized description is a format string whose first two placeholders
                    // take the current mission count and the target value.
                    unlockConditionText.text = string.Format(
                        TextManager.Get(data.infos[data.limit].Avatar_Mission_Desc),
                        current.ToCurrencyString(),
                        data.infos[data.limit].Avatar_Unlock_MIssion_Value.ToCurrencyString());
                }
                else
                {
                    unlockConditionText.gameObject.SetActive(false);
                }
            }
        }

        if (alertObj)
            alertObj.SetActive(data.isAvaliableLimit());

        if (newObj)
            newObj.SetActive(data.level > 0 && DataManager.Instance.IsNewAvatar(data.id));
    }

    public override void ClickItem()
    {
        base.ClickItem();
    }
}
