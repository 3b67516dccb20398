/*
 * Shows one hot-time buff entry: the currency icon, two groups of objects toggled in opposite
 * directions by the active flag, and the bonus rate as a percentage or a "not applied" text.
 */
using UnityEngine;
using UnityEngine.UI;

public class HottimeListItem : ListItem<HottimeList.Data>
{
    [SerializeField] Image costImage;
    [SerializeField] GameObject[] activeObj;
    [SerializeField] GameObject[] deActiveObj;
    [SerializeField] Text rateText;
    [SerializeField] Text descText;

    public override void SetData(HottimeList.Data data)
    {
        base.SetData(data);
        
        costImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/" + data.type.ToString());
        // Resizes the image to the loaded sprite, so icons of different sizes keep their own
        // dimensions.
        costImage.SetNativeSize();

        for(int i = 0; i < activeObj.Length; i++)
        {
            activeObj[i].SetActive(data.active);
        }

        for (int i = 0; i < deActiveObj.Length; i++)
        {
            deActiveObj[i].SetActive(!data.active);
        }

        // The rate is a fraction shown as a percentage: 0.5 becomes "+50%". A rate of zero or
        // below shows the "not applied" text instead.
        rateText.text = data.rate > 0f ? "+" + (data.rate * 100f).ToString() + "%" : TextManager.Get("HotTime/Reward_Buff/Not Apply");
        descText.text = data.desc;
    }
}
