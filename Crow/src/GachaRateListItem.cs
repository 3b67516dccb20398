/*
 * Fills one row of the gacha rate list from a GachaRateList.Data: the grade name and colour, the
 * tier stars, the skill or costume type text, and the rate as a percentage. Grade and tier parts
 * are written only when their values are positive. Every view field except gradeText and rateText
 * is null-checked, so only those two must be assigned.
 */
using UnityEngine;
using UnityEngine.UI;
using static Chart;

public class GachaRateListItem : ListItem<GachaRateList.Data>
{
    [SerializeField] private Image gradeFrameImage;
    [SerializeField] private Text gradeText;
    [SerializeField] private StarObj tierStarObj;
    [SerializeField] private Text costumeTypeText;
    [SerializeField] private Text skillTypeText;
    [SerializeField] private Text rateText;

    public override void SetData(GachaRateList.Data data)
    {
        base.SetData(data);

        // A grade of 0 or below leaves the grade text and frame as they were.
        if(data.grade > 0)
        {
            var gradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(data.grade);

            gradeText.text = gradeInfo.text;
            gradeText.color = gradeInfo.color;

            if(gradeFrameImage != null)
            {
                gradeFrameImage.color = gradeInfo.color;
            }
        }

        if(data.tier > 0)
        {
            if(tierStarObj != null)
            {
                var tierInfo = Singleton<GameManager>.Instance.GetTierInfo(data.tier);
                // The star count is 5 minus the tier info's tier, so a tier of 1 gives 4.
                var tier = 5 - tierInfo.tier;

                tierStarObj.Set(tier);
            }

            if(skillTypeText != null)
            {
                // Tier 1 reads as active, and any other positive tier as passive.
                skillTypeText.text = data.tier == 1 ? TextManager.Get("Gacha/Rate/Skill/Desc/Active") : TextManager.Get("Gacha/Rate/Skill/Desc/Passive");
            }

            if(costumeTypeText != null)
            {
                // The tier number is cast to a CostumeParts member. A value that matches no case
                // leaves the text unchanged.
                switch((CostumeParts)data.tier)
                {
                    case CostumeParts.Weapon:
                        costumeTypeText.text = TextManager.Get("Gacha/Rate/Costume/Desc/Weapon");
                        break;
                    case CostumeParts.Head:
                        costumeTypeText.text = TextManager.Get("Gacha/Rate/Costume/Desc/Head");
                        break;
                    case CostumeParts.Body:
                        costumeTypeText.text = TextManager.Get("Gacha/Rate/Costume/Desc/Body");
                        break;
                }
            }
        }

        // The rate is appended without scaling, so 12.5 shows as "12.5%", formatted with the
        // current culture.
        rateText.text = data.rate.ToString() + "%";
    }
}
