/*
 * Shows one avatar stat row with its index, and switches between an active marker and a locked
 * text; for preview entries that text is the localized limit-step message formatted with data.idx.
 */
using UnityEngine;
using UnityEngine.UI;

public class AvatarStatItem : StatAbilityListItem
{
    [SerializeField]
    Text idxNum;

    [SerializeField]
    GameObject activateObj;
    [SerializeField]
    Text unlockText;

    public override void SetData(StatAbilityList.Data data)
    {
        base.SetData(data);

        idxNum.text = data.idx.ToString();

        activateObj.SetActive(!data.isPreview);
        unlockText.gameObject.SetActive(data.isPreview);

        if (data.isPreview)
        {
            unlockText.text = string.Format(TextManager.Get("Bag/Avatar/Desc/Not_Equip/Limit_Step"), data.idx);
        }
    }
}
