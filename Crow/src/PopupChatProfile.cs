/*
 * Fills a read-only profile popup from one User.PlayerData snapshot: character skin, nickname,
 * battle score and rank, stage, equipped weapon, core, ring and spirit, three costume slots, the
 * skill set, growth options and three knight parts. SetData always calls ResetView first, so every
 * widget starts hidden or empty and is switched back on only when its entry passes its checks. A
 * popup reused for another player therefore shows none of the previous player's data. Chart rows
 * come from DataManager and are matched by id and usually limit, and an entry whose row is not
 * found stays hidden. The two Resolve methods let a caller replace the stored battle score and
 * rank with values of its own.
 */
using static Chart;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;


public class PopupChatProfile : Popup
{
    [SerializeField] Text nicknameText;
    [SerializeField] Spine.Unity.SkeletonGraphic skeleton;
    [SerializeField] Text battleScoreText;
    [SerializeField] Text rankingText;
    [SerializeField] Text stageText;

    [Header("main")]
    [SerializeField] GameObject mainObj;
    /// <summary>
    /// Weapon, core and ring are filled from Equipments indices 0, 1 and 3; index 2 feeds the
    /// spirit slot below.
    /// </summary>
    [SerializeField] EquipmentListItem weapon;
    [SerializeField] EquipmentListItem core;
    [SerializeField] EquipmentListItem ring;
    [SerializeField] PetListItem spirit;

    /// <summary>
    /// Filled from CostumeEquipments indices 0, 1 and 2; the set ids of the equipped costumes also
    /// shape the skeleton skin.
    /// </summary>
    [SerializeField] CostumeListItem weaponCostume;
    [SerializeField] CostumeListItem headCostume;
    [SerializeField] CostumeListItem bodyCostume;

    [SerializeField] SkillList skillSetList;

    [SerializeField] GrowthOptionList optionList;

    /// <summary>
    /// Filled from KnightParts indices 0, 1 and 2; each slot falls back to an empty placeholder of
    /// its own part type.
    /// </summary>
    [SerializeField] KnightPartsListItem knightPartsHelmet;
    [SerializeField] KnightPartsListItem knightPartsArmor;
    [SerializeField] KnightPartsListItem knightPartsGuntlet;

    /// <summary>
    /// Shows the battle score and rank stored in playerData, with no overrides.
    /// </summary>
    public void SetData(User.PlayerData playerData)
    {
        SetData(playerData, null, null);
    }

    /// <summary>
    /// Rebuilds the whole view for one player; a null playerData leaves the cleared view from
    /// ResetView. Passing null for either override keeps the value stored in playerData.
    /// </summary>
    public void SetData(
        User.PlayerData playerData,
        double? battleScoreOverride,
        int? battleScoreRankOverride)
    {
        ResetView();
        if (playerData == null)
            return;
        //costume
        int costumeWeaponId = playerData.GetEquipCostumeId(Chart.CostumeParts.Weapon);
        // The set id stays 0 when no weapon costume is equipped or its costume data or info is
        // missing, and SetSkin then receives 0; the head and body blocks below follow the same
        // rule.
        int costumeWeaponSetId = 0;
        if (costumeWeaponId > 0)
        {
            var weaponData = DataManager.Instance.GetCostumeData(costumeWeaponId);
            if (weaponData?.info != null)
                costumeWeaponSetId = weaponData.info.Set_Id;
        }
        int costumeHeadId = playerData.GetEquipCostumeId(Chart.CostumeParts.Head);
        int costumeHeadSetId = 0;
        if (costumeHeadId > 0)
        {
            var headData = DataManager.Instance.GetCostumeData(costumeHeadId);
            if (headData?.info != null)
                costumeHeadSetId = headData.info.Set_Id;
        }
        int costumeBodyId = playerData.GetEquipCostumeId(Chart.CostumeParts.Body);
        int costumeBodySetId = 0;
        if (costumeBodyId > 0)
        {
            var bodyData = DataManager.Instance.GetCostumeData(costumeBodyId);
            if (bodyData?.info != null)
                costumeBodySetId = bodyData.info.Set_Id;
        }
        // The skin uses the equipment weapon id only when slot 0 holds an item with id above 0;
        // otherwise 0 is passed in its place.
        if (playerData.Equipments != null && playerData.Equipments.Length > 0 && playerData.Equipments[0] != null && playerData.Equipments[0].id > 0)
        {
            skeleton.SetSkin(playerData.Equipments[0].id, playerData.AvatarIdx, playerData.AvatarLimit, costumeWeaponSetId, costumeHeadSetId, costumeBodySetId);
        }
        else
        {
            skeleton.SetSkin(0, playerData.AvatarIdx, playerData.AvatarLimit, costumeWeaponSetId, costumeHeadSetId, costumeBodySetId);
        }

        Crow.Guild.GuildNickname.Bind(nicknameText, playerData.inDate, playerData.nickname);
        var displayedBattleScore = ResolveBattleScore(playerData.BattleScore, battleScoreOverride);
        var displayedBattleScoreRank = ResolveBattleScoreRank(playerData.BattleScoreRank, battleScoreRankOverride);
        // ResetView's "0" is therefore only left on screen when playerData is null.
        battleScoreText.text = displayedBattleScore.ToCurrencyString();
        // The n0 format adds group separators and drops decimals, so rank 12345 becomes "12,345"
        // under an en-US culture before it is inserted into the localized rank text.
        rankingText.text = string.Format(TextManager.Get("Ranking/Desc/User_Rank"), $"{displayedBattleScoreRank:n0}");
        // The stage is looked up under the Normal battle type; if no stage row exists, the raw
        // stage number is shown instead of the chapter-and-index text.
        var stageInfo = DataManager.Instance.GetStageData(BattleManager.Type.Normal, playerData.Stage);
        stageText.text = stageInfo != null ?
            string.Format(TextManager.Get("Main/Desc/Stage_Number"), stageInfo.Chapter_Info, stageInfo.Idx) : playerData.Stage.ToString();

        // If Equipments is null, all four equipment slots keep the hidden state set by ResetView.
        if (playerData.Equipments != null)
        {
            if (playerData.Equipments.Length > 0 && playerData.Equipments[0] != null && playerData.Equipments[0].id > 0)
            {
                EquipmentList.Data weaponData = new EquipmentList.Data();
                weaponData.id = playerData.Equipments[0].id;
                weaponData.type = EquipmentList.Type.Weapon;
                weaponData.level = playerData.Equipments[0].level;
                // SingleOrDefault allows at most one row per id and limit pair, and two matching
                // rows would throw InvalidOperationException. When no row matches, the slot stays
                // hidden from ResetView.
                weaponData.limitInfo = DataManager.Instance.GetChart<WeaponTable>("Weapon").rows.SingleOrDefault(x => x.WeaponTable_Id == weaponData.id && x.Limit == playerData.Equipments[0].limit);
                if (weaponData.limitInfo != null)
                {
                    weapon.gameObject.SetActive(true);
                    weapon.SetData(weaponData);
                }
            }
            else
            {
                weapon.gameObject.SetActive(false);
            }

            // Index 1 holds the core; its else branch hides the slot again, as ResetView already
            // did.
            if (playerData.Equipments.Length > 1 && playerData.Equipments[1] != null && playerData.Equipments[1].id > 0)
            {
                EquipmentList.Data coreData = new EquipmentList.Data();
                coreData.id = playerData.Equipments[1].id;
                coreData.type = EquipmentList.Type.Core;
                coreData.level = playerData.Equipments[1].level;
                coreData.limitInfo = DataManager.Instance.GetChart<CoreTable>("Core").rows.SingleOrDefault(x => x.CoreTable_Id == coreData.id && x.Limit == playerData.Equipments[1].limit);
                if (coreData.limitInfo != null)
                {
                    core.gameObject.SetActive(true);
                    core.SetData(coreData);
                }
            }
            else
            {
                core.gameObject.SetActive(false);
            }

            // The ring sits at index 3, so this branch needs at least four entries; index 2 is
            // handled after it for the spirit.
            if (playerData.Equipments.Length > 3 && playerData.Equipments[3] != null && playerData.Equipments[3].id > 0)
            {
                EquipmentList.Data ringData = new EquipmentList.Data();
                ringData.id = playerData.Equipments[3].id;
                ringData.type = EquipmentList.Type.Ring;
                ringData.level = playerData.Equipments[3].level;
                ringData.limitInfo = DataManager.Instance.GetChart<RingTable>("Ring").rows.SingleOrDefault(x => x.RingTable_Id == ringData.id && x.Limit == playerData.Equipments[3].limit);
                if (ringData.limitInfo != null)
                {
                    ring.gameObject.SetActive(true);
                    ring.SetData(ringData);
                }
            }
            else
            {
                ring.gameObject.SetActive(false);
            }

            if (playerData.Equipments.Length > 2 && playerData.Equipments[2] != null && playerData.Equipments[2].id > 0)
            {
                PetList.Data petData = new PetList.Data();
                petData.id = playerData.Equipments[2].id;
                petData.level = playerData.Equipments[2].level;
                // The spirit row is matched by id only, with no limit. The null-conditional calls
                // leave the slot hidden if the SpiritStat chart or its rows are missing.
                petData.info = DataManager.Instance.GetChart<PetTable>("SpiritStat")?.rows?.SingleOrDefault(x => x.Spirit_Id == petData.id);
                if (petData.info != null)
                {
                    spirit.gameObject.SetActive(true);
                    spirit.SetData(petData);
                }
            }
            else
            {
                spirit.gameObject.SetActive(false);
            }
        }

        // Fetched once and shared by the three costume lookups; a null chart or null rows leaves
        // every costume slot hidden.
        var costumeChart = DataManager.Instance.GetChart<CostumeTable>("Costume");
        if (playerData.CostumeEquipments != null && playerData.CostumeEquipments.Length > 0 && playerData.CostumeEquipments[0] != null && playerData.CostumeEquipments[0].id > 0)
        {
            CostumeList.Data weaponCostumeData = new CostumeList.Data();
            weaponCostumeData.id = playerData.CostumeEquipments[0].id;
            weaponCostumeData.parts = Chart.CostumeParts.Weapon;
            weaponCostumeData.level = playerData.CostumeEquipments[0].level;
            weaponCostumeData.limit = playerData.CostumeEquipments[0].limit;
            // The row must match part type, limit and id, so a costume id belonging to another
            // part never fills this slot.
            weaponCostumeData.info = costumeChart?.rows?.SingleOrDefault(x => x.Costume_Type == Chart.CostumeParts.Weapon && x.Limit == weaponCostumeData.limit && x.CostumeTable_Id == weaponCostumeData.id);
            if (weaponCostumeData.info != null)
            {
                weaponCostume.gameObject.SetActive(true);
                weaponCostume.SetData(weaponCostumeData);
            }
        }
        else
        {
            weaponCostume.gameObject.SetActive(false);
        }
        if (playerData.CostumeEquipments != null && playerData.CostumeEquipments.Length > 1 && playerData.CostumeEquipments[1] != null && playerData.CostumeEquipments[1].id > 0)
        {
            CostumeList.Data headCostumeData = new CostumeList.Data();
            headCostumeData.id = playerData.CostumeEquipments[1].id;
            headCostumeData.parts = Chart.CostumeParts.Head;
            headCostumeData.level = playerData.CostumeEquipments[1].level;
            headCostumeData.limit = playerData.CostumeEquipments[1].limit;
            headCostumeData.info = costumeChart?.rows?.SingleOrDefault(x => x.Costume_Type == Chart.CostumeParts.Head && x.Limit == headCostumeData.limit && x.CostumeTable_Id == headCostumeData.id);
            if (headCostumeData.info != null)
            {
                headCostume.gameObject.SetActive(true);
                headCostume.SetData(headCostumeData);
            }
        }
        else
        {
            headCostume.gameObject.SetActive(false);
        }
        if (playerData.CostumeEquipments != null && playerData.CostumeEquipments.Length > 2 && playerData.CostumeEquipments[2] != null && playerData.CostumeEquipments[2].id > 0)
        {
            CostumeList.Data bodyCostumeData = new CostumeList.Data();
            bodyCostumeData.id = playerData.CostumeEquipments[2].id;
            bodyCostumeData.parts = Chart.CostumeParts.Body;
            bodyCostumeData.level = playerData.CostumeEquipments[2].level;
            bodyCostumeData.limit = playerData.CostumeEquipments[2].limit;
            bodyCostumeData.info = costumeChart?.rows?.SingleOrDefault(x => x.Costume_Type == Chart.CostumeParts.Body && x.Limit == bodyCostumeData.limit && x.CostumeTable_Id == bodyCostumeData.id);
            if (bodyCostumeData.info != null)
            {
                bodyCostume.gameObject.SetActive(true);
                bodyCostume.SetData(bodyCostumeData);
            }
        }
        else
        {
            bodyCostume.gameObject.SetActive(false);
        }

        // Skills are pushed only when present; a null or empty array keeps the empty list set by
        // ResetView.
        if (playerData.Skills != null && playerData.Skills.Length > 0)
        {
            var skillDatas = new SkillList.Data[playerData.Skills.Length];
            var skillChart = DataManager.Instance.GetChart<SkillTable>("Skill");
            // Every position gets an entry carrying its index as idx, even when it is empty or
            // unmatched, so the list keeps one entry per slot. Only slots with a matching chart
            // row receive id, level and limitInfo.
            for (int i = 0; i < playerData.Skills.Length; i++)
            {
                skillDatas[i] = new SkillList.Data();
                skillDatas[i].idx = i;

                if (playerData.Skills[i] != null && playerData.Skills[i].id > 0)
                {
                    int skillId = playerData.Skills[i].id;
                    int skillLimit = playerData.Skills[i].limit;
                    // FirstOrDefault takes the first row for this id and limit, so duplicate rows
                    // do not throw here, unlike the SingleOrDefault lookups above.
                    var limitInfo = skillChart.rows.FirstOrDefault(x => x.Skill_Id == skillId && x.Limit == skillLimit);
                    if (limitInfo != null)
                    {
                        skillDatas[i].id = skillId;
                        skillDatas[i].level = playerData.Skills[i].level;
                        skillDatas[i].limitInfo = limitInfo;
                    }
                }
            }
            skillSetList.UpdateList(skillDatas);
        }

        if (playerData.OptionDatas != null && playerData.OptionDatas.Length > 0)
        {
            // Null entries and entries whose stat id is 0 are dropped, but each kept entry keeps
            // its original array index, so idx values can have gaps: entries [A, null, B] produce
            // idx 0 and 2.
            var optionDatas = new List<GrowthOptionList.Data>();
            for (int i = 0; i < playerData.OptionDatas.Length; i++)
            {
                if (playerData.OptionDatas[i] == null || (int)playerData.OptionDatas[i].id == 0)
                    continue;
                var newData = new GrowthOptionList.Data();
                newData.idx = i;
                newData.stat = playerData.OptionDatas[i].id;
                newData.grade = playerData.OptionDatas[i].grade;
                newData.value = playerData.OptionDatas[i].value;
                newData.isLock = playerData.OptionDatas[i].isLock;
                optionDatas.Add(newData);
            }
            optionList.UpdateList(optionDatas);
        }

        // Knight Parts
        if (playerData.KnightParts != null && playerData.KnightParts.Length >= 3)
        {
            // This path needs at least three KnightParts entries; with fewer, the else branch
            // below shows every placeholder. Here each slot with an id above 0 is filled, and any
            // other slot shows its part type's placeholder.
            if (playerData.KnightParts[0] != null && playerData.KnightParts[0].id > 0)
                knightPartsHelmet.SetData(new KnightPartsList.Data(playerData.KnightParts[0]));
            else
                knightPartsHelmet.SetNoneType(Chart.KnightPartsType.Helmet);

            if (playerData.KnightParts[1] != null && playerData.KnightParts[1].id > 0)
                knightPartsArmor.SetData(new KnightPartsList.Data(playerData.KnightParts[1]));
            else
                knightPartsArmor.SetNoneType(Chart.KnightPartsType.Armor);

            if (playerData.KnightParts[2] != null && playerData.KnightParts[2].id > 0)
                knightPartsGuntlet.SetData(new KnightPartsList.Data(playerData.KnightParts[2]));
            else
                knightPartsGuntlet.SetNoneType(Chart.KnightPartsType.Guntlet);
        }
        else
        {
            knightPartsHelmet.SetNoneType(Chart.KnightPartsType.Helmet);
            knightPartsArmor.SetNoneType(Chart.KnightPartsType.Armor);
            knightPartsGuntlet.SetNoneType(Chart.KnightPartsType.Guntlet);
        }
    }

    /// <summary>
    /// Returns the override when it has a value and the stored score otherwise: stored 1200 with
    /// override 1500 gives 1500, and with null it gives 1200. Being public and static, it can be
    /// called without an open popup.
    /// </summary>
    public static double ResolveBattleScore(double storedBattleScore, double? authoritativeBattleScore)
    {
        return authoritativeBattleScore ?? storedBattleScore;
    }

    /// <summary>
    /// Same rule for the rank: stored 40 with override 7 gives 7, and with null it gives 40.
    /// </summary>
    public static int ResolveBattleScoreRank(int storedBattleScoreRank, int? authoritativeBattleScoreRank)
    {
        return authoritativeBattleScoreRank ?? storedBattleScoreRank;
    }

    /// <summary>
    /// Returns every widget to its empty state so SetData only has to fill what the new player has.
    /// Sections that SetData skips, such as skills and options for a player who has none, rely on
    /// this step to drop the previous player's entries.
    /// </summary>
    void ResetView()
    {
        Crow.Guild.GuildNickname.Clear(nicknameText);
        nicknameText.text = string.Empty;
        battleScoreText.text = "0";
        rankingText.text = string.Empty;
        stageText.text = string.Empty;
        skeleton.SetSkin(0, 0, 0, 0, 0, 0);

        weapon.gameObject.SetActive(false);
        core.gameObject.SetActive(false);
        ring.gameObject.SetActive(false);
        spirit.gameObject.SetActive(false);

        weaponCostume.gameObject.SetActive(false);
        headCostume.gameObject.SetActive(false);
        bodyCostume.gameObject.SetActive(false);

        skillSetList.UpdateList(new SkillList.Data[0]);
        optionList.UpdateList(new List<GrowthOptionList.Data>());
        knightPartsHelmet.SetNoneType(Chart.KnightPartsType.Helmet);
        knightPartsArmor.SetNoneType(Chart.KnightPartsType.Armor);
        knightPartsGuntlet.SetNoneType(Chart.KnightPartsType.Guntlet);
    }
}
