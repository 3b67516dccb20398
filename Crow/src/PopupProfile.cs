/*
 * Shows the player's profile popup with two tabs. The main tab shows equipped gear, costumes,
 * skills, knight parts and options, and the stat tab lists final stats. Open sets up the tab
 * handler and default tab once. Every call then rereads the nickname, battle score, rank, stage
 * and every slot from DataManager and StatusManager, so reopening shows current data. Empty gear
 * and costume slots are hidden, while empty knight parts slots show a part-type silhouette.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using Crow.Guild;
using System;
using static Chart;
using UniRx;
using User;

public class PopupProfile : Popup
{
    [SerializeField] private TabButtonParent tab;
    [SerializeField] private Text nicknameText;
    [SerializeField] private SkeletonGraphic skeleton;
    [SerializeField] private Text battleScoreText;
    [SerializeField] private Text rankingText;
    [SerializeField] private Text stageText;

    [Header("main")]
    [SerializeField] private GameObject mainObj;
    [SerializeField] private EquipmentListItem weapon;       // 기존 EquipmentListItem 재사용
    [SerializeField] private EquipmentListItem core;         // 코어 슬롯 표시
    [SerializeField] private EquipmentListItem ring;
    [SerializeField] private PetListItem spirit;
    [SerializeField] private CostumeListItem weaponCostume;
    [SerializeField] private CostumeListItem headCostume;
    [SerializeField] private CostumeListItem bodyCostume;
    [SerializeField] private SkillList skillSetList;
    [SerializeField] private GrowthOptionList optionList;

    [Header("stat")]
    [SerializeField] private GameObject statObj;
    [SerializeField] private StatAbilityList statList;

    [SerializeField] private KnightPartsListItem knightPartsHelmet;
    [SerializeField] private KnightPartsListItem knightPartsArmor;
    [SerializeField] private KnightPartsListItem knightPartsGuntlet;

    /// <summary>
    /// Set on the first Open so the tab handler is registered once and the default tab is chosen
    /// only then; later opens keep the last tab.
    /// </summary>
    private bool initDefault = false;
    /// <summary>
    /// Tab index set by the tab handler: 1 shows the main view and 2 the stat view.
    /// </summary>
    private int currentTab;

    private void Start()
    {
    }

    public override void Open()
    {
        if(!initDefault)
        {
            initDefault = true;

            tab.SetClickEvent(delegate (int x)
            {
                currentTab = x;
                mainObj.SetActive(x == 1);
                statObj.SetActive(x == 2);
            });

            // Needs exactly one Profile row flagged Default. Info maps to tab 1 and Stat to tab 2,
            // and any other sub-category leaves currentTab unchanged, which is 0 on first open.
            ContentsLockInfo profileDefaultTab = Singleton<DataManager>.Instance.GetChart<ContentsLockTable>("ContentsLock").rows.Where(x => x.Category == ContentsCategory.Profile)?.SingleOrDefault(x => x.Default);
            switch(profileDefaultTab.Sub_Category)
            {
                case ContentsSubCategory.Info:
                    currentTab = 1;
                    break;
                case ContentsSubCategory.Stat:
                    currentTab = 2;
                    break;
            }

            tab.Click(currentTab);
        }

        base.Open();

        skeleton.SetSkin();

        Crow.Guild.GuildNickname.BindSelf(nicknameText, Singleton<BackendManager>.Instance.nickName);
        battleScoreText.text = Singleton<StatusManager>.Instance.BattleScore.Value.ToCurrencyString();
        // The rank is formatted with thousands separators, e.g. 12345 shows as 12,345 under an
        // English culture.
        rankingText.text = string.Format(TextManager.Get("Ranking/Desc/User_Rank"), string.Format("{0:n0}", Singleton<DataManager>.Instance.GetTable<PlayerData>("PlayerData").BattleScoreRank));
        StageInfo stage = Singleton<DataManager>.Instance.GetStageData(BattleManager.Type.Normal, Singleton<DataManager>.Instance.GetStageIdx(BattleManager.Type.Normal));
        stageText.text = string.Format(TextManager.Get("Main/Desc/Stage_Number"), stage.Chapter_Info, stage.Idx);
        // Each gear, spirit and costume slot is shown and filled only when DataManager returns
        // data for it, and hidden otherwise.
        var weaponData = Singleton<DataManager>.Instance.GetEquipData(EquipmentList.Type.Weapon);
        if (weaponData != null)
        { weapon.gameObject.SetActive(true); weapon.SetData(weaponData); }
        else
        { weapon.gameObject.SetActive(false); }

        var coreData = Singleton<DataManager>.Instance.GetEquipData(EquipmentList.Type.Core);
        if (coreData != null)
        { core.gameObject.SetActive(true); core.SetData(coreData); }
        else
        { core.gameObject.SetActive(false); }

        var ringData = Singleton<DataManager>.Instance.GetEquipData(EquipmentList.Type.Ring);
        if (ringData != null)
        { ring.gameObject.SetActive(true); ring.SetData(ringData); }
        else
        { ring.gameObject.SetActive(false); }

        var spiritData = Singleton<DataManager>.Instance.GetEquipSpirit();
        if (spiritData != null)
        { spirit.gameObject.SetActive(true); spirit.SetData(spiritData); }
        else
        { spirit.gameObject.SetActive(false); }

        var wCostume = Singleton<DataManager>.Instance.GetEquippedCostume(CostumeParts.Weapon);
        if (wCostume != null)
        {
            weaponCostume.gameObject.SetActive(true);
            weaponCostume.SetData(wCostume);
        }
        else { weaponCostume.gameObject.SetActive(false); }
        
        var hCostume = Singleton<DataManager>.Instance.GetEquippedCostume(CostumeParts.Head);
        if (hCostume != null)
        {
            headCostume.gameObject.SetActive(true);
            headCostume.SetData(hCostume);
        }
        else { headCostume.gameObject.SetActive(false); }
        
        var bCostume = Singleton<DataManager>.Instance.GetEquippedCostume(CostumeParts.Body);
        if (bCostume != null)
        {
            bodyCostume.gameObject.SetActive(true);
            bodyCostume.SetData(bCostume);
        }
        else { bodyCostume.gameObject.SetActive(false); }
        
        skillSetList.UpdateList(Singleton<DataManager>.Instance.GetCurrentSkillDatas());

        // A missing knight part shows the empty-slot silhouette for its type instead of hiding the
        // item.
        KnightPartsList.Data knightPartsHelmetData = Singleton<DataManager>.Instance.GetTable<KnightPartsData>("KnightPartsData").GetEquipParts(KnightPartsType.Helmet);
        if (knightPartsHelmetData != null)
        {
            knightPartsHelmet.SetData(knightPartsHelmetData);
        } else {
            knightPartsHelmet.SetNoneType(KnightPartsType.Helmet);
        }
        KnightPartsList.Data knightPartsArmorData = Singleton<DataManager>.Instance.GetTable<KnightPartsData>("KnightPartsData").GetEquipParts(KnightPartsType.Armor);
        if (knightPartsArmorData != null)
        {
            knightPartsArmor.SetData(knightPartsArmorData);
        } else {
            knightPartsArmor.SetNoneType(KnightPartsType.Armor);
        }
        KnightPartsList.Data knightPartsGuntletData = Singleton<DataManager>.Instance.GetTable<KnightPartsData>("KnightPartsData").GetEquipParts(KnightPartsType.Guntlet);
        if (knightPartsGuntletData != null)
        {
            knightPartsGuntlet.SetData(knightPartsGuntletData);
        } else {
            knightPartsGuntlet.SetNoneType(KnightPartsType.Guntlet);
        }

        // Options of the current preset whose stat is None are left out of the list.
        var optionDatas = Singleton<DataManager>.Instance.GetOptionDatas(Singleton<DataManager>.Instance.CurrentOptionPreset());
        optionList.UpdateList(optionDatas.Where(x => x.stat != Stat.None).ToArray());

        var possesions = Singleton<DataManager>.Instance.GetChart<PossesionListTable>("PossesionList");
        var statAbilityList = new System.Collections.Generic.List<StatAbilityList.Data>();

        // The first two rows are fixed, final attack and final HP, each with a text key that falls
        // back to another key when untranslated.
        statAbilityList.Add(new StatAbilityList.Data
        {
            type = Stat.Attack_Up_Val,
            displayName = GetTextOrFallback("Profile/User_Info/Stats/Final_Attack", "Attack"),
            displayCurrency = true,
            value = Singleton<StatusManager>.Instance.Attack
        });

        // HP is Hp_Up_Val times the multiplier from Hp_Up_Per, truncated toward zero, e.g. 1234.9
        // shows as 1234.
        statAbilityList.Add(new StatAbilityList.Data
        {
            type = Stat.Hp_Up_Val,
            displayName = GetTextOrFallback("Profile/User_Info/Stats/Final_Hp", "Growth/StatGrow/Name/200"),
            displayCurrency = true,
            value = Math.Truncate(Singleton<StatusManager>.Instance.Hp_Up_Val * Singleton<StatusManager>.Instance.Hp_Up_Per.GetApplyPercentMultiplication(MultiplicationType.OneHundredPercent_Down))
        });

        // Walks every stat from Attack_Up_Per up to but not including Max and keeps only those
        // whose PossesionList row has Profile_View true; stats without a row are skipped, and
        // duplicate rows make SingleOrDefault throw.
        for (int i = (int)Stat.Attack_Up_Per; i < (int)Stat.Max; ++i)
        {
            var stat = new StatAbilityList.Data();
            stat.type = (Stat)i;
            var data = possesions.rows.SingleOrDefault(x => x.PossesionList == stat.type);
            if (data?.Profile_View == true)
            {
                // Attack 수치 보정값을 출력하면 체감이 되지 않는경우가 종종있어 실제 출력되는 수치로 보여주기 위함
                if (stat.type == Stat.Attack_Up_Per) stat.value = Singleton<StatusManager>.Instance.Attack_Up_Per;
                else stat.value = Singleton<StatusManager>.Instance.GetAllPassiveValue(stat.type);

                // The stage bonus is added on top of the passive value, e.g. a stage bonus of 10
                // and a constant of 0.5 add 5.
                if (stat.type == Stat.Last_Attack_Up_Per)
                {
                    stat.value += Singleton<DataManager>.Instance.GetPlayerStageBonus() * Singleton<DataManager>.Instance.GetConstValue("StageBonus_Last_Attack_Up_Per_Value");
                }

                statAbilityList.Add(stat);
            }
        }

        statList.UpdateList(statAbilityList);
    }

    /// <summary>
    /// A lookup that comes back equal to its key is treated as untranslated, and the fallback key's
    /// text is returned instead, e.g. an unchanged Final_Attack key yields the text for Attack.
    /// </summary>
    private static string GetTextOrFallback(string key, string fallbackKey)
    {
        var value = TextManager.Get(key);
        return value != key ? value : TextManager.Get(fallbackKey);
    }

    /// <summary>
    /// Opens the nickname popup and passes false to its SetData in the open callback.
    /// </summary>
    public void ClickChangeNickname()
    {
        Singleton<PopupManager>.Instance.Open<PopupNickname>(delegate(PopupNickname x)
        {
            x.SetData(false);
        });
    }
}
