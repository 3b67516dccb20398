/*
 * A popup that shows an equipment item's current and next level, its equip and owned stats before
 * and after, and the material cost, and that performs the level-up. SetData rebuilds the whole
 * view from one entry. It runs again after each level-up and on every left or right step.
 * Navigation cycles through obtainable entries of the same type that are above level zero and
 * below their max level. A level-up pays the material and shows the returned entry. It then plays
 * a timed effect and refreshes the equipment popup if one is current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PopupEquipmentLevelup : Popup
{
    [SerializeField] private EquipmentListItem equipmentItem;
    [SerializeField] private Text nameText;
    [SerializeField] private Text currentLevel;
    [SerializeField] private Text nextLevel;
    [SerializeField] private Text maxLevel;

    [SerializeField] private StatAbilityList equipStatList;
    [SerializeField] private StatAbilityList hasStatList;

    [SerializeField] private CostItem hasCostItem;
    [SerializeField] private CostItem needCostItem;

    [SerializeField] private ButtonUtil levelupButton;

    private EquipmentList.Data equipmentData;
    /// <summary>
    /// All obtainable entries of the shown type, refetched on every SetData; Go and HasLevelupData
    /// filter it again each time.
    /// </summary>
    private List<EquipmentList.Data> equipmentDatas;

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
        // Resets both animations to their initial clips and hides the particle before a new entry
        // is shown.
        InitEffect();

        equipmentData = data;
        equipmentItem.SetData(data);

        // limitInfo is cast to the chart type matching data.type; a type outside these three
        // leaves nameText unchanged.
        switch (data.type)
        {
            case EquipmentList.Type.Weapon:
                nameText.text = TextManager.Get(((Chart.WeaponInfo)data.limitInfo).Weapon_Desc);
                break;
            case EquipmentList.Type.Core:
                nameText.text = TextManager.Get(((Chart.CoreInfo)data.limitInfo).Core_Desc);
                break;
            case EquipmentList.Type.Ring:
                nameText.text = TextManager.Get(((Chart.RingInfo)data.limitInfo).Ring_Desc);
                break;
        }

        currentLevel.text = data.level.ToString();

        // At max level the next level repeats the current one: level 10 with Max_Level 10 shows 10
        // and 10.
        if (data.level < data.limitInfo.Max_Level)
            nextLevel.text = (data.level + 1).ToString();
        else
            nextLevel.text = data.level.ToString();

        maxLevel.text = "MAX LV." + data.limitInfo.Max_Level.ToString();

        var equipStat = new StatAbilityList.Data();
        equipStat.type = data.equipStat.type;
        equipStat.value = data.equipStat.value;
        equipStat.nextValue = data.GetLevelupEquipStat().value;
        equipStatList.UpdateList(new List<StatAbilityList.Data>() { equipStat });

        var nextHasStat = data.GetLevelupHasStat();
        var hasStatDatas = new List<StatAbilityList.Data>();

        for (int i = 0; i < data.hasStat.Count; i++)
        {
            var hasStat = new StatAbilityList.Data();
            hasStat.type = data.hasStat[i].type;
            hasStat.value = data.hasStat[i].value;

            // Owned stats are paired with the next-level list by index; where that list is
            // shorter, nextValue keeps its default.
            if (nextHasStat.Count > i)
                hasStat.nextValue = nextHasStat[i].value;
            hasStatDatas.Add(hasStat);
        }
        hasStatList.UpdateList(hasStatDatas);

        var needEquipMTL = data.GetLevelupCost();
        hasCostItem.Set(Chart.CostType.EquipMTL);
        needCostItem.Set(Chart.CostType.EquipMTL, needEquipMTL);

        // Disabled at max level or when the cost exceeds the held material: a cost of 30 with 25
        // held disables it, and with 30 held it is enabled.
        if (data.level >= data.limitInfo.Max_Level || needEquipMTL > Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.EquipMTL))
            levelupButton.Disable();
        else
            levelupButton.Enable();

        equipmentDatas = Singleton<DataManager>.Instance.GetObtainableEquipmentListDatas(equipmentData.type);

        // Set after equipmentDatas is refetched, since HasLevelupData reads it.
        rightObj.SetActive(HasLevelupData(true));
        leftObj.SetActive(HasLevelupData(false));
    }

    public void ClickLevelup()
    {
        if (equipmentData != null && equipmentData.level < equipmentData.limitInfo.Max_Level)
        {
            // Read before paying so the log can report the amount held before the level-up.
            var beforeCost = Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.EquipMTL);
            // When UseCost reports failure nothing else happens; the level-up, log and refresh run
            // only after the material is taken.
            if (Singleton<DataManager>.Instance.UseCost(Chart.CostType.EquipMTL, equipmentData.GetLevelupCost()))
            {
                // The log below still reads equipmentData, which holds the pre-level-up entry
                // until SetData replaces it, and sends Ring as type 4 while other types use their
                // enum number.
                var newEquipData = Singleton<DataManager>.Instance.LevelupEquipment(equipmentData.type, equipmentData.id);

                // Firebase Log
                Singleton<FirebaseManager>.Instance.Log("log_equip_lvup",
                new FirebaseManager.LogParam("type", equipmentData.type == EquipmentList.Type.Ring ? "4" : ((int)equipmentData.type).ToString()),
                new FirebaseManager.LogParam("idx", equipmentData.id.ToString()),
                new FirebaseManager.LogParam("after_lv", newEquipData.level.ToString()),
                new FirebaseManager.LogParam("used_type", Singleton<DataManager>.Instance.GetCostIdx(Chart.CostType.EquipMTL).ToString()),
                new FirebaseManager.LogParam("former_quan", beforeCost.ToString()),
                new FirebaseManager.LogParam("used_quan", equipmentData.GetLevelupCost().ToString()),
                new FirebaseManager.LogParam("keep_quan", Singleton<DataManager>.Instance.GetCurrentCost(Chart.CostType.EquipMTL).ToString()));

                SetData(newEquipData);
                PlayEffect();

                // The null-conditional call skips the refresh when GetCurrentPopup returns null.
                Singleton<UIManager>.Instance.GetCurrentPopup<MainPopupEquipment>()
                    ?.RefreshAfterLevelup(newEquipData);
            }
        }
    }

    public void ClickLevelupComplete()
    {
        // This popup leaves these finishing calls to a separate handler, whereas
        // PopupEquipmentLimit makes them right after its upgrade.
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
        // Only entries above level zero and below Max_Level qualify, so an item that has just
        // reached max drops out and IndexOf returns -1.
        var enableLevelupData = equipmentDatas.Where(x => x.level > 0 && x.level < x.limitInfo.Max_Level).ToArray();
        var index = Array.IndexOf(enableLevelupData, equipmentData);

        // Both directions wrap: with 3 entries, right from index 2 goes to 0 and left from 0 goes
        // to 2; from -1, right lands on 0 and left on the last entry.
        if (right)
        {
            index++;
            if (index >= enableLevelupData.Length)
                index = 0;
        }
        else
        {
            index--;
            if (index < 0)
                index = enableLevelupData.Length - 1;
        }

        SetData(enableLevelupData[index]);
    }

    public bool HasLevelupData(bool right)
    {
        var enableLevelupData = equipmentDatas.Where(x => x.level > 0 && x.level < x.limitInfo.Max_Level).ToArray();
        var index = Array.IndexOf(enableLevelupData, equipmentData);

        // This does not wrap, so arrows hide at the ends; with index -1 the right arrow shows
        // whenever any entry qualifies and the left one never does.
        if (right)
            return index < enableLevelupData.Length - 1;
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

        // Stopping the earlier coroutine keeps a quick second level-up from being cut short by the
        // first one's reset.
        if (effectCoroutine != null)
            StopCoroutine(effectCoroutine);

        effectCoroutine = StartCoroutine(EffectComplete());
    }

    IEnumerator EffectComplete()
    {
        // Counts effectDuration down by frame time and ends early if this object is no longer
        // active itself, then restores the back image's scale and rotation and hides the particle.
        for (var time = effectDuration; 0 < time && gameObject.activeSelf; time -= Time.deltaTime)
        {
            yield return Yielders.EndOfFrame;
        }

        itemBackAni.transform.localScale = Vector3.one;
        itemBackAni.transform.localEulerAngles = Vector3.zero;

        itemBackParticle.gameObject.SetActive(false);
        effectCoroutine = null;
    }
}
