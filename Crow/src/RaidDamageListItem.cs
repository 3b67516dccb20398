/*
 * Draws one row of the raid damage ranking: skin, level, nickname, damage and a dead marker. Rows
 * with no data or no player data leave their widgets unchanged.
 */
using Spine.Unity;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class RaidDamageListItem : ListItem<RaidDamageList.Data>
{
    [SerializeField]
    private SkeletonGraphic characterSkeleton;
    [SerializeField]
    private Image damageBar;
    [SerializeField]
    private Text damageText;
    [SerializeField]
    private Text levelText;
    [SerializeField]
    private Text nicknameText;
    [SerializeField]
    private GameObject deadObj;

    public override void SetData(RaidDamageList.Data data)
    {
        base.SetData(data);


        if (data != null)
        {
            if (data.playerData != null)
            {
                characterSkeleton.SetSkin(data.playerData);
                var topScore = Singleton<RaidBattleManager>.Instance.topScore;
                // The bar is relative to the top scorer, so 250 damage against a top score of 1000
                // fills a quarter. A top score of zero gives an empty bar instead of dividing by
                // zero.
                damageBar.fillAmount = topScore > 0 ? (float)(data.damage / topScore) : 0f;
                damageText.text = data.damage.ToCurrencyString();
                levelText.text = new StringBuilder().Append("Lv.").Append(data.playerData.Level).ToString();
                nicknameText.text = data.playerData.nickname;

                if (deadObj != null)
                {
                    deadObj.SetActive(!data.isAlive);
                }
            }
        }
    }
}
