/*
 * Gathers coupon eligibility, 'new' badge tracking, idle rank damage rewards, a routine that
 * raises all progress to its maximum, cost grants and costume list handling for DataManager. Data
 * comes from chart tables (GetChart) and user tables (GetTable or userDatas) and is turned into
 * view data such as CostumeList.Data. Costume lists are cached per part and rebuilt only when
 * empty or when isUpdate is true. Costume upgrades change the user table first, then refresh the
 * costume entry with UpdateCostumeData, then copy level and limit into the equipped snapshot in
 * PlayerData. CheatMaxLevel writes maximum values, clears the cached lists, calls their getters
 * again and finishes with a battle score update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// Categories 0 and 1 are always open; any higher category N opens only when the last entry of
    /// category N-1 is complete. For example, category 3 checks the last pass entry of category 2.
    /// </summary>
    public bool IsUnlockPass(Chart.PassType passType, int category)
    {
        if (category == 1 || category == 0)
            return true;

        return GetPassListData(passType, category - 1).Last().complete;
    }

    /// <summary>
    /// Builds the list of coupons to show. It filters only on end date and claim history; start
    /// date, reward shape and unlock conditions are checked in CanClaimCoupon. Returns an empty
    /// list when the chart or history is missing or history does not allow claims.
    /// </summary>
    public List<Chart.CouponInfo> GetCouponDatas()
    {
        var coupons = GetChart<Chart.CouponTable>("Coupon");
        var result  = new List<Chart.CouponInfo>();
        var history = GetTable<User.RewardHistoryData>("MailCouponHistory");

        if (coupons?.rows == null || history == null || !history.CanClaimCoupons)
            return result;

        for (int i = 0; i < coupons.rows.Length; i++)
        {
            var endDate = coupons.rows[i].Coupon_End_Date.ToDateTime();
            // The comparison is strict, so a coupon whose end equals the current ACManager time is
            // left out.
            if (endDate.Ticks > Singleton<ACManager>.Instance.dateTime.Ticks && !history.IsRewardCoupon(coupons.rows[i].Coupon_Id))
                result.Add(coupons.rows[i]);
        }

        return result;
    }

    /// <summary>
    /// Full claim check for one coupon id. The out value can stay set even when the result is false
    /// (after a failed date, reward or unlock check), so callers must rely on the return value and
    /// not on coupon being non-null.
    /// </summary>
    public bool CanClaimCoupon(int couponId, DateTime now, out Chart.CouponInfo coupon)
    {
        coupon = null;
        var history = GetTable<User.RewardHistoryData>("MailCouponHistory");
        var coupons = GetChart<Chart.CouponTable>("Coupon")?.rows;

        // Ids of zero or less, a missing history, a closed claim state or an already rewarded id
        // fail before the chart is searched.
        if (couponId <= 0 || history == null || !history.CanClaimCoupons || history.IsRewardCoupon(couponId) || coupons == null)
            return false;

        // The id must match exactly one row. If a second row with the same id is found, coupon is
        // reset to null and the claim fails.
        foreach (var c in coupons)
        {
            if (c == null || c.Coupon_Id != couponId)
                continue;
            if (coupon != null)
            {
                coupon = null;
                return false;
            }
            coupon = c;
        }
        if (coupon == null)
            return false;

        DateTime start, end;
        // Dates are parsed with the invariant culture and the window is half-open: a claim at
        // exactly start passes, one at exactly end fails. Reward arrays must be non-empty and of
        // equal length so each type has a value.
        if (!DateTime.TryParse(coupon.Coupon_Start_Date, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out start)
            || !DateTime.TryParse(coupon.Coupon_End_Date, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out end)
            || now < start || now >= end
            || coupon.Reward_Type == null || coupon.Reward_Value == null
            || coupon.Reward_Type.Length == 0 || coupon.Reward_Type.Length != coupon.Reward_Value.Length)
            return false;

        // Every reward must have a finite positive value and a cost type that is defined and not
        // None; one bad pair rejects the whole coupon.
        for (int i = 0; i < coupon.Reward_Value.Length; i++)
        {
            double value = coupon.Reward_Value[i];
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0d
                || coupon.Reward_Type[i] == Chart.CostType.None
                || !Enum.IsDefined(typeof(Chart.CostType), coupon.Reward_Type[i]))
                return false;
        }

        // The last gate is the coupon's own unlock condition, checked through IsUnlock with
        // Open_Type and Open_Value.
        return IsUnlock(coupon.Open_Type, coupon.Open_Value);
    }

    /// <summary>
    /// Each badge kind has its own PlayerPrefs key holding the ids already seen.
    /// </summary>
    public bool IsNewEquip(int id)       { return IsNew("NEW_EQUIPMENT", id.ToString()); }
    public void DeleteNewEquip(int id)   { DeleteNew("NEW_EQUIPMENT", id.ToString()); }
    public bool IsNewAvatar(int id)      { return IsNew("NEW_AVATAR", id.ToString()); }
    public void DeleteNewAvatar(int id)  { DeleteNew("NEW_AVATAR", id.ToString()); }
    public bool IsNewSkill(int id)       { return IsNew("NEW_SKILL", id.ToString()); }
    public void DeleteNewSkill(int id)   { DeleteNew("NEW_SKILL", id.ToString()); }
    /// <summary>
    /// Costume ids are combined with the part name, so id 5 on Head is stored as "5Head" and the
    /// same id on another part keeps its own badge.
    /// </summary>
    public bool IsNewCostume(int id, Chart.CostumeParts parts) { return IsNew("NEW_COSTUME", id.ToString() + parts.ToString()); }
    public void DeleteNewCostume(int id, Chart.CostumeParts parts) { DeleteNew("NEW_COSTUME", id.ToString() + parts.ToString()); }

    /// <summary>
    /// Default items from the const table never show as new. Otherwise an id is new until it is
    /// listed under the key; a key that was never written makes every id new.
    /// </summary>
    public bool IsNew(string key, string id)
    {
        switch (key)
        {
            case "NEW_EQUIPMENT":
                if(id == GetConstValue("Default_Weapon").ToString() || id == GetConstValue("Default_Core").ToString()) return false;
                break;
            case "NEW_AVATAR":
                if (id == GetConstValue("Default_Avatar").ToString()) return false;
                break;
            case "NEW_SKILL":
                if (id == GetConstValue("Default_Skill").ToString()) return false;
                break;
        }

        if (!PlayerPrefs.HasKey(key)) return true;
        // GetNewArray cannot return null here because the key was checked on the line above.
        return !GetNewArray(key).Contains(id.ToString());
    }

    /// <summary>
    /// The stored value is a '|' separated list of ids; a missing key gives null, not an empty
    /// array.
    /// </summary>
    public string[] GetNewArray(string key)
    {
        if (!PlayerPrefs.HasKey(key)) return null;
        return PlayerPrefs.GetString(key).Split('|');
    }

    /// <summary>
    /// Marks an id as seen by appending it. Duplicates are not filtered, so calling twice stores
    /// "3|3", which IsNew handles because it only tests membership.
    /// </summary>
    public void DeleteNew(string key, string id)
    {
        if (!PlayerPrefs.HasKey(key))
        {
            PlayerPrefs.SetString(key, id);
            return;
        }

        var values = PlayerPrefs.GetString(key);
        PlayerPrefs.SetString(key, values + '|' + id);
    }

    public double GetIdleRankDamage()
    {
        var table = (User.RankData)userDatas["RankData"];
        return table.GetCurrentIdleRankScore();
    }

    /// <summary>
    /// Builds one entry per IdleRankStage row, using only the first reward type and value of each
    /// row. Rewards are claimed in order: a row counts as received when the stored claimed index
    /// reaches its idx, and it is rewardable only when achieved and it is the next index after the
    /// last claimed one.
    /// </summary>
    public List<IdleRankDamageRewardList.Data> GetIdleRankDamageRewardDatas()
    {
        var result = new List<IdleRankDamageRewardList.Data>();
        var chart = GetChart<Chart.StageTable>("IdleRankStage");
        var user = GetTable<User.StageData>("StageData");

        for (int i = 0; i < chart.rows.Length; i++)
        {
            var data = new IdleRankDamageRewardList.Data();
            data.idx = chart.rows[i].Idx;
            data.damage = chart.rows[i].Damage_Sum_Value;
            data.rewardData = new CostItem.Data();
            data.rewardData.type = CostItem.Type.COST;
            data.rewardData.costType = chart.rows[i].Reward_Type[0];
            data.rewardData.amount = chart.rows[i].Reward_Value[0];
            data.isReceive = user.IdleRankDamageRewardedIdx >= data.idx;
            data.isAchieve = user.IdleRankDamage >= chart.rows[i].Damage_Sum_Value;
            // For example, with claimed index 2 and damage 1500, a row with idx 3 and threshold
            // 1000 is rewardable, while idx 4 is not, even if its threshold is also met.
            data.isRewardable = data.isAchieve && (user.IdleRankDamageRewardedIdx + 1 == data.idx);
            result.Add(data);
        }

        return result;
    }

    /// <summary>
    /// Stores idx as the highest claimed index without checking order, so callers are expected to
    /// pass only an entry marked rewardable.
    /// </summary>
    public void RewardIdleRankDamage(int idx)
    {
        var user = GetTable<User.StageData>("StageData");
        user.IdleRankDamageRewardedIdx = idx;
        user.SaveData(false, true);
    }

    /// <summary>
    /// Raises every growth, equipment, pet, avatar, skill, costume, high stat, periodic bonus and
    /// artifact entry to the maximum found in its chart. After each group the cached list is
    /// cleared and its getter is called again.
    /// </summary>
    public void CheatMaxLevel()
    {
        // Growth
        var growthList = GetGrowthLevelupDatas();
        var growthUser = GetTable<User.GrowthLevelData>("GrwothData");
        for (int i = 0; i < growthList.Count; i++)
            growthUser.SetLevel(growthList[i].id, growthList[i].info.Max_Stat_Level_Count);

        var upgradeList = GetGrowthUpgradeDatas();
        var upgradeUser = GetTable<User.GrowthUpgradeData>("GrowthLevelData");
        for (int i = 0; i < upgradeList.Count; i++)
            upgradeUser.SetLevel(upgradeList[i].id, upgradeList[i].info.Max_Stat_Level_Step.Last());

        var runeList = GetGrowthRuneDatas();
        var runeUser = GetTable<User.GrowthRuneData>("TreasureData");
        for (int i = 0; i < runeList.Count; i++)
            runeUser.SetLevel(runeList[i].id, runeList[i].info.Treasure_Max_Level);

        // Equipment
        var weaponDatas = GetEquipmentListDatas(EquipmentList.Type.Weapon);
        var weaponUser = GetTable<User.EquipmentData>("WeaponData");
        var weaponTable = GetChart<Chart.WeaponTable>("Weapon");

        for (int i = 0; i < weaponDatas.Count; i++)
        {
            var infos = weaponTable.rows
                .Where(x => x.WeaponTable_Id == weaponDatas[i].id)
                .ToArray();

            // One id can have several chart rows; the highest Max_Level and the highest Limit are
            // taken separately across them.
            int maxLevel = infos.Max(x => x.Max_Level);
            int maxLimit = infos.Max(x => x.Limit);

            weaponUser.SetLimit(weaponDatas[i].id, maxLimit);
            weaponUser.SetLevel(weaponDatas[i].id, maxLevel);
        }
        weaponList.Clear();

        var coreDatas = GetEquipmentListDatas(EquipmentList.Type.Core);
        var coreUser = GetTable<User.EquipmentData>("CoreData");
        var coreTable = GetChart<Chart.CoreTable>("Core");

        for (int i = 0; i < coreDatas.Count; i++)
        {
            var infos = coreTable.rows
                .Where(x => x.CoreTable_Id == coreDatas[i].id)
                .ToArray();

            // Core ids that have no chart row are skipped.
            if (infos == null || infos.Length == 0)
                continue;

            int maxLevel = infos.Max(x => x.Max_Level);
            int maxLimit = infos.Max(x => x.Limit);

            coreUser.SetLimit(coreDatas[i].id, maxLimit);
            coreUser.SetLevel(coreDatas[i].id, maxLevel);
        }
        coreList.Clear();

        var ringDatas = GetEquipmentListDatas(EquipmentList.Type.Ring);
        var ringUser = GetTable<User.EquipmentData>("RingData");
        var ringTable = GetChart<Chart.RingTable>("Ring");

        for (int i = 0; i < ringDatas.Count; i++)
        {
            var infos = ringTable.rows
                .Where(x => x.RingTable_Id == ringDatas[i].id)
                .ToArray();

            int maxLevel = infos.Max(x => x.Max_Level);
            int maxLimit = infos.Max(x => x.Limit);

            ringUser.SetLimit(ringDatas[i].id, maxLimit);
            ringUser.SetLevel(ringDatas[i].id, maxLevel);
        }
        ringList.Clear();

        // Calls the equipment getters again after the three lists were cleared.
        GetEquipmentListDatas(EquipmentList.Type.Weapon);
        GetEquipmentListDatas(EquipmentList.Type.Core);
        GetEquipmentListDatas(EquipmentList.Type.Ring);

        var spiritList = GetPetListDatas();
        var spiritUser = GetTable<User.PetData>("FlameData");
        for (int i = 0; i < spiritList.Count; i++)
            spiritUser.SetLevel(spiritList[i].id, spiritList[i].info.Max_Level);

        this.spiritList.Clear();
        GetPetListDatas();

        Debug.Log("CheatMaxLevel");

        // Avatar
        var avatarList = GetAvatarDatas();
        var avatarUser = GetTable<User.AvatarData>("AvatarData");
        for (int i = 0; i < avatarList.Count; i++)
            avatarUser.SetLimitLevel(avatarList[i].id, avatarList[i].infos.Max(x => x.Upgrade_Step), avatarList[i].infos.Max(x => x.Limit_Upgrade_Level));

        this.avatarList.Clear();
        GetAvatarDatas();

        // Skill
        var skillList = GetSkillListDatas();
        var skillUser = GetTable<User.SkillData>("SkillData");
        var skillTable = GetChart<Chart.SkillTable>("Skill");

        for (int i = 0; i < skillList.Count; i++)
        {
            var targets = skillTable.rows.Where(x => x.Skill_Id == skillList[i].id).ToArray();

            skillUser.SetLimitLevel(skillList[i].id, targets.Max(x => x.Limit), targets.Max(x => x.Max_Level));
        }
        this.skillList.Clear();
        GetSkillListDatas();

        // Costume
        var costumeUser = GetTable<User.EquipmentData>("CostumeData");

        // Costume parts share one user table; each part's list supplies the ids and max limits.
        CheatMaxEquipment(GetCostumeListDatas(Chart.CostumeParts.Weapon), costumeUser);
        CheatMaxEquipment(GetCostumeListDatas(Chart.CostumeParts.Head), costumeUser);
        CheatMaxEquipment(GetCostumeListDatas(Chart.CostumeParts.Body), costumeUser);

        // isUpdate forces the cached costume lists to be rebuilt from the new levels.
        GetCostumeListDatas(Chart.CostumeParts.Weapon, true);
        GetCostumeListDatas(Chart.CostumeParts.Head, true);
        GetCostumeListDatas(Chart.CostumeParts.Body, true);

        // High
        var high = GetChart<Chart.HighLevelTable>("HighStatGrow");
        var highUser = GetTable<User.GrowthHighData>("GrowthHighData");
        for (int i = 0; i < high.rows.Length; i++)
            highUser.SetLevel(high.rows[i].HighStatGrowTable_Id, high.rows[i].Max_Stat_Level_Count);

        // Periodic
        var periodUser = GetTable<User.PeriodData>("PeriodicData");
        var periodTable = GetChart<Chart.SkillBonusTable>("SkillBonus");
        for (int i = 0; i < periodTable.rows.Length; i++)
            periodUser.SkillBonus.SingleOrDefault(x => x.id == periodTable.rows[i].SkillBonusTable_Id).level = periodTable.rows[i].Max_Level;

        skillBonusList.Clear();
        GetSkillBonusInfos();

        // Artifact
        var auser = GetTable<User.ArtifactData>("ArtifactData");
        var atable = GetChart<Chart.ArtifactTable>("Artifact");
        for (int i = 0; i < atable.rows.Length; i++)
        {
            auser.SetLevel(atable.rows[i].ArtifactTable_Id, atable.rows[i].Max_Level_Count);
        }

        // Setting artifactDatas to null before GetArtifactDatas is the reset step for artifacts,
        // in place of Clear.
        artifactDatas = null;
        GetArtifactDatas();

        // The battle score is updated last, after every level change above.
        Singleton<StatusManager>.Instance.UpdateBattleScore();
    }

    /// <summary>
    /// For each costume, finds the chart row for its id at its max limit, then sets the level to
    /// that row's Max_Level and the limit to the max.
    /// </summary>
    void CheatMaxEquipment(List<CostumeList.Data> costumeList, User.EquipmentData userData)
    {
        for (int i = 0; i < costumeList.Count; i++)
        {
            var info = GetChart<Chart.CostumeTable>("Costume").rows.SingleOrDefault(x => x.CostumeTable_Id == costumeList[i].id && x.Limit == costumeList[i].maxLimit);
            userData.SetLevel(costumeList[i].id, info.Max_Level);
            userData.SetLimit(costumeList[i].id, costumeList[i].maxLimit);
        }
    }

    /// <summary>
    /// Lists every persisted cost type except those whose int value is in costExcept, each with the
    /// player's current amount.
    /// </summary>
    public List<CostItem.Data> GetCurrentCostData()
    {
        var result = new List<CostItem.Data>();
        var costTypes = Chart.PersistedCostTypes().ToArray();
        for (int i = 0; i < costTypes.Length; i++)
        {
            var costType = (Chart.CostType)costTypes.GetValue(i);
            if (!costExcept.Contains((int)costType))
            {
                var costdata = new CostItem.Data();
                costdata.type = CostItem.Type.COST;
                costdata.costType = costType;
                costdata.amount = GetCurrentCost(costdata.costType);

                result.Add(costdata);
            }
        }
        return result;
    }

    /// <summary>
    /// Routes a granted cost: Exp goes to player experience, treasure image types go to rune
    /// counts, everything else to CoinData.
    /// </summary>
    public void SetCostData(CostItem.Data data)
    {
        Debug.Log("SetCostData  " + data.type.ToString() + " | " + data.costType.ToString());

        switch (data.costType)
        {
            case Chart.CostType.Exp:
                CostType_Exp(data);
                break;

            // Each Treasure_Res_Image type passes the rune id written in its own name.
            case Chart.CostType.Treasure_Res_Image_10100: CostType_Rune(10100, data); break;
            case Chart.CostType.Treasure_Res_Image_10200: CostType_Rune(10200, data); break;
            case Chart.CostType.Treasure_Res_Image_10300: CostType_Rune(10300, data); break;
            case Chart.CostType.Treasure_Res_Image_10400: CostType_Rune(10400, data); break;
            case Chart.CostType.Treasure_Res_Image_10500: CostType_Rune(10500, data); break;
            case Chart.CostType.Treasure_Res_Image_10600: CostType_Rune(10600, data); break;
            case Chart.CostType.Treasure_Res_Image_10700: CostType_Rune(10700, data); break;
            case Chart.CostType.Treasure_Res_Image_10800: CostType_Rune(10800, data); break;
            case Chart.CostType.Treasure_Res_Image_10900: CostType_Rune(10900, data); break;
            case Chart.CostType.Treasure_Res_Image_11000: CostType_Rune(11000, data); break;
            case Chart.CostType.Treasure_Res_Image_11100: CostType_Rune(11100, data); break;
            case Chart.CostType.Treasure_Res_Image_11200: CostType_Rune(11200, data); break;
            case Chart.CostType.Treasure_Res_Image_11300: CostType_Rune(11300, data); break;
            case Chart.CostType.Treasure_Res_Image_11400: CostType_Rune(11400, data); break;
            case Chart.CostType.Treasure_Res_Image_11500: CostType_Rune(11500, data); break;
            case Chart.CostType.Treasure_Res_Image_11600: CostType_Rune(11600, data); break;

            default:
                CostType_Default(data);
                break;
        }
    }

    /// <summary>
    /// After experience is charged, UpdatePlayerLevel runs so any level gained takes effect.
    /// </summary>
    void CostType_Exp(CostItem.Data data)
    {
        var playerData = (User.PlayerData)userDatas["PlayerData"];
        playerData.ChargeExp(data.amount);
        UpdatePlayerLevel();
    }

    void CostType_Rune(int runeId, CostItem.Data data)
    {
        var user = (User.GrowthRuneData)userDatas["TreasureData"];
        user.SetRuneCount(runeId, data.amount);
    }

    /// <summary>
    /// The odd event coins 1 to 13 also charge event points, with indices 1 to 7 in order
    /// (EventCoin_1 gives 1, EventCoin_7 gives 4, EventCoin_13 gives 7).
    /// </summary>
    void CostType_Default(CostItem.Data data)
    {
        if (data.costType == Chart.CostType.EventCoin_1 ||
            data.costType == Chart.CostType.EventCoin_3 ||
            data.costType == Chart.CostType.EventCoin_5 ||
            data.costType == Chart.CostType.EventCoin_7 ||
            data.costType == Chart.CostType.EventCoin_9 ||
            data.costType == Chart.CostType.EventCoin_11 ||
            data.costType == Chart.CostType.EventCoin_13)
        {
            int eventType = data.costType == Chart.CostType.EventCoin_1 ? 1 :
                            data.costType == Chart.CostType.EventCoin_3 ? 2 :
                            data.costType == Chart.CostType.EventCoin_5 ? 3 :
                            data.costType == Chart.CostType.EventCoin_7 ? 4 :
                            (data.costType == Chart.CostType.EventCoin_9 ? 5 :
                            (data.costType == Chart.CostType.EventCoin_11 ? 6 : 7));
            ChargeEventPoint(eventType, data.amount);
        }

        // Every cost type that reaches this method, event coins included, is also written to
        // CoinData.
        var user = (User.CoinData)userDatas["CoinData"];
        user.SetValue(data.costType, data.amount);
    }

    /// <summary>
    /// Keeps a limit within 0 to maxLimit and returns 0 when maxLimit is negative. For example,
    /// limit 5 with max 3 gives 3, and limit -1 gives 0.
    /// </summary>
    static int ClampCostumeLimit(int limit, int maxLimit)
    {
        if (maxLimit < 0)
            return 0;

        if (limit < 0)
            return 0;

        return limit > maxLimit ? maxLimit : limit;
    }

    /// <summary>
    /// Returns the cached list for the part when it has entries and isUpdate is false; otherwise
    /// clears it in place and rebuilds it. The same list object is returned each time, so a rebuild
    /// changes lists callers already hold. A part outside Weapon, Head and Body caches nothing and
    /// returns null.
    /// </summary>
    public List<CostumeList.Data> GetCostumeListDatas(Chart.CostumeParts parts, bool isUpdate = false)
    {
        switch (parts)
        {
            case Chart.CostumeParts.Weapon:
                {
                    if (costumeDatasWeapon.Count > 0 && !isUpdate)
                        return costumeDatasWeapon;

                    costumeDatasWeapon.Clear();
                }
                break;

            case Chart.CostumeParts.Head:
                {
                    if (costumeDatasHead.Count > 0 && !isUpdate)
                        return costumeDatasHead;

                    costumeDatasHead.Clear();
                }
                break;

            case Chart.CostumeParts.Body:
                {
                    if (costumeDatasBody.Count > 0 && !isUpdate)
                        return costumeDatasBody;

                    costumeDatasBody.Clear();
                }
                break;
        }

        var userData = GetTable<User.EquipmentData>("CostumeData");
        var userData2 = GetTable<User.PlayerData>("PlayerData");

        var ids = GetCostumeIds(parts);
        for (int i = 0; i < ids.Length; i++)
        {
            var data = new CostumeList.Data();
            data.id = ids[i];
            data.parts = parts;
            data.level = userData.GetLevel(data.id);
            data.count = (int)userData.GetCount(data.id);
            data.maxLimit = GetCostumeMaxLimit(data.id);
            // The stored limit is clamped before it selects the chart row, so a stored value above
            // the chart maximum still finds a row.
            data.limit = ClampCostumeLimit(userData.GetLimit(data.id), data.maxLimit);
            data.info = GetCostumeRow(data.id, data.limit);

            // The const key is formatted with the grade and the next limit step, so needLimitCount
            // is what the next limit-up costs. At limit 0 the key uses step 1.
            var limitKey = string.Format(CostumeLimitFormat, data.info.Grade, data.limit + 1);
            data.needLimitCount = (int)GetConstValue(limitKey);

            // Equipped means PlayerData's costume id for this part matches the entry.
            data.isEquip = userData2.GetEquipCostumeId(parts) == data.id;
            data.stat = data.GetStat(data.level);

            switch(parts)
            {
                case Chart.CostumeParts.Weapon: costumeDatasWeapon.Add(data); break;
                case Chart.CostumeParts.Head: costumeDatasHead.Add(data); break;
                case Chart.CostumeParts.Body: costumeDatasBody.Add(data); break;
            }
        }

        switch (parts)
        {
            case Chart.CostumeParts.Weapon: return costumeDatasWeapon;
            case Chart.CostumeParts.Head: return costumeDatasHead;
            case Chart.CostumeParts.Body: return costumeDatasBody;
        }

        return null;
    }

    /// <summary>
    /// Rewrites the entry returned by GetCostumeData with the same steps as the list builder. parts
    /// is not reset here, so it must already be set on that entry.
    /// </summary>
    public CostumeList.Data UpdateCostumeData(int id)
    {
        var data = GetCostumeData(id);

        data.id = id;
        data.level = GetTable<User.EquipmentData>("CostumeData").GetLevel(data.id);
        data.count = (int)GetTable<User.EquipmentData>("CostumeData").GetCount(data.id);
        data.maxLimit = GetCostumeMaxLimit(data.id);
        data.limit = ClampCostumeLimit(GetTable<User.EquipmentData>("CostumeData").GetLimit(data.id), data.maxLimit);
        data.info = GetCostumeRow(data.id, data.limit);
        var limitKey = string.Format(CostumeLimitFormat, data.info.Grade, data.limit + 1);
        data.needLimitCount = (int)GetConstValue(limitKey);
        data.isEquip = GetTable<User.PlayerData>("PlayerData").GetEquipCostumeId(data.parts) == id;
        data.stat = data.GetStat(data.level);

        return data;
    }

    /// <summary>
    /// Equips through PlayerData, then mirrors the change in the cached list: choosing the equipped
    /// costume turns its flag off, and choosing another clears the old flag and sets the new one.
    /// The id must be in the part's list.
    /// </summary>
    public void EquipCostume(int id, Chart.CostumeParts parts)
    {
        var playerData = GetTable<User.PlayerData>("PlayerData");
        playerData.EquipCostume(id, parts);

        var datas = GetCostumeListDatas(parts);
        if (datas.SingleOrDefault(x => x.id == id).isEquip)
        {
            datas.SingleOrDefault(x => x.id == id).isEquip = false;
        }
        else
        {
            if (datas.Exists(x => x.isEquip))
                datas.SingleOrDefault(x => x.isEquip == true).isEquip = false;

            datas.SingleOrDefault(x => x.id == id).isEquip = true;
        }

        var backendManager = Singleton<BackendManager>.Instance;
        // Sends the changed tables through BackendManager after the local state is updated.
        backendManager.TransactionTable(true);
    }

    /// <summary>
    /// The level is raised in the user table first, so UpdateCostumeData reads the new level before
    /// it is synced.
    /// </summary>
    public CostumeList.Data LevelupCostume(int id)
    {
        var userData = GetTable<User.EquipmentData>("CostumeData");
        userData.Levelup(id);

        var data = UpdateCostumeData(id);

        return SyncEquippedCostumeSnapshot(data);
    }

    /// <summary>
    /// Copies the new level and limit into PlayerData's equipped slot when that slot holds this
    /// costume. The slot is the part value minus one, so a part with value 1 uses slot 0.
    /// PlayerData is saved only when something changed.
    /// </summary>
    private CostumeList.Data SyncEquippedCostumeSnapshot(CostumeList.Data costume)
    {
        if (costume == null || costume.parts == Chart.CostumeParts.None)
            return costume;

        var playerData = GetTable<User.PlayerData>("PlayerData");
        int equipmentIndex = (int)costume.parts - 1;
        if (playerData?.CostumeEquipments == null || equipmentIndex < 0 || equipmentIndex >= playerData.CostumeEquipments.Length)
            return costume;
        var equipmentData = playerData.CostumeEquipments[equipmentIndex];

        if (equipmentData == null || equipmentData.id != costume.id)
            return costume;

        if (equipmentData.level == costume.level && equipmentData.limit == costume.limit)
            return costume;

        equipmentData.level = costume.level;
        equipmentData.limit = costume.limit;
        playerData.SaveData(false, true);
        return costume;
    }

    /// <summary>
    /// Spends needCount copies through Use and raises the limit only when that succeeds. A failed
    /// spend returns null, so callers can tell it apart from a refreshed entry.
    /// </summary>
    public CostumeList.Data LimitupCostume(int id, int needCount)
    {
        var userData = GetTable<User.EquipmentData>("CostumeData");

        if (userData.Use(id, needCount))
        {
            userData.LimitUp(id);

            var data = UpdateCostumeData(id);

            return SyncEquippedCostumeSnapshot(data);
        }
        else
        {
            return null;
        }
    }
}
