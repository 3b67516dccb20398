/*
 * A popup for raising an equipment item's limit. It shows the current and next limit against
 * maxLimit, the limit stats before and after, and the held versus needed count. SetData rebuilds
 * the view and the navigation list. ClickLevelup applies the limit-up through DataManager and
 * redraws with the returned entry. It then plays the effect and refreshes the equipment popup and
 * alerts. Navigation cycles through entries of the same type that are above level zero with Limit
 * below maxLimit, together with the shown item.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PopupEquipmentLimit : Popup
{
    [SerializeField] private EquipmentListItem equipmentItem;
    [SerializeField] private Text nameText;
    [SerializeField] private Text currentLevel;
    [SerializeField] private Text nextLevel;
    [SerializeField] private Text maxLevel;

    [SerializeField] private StatAbilityList limitStatList;

    [SerializeField] private Text countText;
    [SerializeField] private ButtonUtil limitButton;

    private EquipmentList.Data equipmentData;
    /// <summary>
    /// Built once per SetData as a filtered array, so Go and HasLevelupData share the same
    /// snapshot.
    /// </summary>
    private EquipmentList.Data[] equipmentDatas;

    [SerializeField] private GameObject leftObj;
    [SerializeField] private GameObject rightObj;

    [SerializeField] private Animation itemBackAni;
    [SerializeField] private string itemBackKeyInit;
    [SerializeField] private string itemBackKey;
    [SerializeField] private ParticleSystem itemBackParticle;

    [SerializeField] private Animation itemOverFadeAni;
    [SerializeField] private string itemOverFadeKeyInit;
    [SerializeField] private string itemOverFadeKey;

    [SerializeField] private float effectDuration;
    private Coroutine effectCoroutine;

    public void SetData(EquipmentList.Data data)
    {
        InitEffect();
        
        equipmentData = data;
        equipmentItem.SetData(data);

        switch (data.type)
        {
            case EquipmentList.Type.Weapon:
                nameText.text = TextManager.Get(((Chart.WeaponInfo)equipmentData.limitInfo).Weapon_Desc);
                break;
            case EquipmentList.Type.Core:
                nameText.text = TextManager.Get(((Chart.CoreInfo)equipmentData.limitInfo).Core_Desc);
                break;
            case EquipmentList.Type.Ring:
                nameText.text = TextManager.Get(((Chart.RingInfo)equipmentData.limitInfo).Ring_Desc);
                break;
        }

        // The level texts show limitInfo.Limit rather than the item level; when Limit equals
        // maxLimit both show the same number.
        currentLevel.text = equipmentData.limitInfo.Limit.ToString();
        if (equipmentData.limitInfo.Limit >= equipmentData.maxLimit)
            nextLevel.text = equipmentData.limitInfo.Limit.ToString();
        else
            nextLevel.text = (equipmentData.limitInfo.Limit + 1).ToString();

        maxLevel.text = "MAX LV." + equipmentData.maxLimit.ToString();

        var limitStatDatas = new System.Collections.Generic.List<StatAbilityList.Data>();

        var nextLimitStat = equipmentData.GetLimitupStat();
        for (int i = 0; i < equipmentData.limitStat.Count; i++)
        {
            var limitup = new StatAbilityList.Data();
            limitup.type = equipmentData.limitStat[i].type;
            limitup.value = equipmentData.limitStat[i].value;

            // A null GetLimitupStat result makes each next value repeat the current one; a
            // non-null list is indexed in step with limitStat.
            if (nextLimitStat != null)
                limitup.nextValue = nextLimitStat[i].value;
            else
                limitup.nextValue = limitup.value;

            limitStatDatas.Add(limitup);
        }
        limitStatList.UpdateList(limitStatDatas);

        countText.text = equipmentData.count.ToString() + " / " + equipmentData.needLimitCount.ToString();
        // Enabled only with enough copies and room to grow: count 5 of needLimitCount 5 with Limit
        // 2 below maxLimit 3 enables it, while count 4 or Limit 3 disables it.
        if (equipmentData.count >= equipmentData.needLimitCount && equipmentData.limitInfo.Limit < equipmentData.maxLimit)
            limitButton.Enable();
        else
            limitButton.Disable();

        // Entries with the shown item's id are kept even when they no longer qualify, alongside
        // all with level above zero and Limit below maxLimit.
        equipmentDatas = Singleton<DataManager>.Instance.GetObtainableEquipmentListDatas(equipmentData.type).Where(x => x.id == equipmentData.id || (x.level > 0 && x.limitInfo.Limit < x.maxLimit)).ToArray();

        rightObj.SetActive(HasLevelupData(true));
        leftObj.SetActive(HasLevelupData(false));
    }

    public void ClickLevelup()
    {
        // LimitUpEquipment returns the entry that SetData then shows, and the finishing calls
        // below run right away.
        var newEquipData = Singleton<DataManager>.Instance.LimitUpEquipment(equipmentData);
        SetData(newEquipData);
        PlayEffect();

        // The equipment popup and equip alert are refreshed after this popup has redrawn.
        Singleton<UIManager>.Instance.RefreshPopup<MainPopupEquipment>();
        Singleton<UIManager>.Instance.UpdateAlertEquip();

        Singleton<DataManager>.Instance.CompleteLevelup();
        Singleton<DataManager>.Instance.RequestOverEquipmentCheck();
    }

    public void ClickRight()
    {
        Go(true);
    }

    public void ClickLeft()
    {
        Go(false);
    }

    public void Go(bool right)
    {
        // Wraps at both ends: with 3 entries, right from index 2 goes to 0 and left from 0 goes to
        // 2.
        var index = Array.IndexOf(equipmentDatas, equipmentData);

        if (right)
        {
            index++;
            if (index >= equipmentDatas.Length)
                index = 0;
        }
        else
        {
            index--;
            if (index < 0)
                index = equipmentDatas.Length - 1;
        }

        SetData(equipmentDatas[index]);
    }
    public bool HasLevelupData(bool right)
    {
        // Shows an arrow only when a neighbour exists on that side, without wrapping.
        var index = Array.IndexOf(equipmentDatas, equipmentData);

        if (right)
            return index < equipmentDatas.Length - 1;
        else
            return 0 < index;
    }


    void InitEffect()
    {
        itemBackAni.Play(itemBackKeyInit);
        itemOverFadeAni.Play(itemOverFadeKeyInit);
        itemBackParticle.gameObject.SetActive(false);
    }

    void PlayEffect()
    {
        itemBackAni.Play(itemBackKey);
        itemOverFadeAni.Play(itemOverFadeKey);
        itemBackParticle.gameObject.SetActive(true);

        // A running effect is stopped first so its reset cannot cut the new one short.
        if (effectCoroutine != null)
            StopCoroutine(effectCoroutine);

        effectCoroutine = StartCoroutine(EffectComplete());
    }

    IEnumerator EffectComplete()
    {
        // Counts effectDuration down by frame time with no check on whether the object is active,
        // then restores the back image's scale and rotation and hides the particle.
        for (var time = effectDuration; 0 < time; time -= Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }

        itemBackAni.transform.localScale = Vector3.one;
        itemBackAni.transform.localEulerAngles = Vector3.zero;

        itemBackParticle.gameObject.SetActive(false);
        effectCoroutine = null;
    }
}
