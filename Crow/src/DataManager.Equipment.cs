/*
 * Builds the cached weapon, core and ring entries (EquipmentList.Data) from chart rows plus the
 * user's stored equipment tables, and applies equip, level-up, limit-up and compose actions to
 * them. Each action first changes the User.EquipmentData table in userDatas, updates mission
 * counters, and then calls UpdateEquipmentData so the cached entry in weaponList, coreList or
 * ringList is rebuilt from the new stored values. Weapon and core entries that share a
 * Set_Group_Id read each other's level and limit, so rebuilding one also rebuilds its partners.
 * The obtainable-grade constant caps both the obtainable list and the compose target, and three
 * helpers roll random equipment, spirit or costume data.
 */
using System.Collections.Generic;
using System;
using DG.Tweening;
using static Chart;
using User;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;
using UnityEngine;
using System.Linq;
using UniRx;

public partial class DataManager : Singleton<DataManager>
{

    // 현재 버전에서 보유 가능한 장비의 최대 등급.
    // 상수표 "Equipment_Max_Obtainable_Grade" 값을 반환한다.
    // 0 은 제한 없음.
    public int GetMaxObtainableEquipmentGrade()
    {
        // The constant is cast to int, so any fractional part in the table value is dropped.
        return (int)GetConstValue("Equipment_Max_Obtainable_Grade");
    }

    // 드랍/조합 후보 생성에서 사용하는 보유 가능 장비 목록. limitInfo.Grade 가 보유 가능 최대 등급을 넘는 장비를 습득 가능에서 제외한다.
    public List<EquipmentList.Data> GetObtainableEquipmentListDatas(EquipmentList.Type type)
    {
        List<EquipmentList.Data> resultDatas = GetEquipmentListDatas(type);
        if (resultDatas == null)
        {
            return null;
        }

        int maxGrade = GetMaxObtainableEquipmentGrade();
        // Negative values take this branch too, so any value at or below zero means no cap.
        if (maxGrade <= 0)
        {
            // With no cap this returns the list object from GetEquipmentListDatas itself, while
            // the filtered path below builds a new List.
            return resultDatas;
        }

        // Example: with maxGrade 3, entries whose current limit row has Grade 1 to 3 are kept and
        // Grade 4 or higher is dropped.
        return resultDatas.Where(x => x.limitInfo.Grade <= maxGrade).ToList();
    }

    public User.PlayerData.EquipmentData GetRandomEquipmentData(EquipmentList.Type type)
    {
        // Only entries with level above zero are candidates. If none qualify the array is empty,
        // Range(0, 0) returns 0, and the index on the next lines throws.
        EquipmentList.Data[] datas = GetEquipmentListDatas(type).Where(x => x.level > 0).ToArray();
        User.PlayerData.EquipmentData resultData = new User.PlayerData.EquipmentData();
        // UnityEngine.Random.Range with int arguments excludes the upper bound, so every index
        // from 0 to Length-1 can be picked.
        EquipmentList.Data data = datas[UnityEngine.Random.Range(0, datas.Length)];
        resultData.id = data.id;
        resultData.level = data.level;
        // Level and limit are copied from the chosen cached entry, so the result mirrors that
        // entry's current state.
        resultData.limit = data.limit;
        return resultData;
    }



    public User.PlayerData.EquipmentData GetRandomSpiritData()
    {
        // Pet entries are filtered the same way, by level above zero. The returned data sets only
        // id and level, and limit keeps its default.
        PetList.Data[] datas = GetPetListDatas().Where(x => x.level > 0).ToArray();
        PetList.Data data = datas[UnityEngine.Random.Range(0, datas.Length)];
        User.PlayerData.EquipmentData newSpiritDate = new User.PlayerData.EquipmentData()
        {
            id = data.id,
            level = data.level
        };

        return newSpiritDate;
    }

    public User.PlayerData.EquipmentData GetRandomCostume(CostumeParts parts)
    {
        // Costumes are not filtered by level, and the result always has level 1 and limit 1. An
        // empty list makes the index throw.
        List<CostumeList.Data> datas = GetCostumeListDatas(parts);
        User.PlayerData.EquipmentData resultData = new User.PlayerData.EquipmentData();
        CostumeList.Data data = datas[UnityEngine.Random.Range(0, datas.Count)];
        resultData.id = data.id;
        resultData.level = 1;
        resultData.limit = 1;
        return resultData;
    }


    #region DATAMANAGER 장비

    //-----------------------------------------------------------------------------------------------------

    public EquipmentList.Data UpdateEquipmentData(EquipmentList.Type type, int id)
    {
        StatusManager.InvalidateIfPresent();
        // The entry for the requested id is rebuilt first, because the set-group check below reads
        // its freshly chosen limitInfo.
        EquipmentList.Data updatedData = RebuildEquipmentData(type, id);

        // 세트 그룹(무기/코어) 장비는 동일 그룹의 상대 장비 상세 정보(
        // weaponData/coreData)가 intensifySeed를 공유하므로 연쇄 갱신한다.
        if ((type == EquipmentList.Type.Weapon || type == EquipmentList.Type.Core)
            && updatedData.limitInfo.Set_Group_Id > 0)
        {
            // Weapon pairs with core and core pairs with weapon. The loop walks the partner type's
            // cached list.
            EquipmentList.Type oppositeType = type == EquipmentList.Type.Weapon ? EquipmentList.Type.Core : EquipmentList.Type.Weapon;
            List<EquipmentList.Data> oppositeList = type == EquipmentList.Type.Weapon ? coreList : weaponList;
            for (int i = 0; i < oppositeList.Count; i++)
            {
                EquipmentList.Data oppositeData = oppositeList[i];
                if (oppositeData.limitInfo != null
                    && oppositeData.limitInfo.Set_Group_Id == updatedData.limitInfo.Set_Group_Id)
                {
                    // Assignment by index inside the rebuild keeps oppositeList.Count unchanged,
                    // so the loop is not disturbed. The rebuilt partner entries are not returned.
                    RebuildEquipmentData(oppositeType, oppositeData.id);
                }
            }
        }
        return updatedData;
    }

    private EquipmentList.Data RebuildEquipmentData(EquipmentList.Type type, int id)
    {
        // Weapon and core share a branch because each needs the other's user table to compute the
        // set bonus info.
        if (type == EquipmentList.Type.Weapon || type == EquipmentList.Type.Core)
        {
            User.EquipmentData weaponUser = (User.EquipmentData)userDatas["WeaponData"];
            User.EquipmentData coreUser = (User.EquipmentData)userDatas["CoreData"];
            if (type == EquipmentList.Type.Weapon)
            {
                // Each chart row for this id is one limit stage. The rows are collected so the
                // stage that matches the stored limit can be picked.
                WeaponInfo[] weaponDatas = GetChart<Chart.WeaponTable>("Weapon").rows.Where(x => x.WeaponTable_Id == id).ToArray();
                EquipmentInfo[] current = weaponDatas;
                int maxLimit = current.Max(x => x.Limit);
                // A stored limit above the highest chart stage is written back down to that stage,
                // so the lookup on the next line can find a row.
                if (weaponUser.GetLimit(id) > maxLimit)
                {
                    weaponUser.SetLimit(id, maxLimit);
                }
                // SingleOrDefault expects exactly one row per limit value. It throws if two rows
                // share a limit and yields null if none match.
                EquipmentInfo limitInfo = current.SingleOrDefault(x => x.Limit == weaponUser.GetLimit(id));
                Chart.EquipmentInfo coreLimitInfo = null;
                // The count needed for the next limit-up is a constant keyed by grade and the next
                // limit. Example: Grade 2 at limit 0 formats the key with 2 and 1.
                int needLimitCount = (int)GetConstValue(string.Format(EquipmentLimitCountFormat, limitInfo.Grade, (limitInfo.Limit + 1)));
                // The partner core is the first core row in the same set group. First throws if
                // the group has no core row.
                int coreId = GetChart<Chart.CoreTable>("Core").rows.First(x => x.Set_Group_Id == limitInfo.Set_Group_Id).CoreTable_Id;
                int coreLev = coreUser.GetLevel(coreId);
                int coreLimit = coreUser.GetLimit(coreId);
                // Set info is filled only when both the weapon and its partner core are owned,
                // meaning level above zero. Otherwise setInfo stays null.
                if (coreLev > 0 && weaponUser.GetLevel(id) > 0)
                {
                    // The lower of the two limits is applied. Example: weapon limit 3 and core
                    // limit 1 give 1, which is looked up in the weapon's own rows for this id.
                    int applyCoreLimit = weaponUser.GetLimit(id) > coreLimit ? coreLimit : weaponUser.GetLimit(id);
                    coreLimitInfo = FindEquipmentInfo(EquipmentList.Type.Weapon, id, applyCoreLimit);
                }
                if (weaponList.Exists(x => x.id == id))
                {
                    EquipmentList.Data weponData = weaponList.SingleOrDefault(x => x.id == id);
                    int idx = weaponList.IndexOf(weponData);
                    // An existing entry is replaced at the same index, so list order stays stable
                    // for callers that hold indexes.
                    weaponList[idx] = new EquipmentList.Data(
                        type: type,
                        limitInfo: limitInfo,
                        maxLimit: maxLimit,
                        count: weaponUser.GetCount(id),
                        level: weaponUser.GetLevel(id),
                        limit: weaponUser.GetLimit(id),
                        needLimitCount: needLimitCount,
                        isEquip: (weaponUser.EquipmentId == id),
                        setInfo: coreLimitInfo
                        );
                    return weaponList[idx];
                }
                else
                {
                    EquipmentList.Data wepon = new EquipmentList.Data(
                        type: type,
                        limitInfo: limitInfo,
                        maxLimit: maxLimit,
                        count: weaponUser.GetCount(id),
                        level: weaponUser.GetLevel(id),
                        limit: weaponUser.GetLimit(id),
                        needLimitCount: needLimitCount,
                        isEquip: (weaponUser.EquipmentId == id),
                        setInfo: coreLimitInfo
                        );
                    // A first build for this id appends the entry to the cache.
                    weaponList.Add(wepon);
                    return wepon;
                }
            }
            else
            {
                CoreInfo[] coreData = GetChart<Chart.CoreTable>("Core").rows.Where(x => x.CoreTable_Id == id).ToArray();
                EquipmentInfo[] current = coreData;
                int maxLimit = current.Max(x => x.Limit);
                // Same clamp as the weapon branch, applied to the core's stored limit.
                if (coreUser.GetLimit(id) > maxLimit)
                {
                    coreUser.SetLimit(id, maxLimit);
                }
                EquipmentInfo limitInfo = current.SingleOrDefault(x => x.Limit == coreUser.GetLimit(id));
                Chart.EquipmentInfo weaponLimitInfo = null;
                // Takes the first weapon row in the set group. Indexing [0] throws if the group
                // has no weapon row.
                int weaponId = GetChart<Chart.WeaponTable>("Weapon").rows.Where(x => x.Set_Group_Id == limitInfo.Set_Group_Id).ToArray()[0].WeaponTable_Id;
                int weaponLev = weaponUser.GetLevel(weaponId);
                int weaponLimit = weaponUser.GetLimit(weaponId);
                if (weaponLev > 0 && coreUser.GetLevel(id) > 0)
                {
                    // The lower of the core and weapon limits is applied and looked up in the
                    // core's own rows for this id.
                    int applyWeaponLimit = coreUser.GetLimit(id) > weaponLimit ? weaponLimit : coreUser.GetLimit(id);
                    weaponLimitInfo = FindEquipmentInfo(EquipmentList.Type.Core, id, applyWeaponLimit);
                }
                if (coreList.Exists(x => x.id == id))
                {
                    EquipmentList.Data coreItem = coreList.SingleOrDefault(x => x.id == id);
                    int idx = coreList.IndexOf(coreItem);
                    coreList[idx] = new EquipmentList.Data(
                        type: type,
                        limitInfo: limitInfo,
                        maxLimit: maxLimit,
                        count: coreUser.GetCount(id),
                        level: coreUser.GetLevel(id),
                        limit: coreUser.GetLimit(id),
                        needLimitCount: (int)GetConstValue(string.Format(EquipmentLimitCountFormat, limitInfo.Grade, (limitInfo.Limit + 1))),
                        isEquip: (coreUser.EquipmentId == id),
                        setInfo: weaponLimitInfo
                        );
                    return coreList[idx];
                }
                else
                {
                    EquipmentList.Data core = new EquipmentList.Data(
                    type: type,
                    limitInfo: limitInfo,
                    maxLimit: maxLimit,
                    count: coreUser.GetCount(id),
                    level: coreUser.GetLevel(id),
                    limit: coreUser.GetLimit(id),
                    needLimitCount: (int)GetConstValue(string.Format(EquipmentLimitCountFormat, limitInfo.Grade, (limitInfo.Limit + 1))),
                    isEquip: (coreUser.EquipmentId == id),
                    setInfo: weaponLimitInfo
                    );
                    coreList.Add(core);
                    return core;
                }

            }
        }
        else
        {
            // Every type other than weapon and core is built from the ring table, without set
            // info.
            User.EquipmentData ringUser = (User.EquipmentData)userDatas["RingData"];
            Chart.RingInfo[] ringData = GetChart<Chart.RingTable>("Ring").rows.Where(x => x.RingTable_Id == id).ToArray();
            EquipmentInfo[] current = ringData;
            int limit = ringUser.GetLimit(id);
            int maxLimit = current.Max(x => x.Limit);
            // The clamp is written directly into the Limit array, at the slot whose Id matches,
            // instead of going through SetLimit.
            if (limit > maxLimit)
            {
                limit = maxLimit;
                ringUser.Limit[Array.IndexOf(ringUser.Id, id)] = limit;
            }
            // The lookup reads the stored limit again, which the clamp above has already brought
            // within range.
            EquipmentInfo limitInfo = current.SingleOrDefault(x => x.Limit == ringUser.GetLimit(id));
            int needLimitCount = (int)GetConstValue(string.Format(EquipmentLimitCountFormat, limitInfo.Grade, (limitInfo.Limit + 1)));
            if (ringList.Exists(x => x.id == id))
            {
                EquipmentList.Data ringData2 = ringList.SingleOrDefault(x => x.id == id);
                int idx = ringList.IndexOf(ringData2);
                ringList[idx] = new EquipmentList.Data(
                    type: type,
                    limitInfo: limitInfo,
                    maxLimit: maxLimit,
                    count: ringUser.GetCount(id),
                    level: ringUser.GetLevel(id),
                    limit: ringUser.GetLimit(id),
                    needLimitCount: needLimitCount,
                    isEquip: (ringUser.EquipmentId == id), setInfo: null
                    );
                return ringList[idx];
            }
            else
            {
                EquipmentList.Data ring = new EquipmentList.Data(
                type: type,
                limitInfo: limitInfo,
                maxLimit: maxLimit,
                count: ringUser.GetCount(id),
                level: ringUser.GetLevel(id),
                limit: ringUser.GetLimit(id),
                needLimitCount: needLimitCount,
                isEquip: (ringUser.EquipmentId == id), setInfo: null
                );
                ringList.Add(ring);
                return ring;
            }

        }
    }
    //-----------------------------------------------------------------------------------------------------
    public EquipmentInfo GetEquipmentNextLimit(EquipmentList.Type type, int id)
    {
        switch (type)
        {
            case EquipmentList.Type.Weapon:
                // Looks up the chart row one stage above the stored limit, with the value taken
                // from the user table and not from the cache. Example: stored limit 2 requests
                // stage 3.
                return FindEquipmentInfo(EquipmentList.Type.Weapon, id, GetTable<User.EquipmentData>("WeaponData").GetLimit(id) + 1);
            case EquipmentList.Type.Core:
                return FindEquipmentInfo(EquipmentList.Type.Core, id, GetTable<User.EquipmentData>("CoreData").GetLimit(id) + 1);
            case EquipmentList.Type.Ring:
                return FindEquipmentInfo(EquipmentList.Type.Ring, id, GetTable<User.EquipmentData>("RingData").GetLimit(id) + 1);
            default:
                // Types other than weapon, core and ring return null.
                return null;
        }
    }
    //-----------------------------------------------------------------------------------------------------
    public EquipmentList.Data GetEquipmentData(EquipmentList.Type type, int id)
    {
        switch (type)
        {
            case EquipmentList.Type.Weapon:
                // Reads only the cache and never builds an entry. An id that has not been rebuilt
                // yet returns null.
                if (weaponList.Exists(x => x.id == id))
                {
                    return weaponList.SingleOrDefault(x => x.id == id);
                }
                break;
            case EquipmentList.Type.Core:
                if (coreList.Exists(x => x.id == id))
                {
                    return coreList.SingleOrDefault(x => x.id == id);
                }
                break;
            case EquipmentList.Type.Ring:
                if (ringList.Exists(x => x.id == id))
                {
                    return ringList.SingleOrDefault(x => x.id == id);
                }
                break;
        }
        return null;
    }
    //-----------------------------------------------------------------------------------------------------
    public EquipmentList.Data GetEquipData(EquipmentList.Type type)
    {
        switch (type)
        {
            case EquipmentList.Type.Weapon:
                // At most one entry per list may have isEquip set, because SingleOrDefault throws
                // on two. EquipEquipment keeps this by clearing the old flag and setting the new
                // one.
                if (weaponList.Exists(x => x.isEquip))
                {
                    return weaponList.SingleOrDefault(x => x.isEquip);
                }
                break;
            case EquipmentList.Type.Core:
                if (coreList.Exists(x => x.isEquip))
                {
                    return coreList.SingleOrDefault(x => x.isEquip);
                }
                break;
            case EquipmentList.Type.Ring:
                if (ringList.Exists(x => x.isEquip))
                {
                    return ringList.SingleOrDefault(x => x.isEquip);
                }
                break;
        }
        // Returns null when nothing of that type is flagged as equipped or when the type is not
        // handled.
        return null;
    }
    //-----------------------------------------------------------------------------------------------------
    public int GetEquipmentGrade(int id)
    {
        // The type is derived from the id alone, so callers pass only the id.
        switch (GetEquipmentType(id))
        {
            case EquipmentList.Type.Weapon:
                if (weaponList.Exists(x => x.id == id))
                {
                    // The grade comes from the row for the current limit, so it follows the limit
                    // stage the cache was last built with.
                    return weaponList.SingleOrDefault(x => x.id == id).limitInfo.Grade;
                }
                break;
            case EquipmentList.Type.Core:
                if (coreList.Exists(x => x.id == id))
                {
                    return coreList.SingleOrDefault(x => x.id == id).limitInfo.Grade;
                }
                break;
            case EquipmentList.Type.Ring:
                if (ringList.Exists(x => x.id == id))
                {
                    return ringList.SingleOrDefault(x => x.id == id).limitInfo.Grade;
                }
                break;
        }
        // Zero means the id is not cached or its type is not handled.
        return 0;
    }
    //-----------------------------------------------------------------------------------------------------
    public void EquipEquipment(EquipmentList.Type type, int id)
    {
        // If type is not weapon, core or ring, data stays null and the Equip call below throws.
        User.EquipmentData data = null;
        EquipmentList.Data oldData = null;
        EquipmentList.Data newData = null;
        switch (type)
        {
            case EquipmentList.Type.Weapon:
                data = GetTable<User.EquipmentData>("WeaponData");
                oldData = weaponList.SingleOrDefault(x => x.isEquip);
                newData = weaponList.SingleOrDefault(x => x.id == id);
                // The mission counters are incremented before the equip is applied. Each type
                // reports once by its own id and once under the shared Equipment_Equip key, keyed
                // by the type number.
                UpdateMissionCount(Chart.MissionType.Equipment_Weapon_Equip, 1d, id);
                UpdateMissionCount(Chart.MissionType.Equipment_Equip, 1d, (int)EquipmentList.Type.Weapon);
                break;
            case EquipmentList.Type.Core:
                data = GetTable<User.EquipmentData>("CoreData");
                oldData = coreList.SingleOrDefault(x => x.isEquip);
                newData = coreList.SingleOrDefault(x => x.id == id);
                UpdateMissionCount(Chart.MissionType.Equipment_Core_Equip, 1d, id);
                UpdateMissionCount(Chart.MissionType.Equipment_Equip, 1d, (int)EquipmentList.Type.Core);
                break;
            case EquipmentList.Type.Ring:
                data = GetTable<User.EquipmentData>("RingData");
                oldData = ringList.SingleOrDefault(x => x.isEquip);
                newData = ringList.SingleOrDefault(x => x.id == id);
                UpdateMissionCount(Chart.MissionType.Equipment_Ring_Equip, 1d, id);
                UpdateMissionCount(Chart.MissionType.Equipment_Equip, 1d, (int)EquipmentList.Type.Ring);
                break;
        }
        // The stored table is updated first, because SyncPlayerEquipment reads EquipmentId from
        // it.
        data.Equip(id);
        // If the same id is equipped again, oldData and newData are the same entry. It is cleared
        // and then set, so the flag ends up true.
        if (oldData != null) oldData.isEquip = false;
        if (newData != null) newData.isEquip = true;
        SyncPlayerEquipment(type, data);//PlayerData에 장착 정보 동기화

        //스탯 적용
        Singleton<StatusManager>.Instance.UpdateBattleScore();

        //과장비
        RequestOverEquipmentCheck();
    }

    /// <summary>
    /// 현재 장착부위에 한해서만 PlayerData에 데이터 반영 작업
    /// </summary>
    private void SyncPlayerEquipment(EquipmentList.Type type, User.EquipmentData userData)
    {
        // Returns without doing anything when PlayerData is missing or has another type.
        if (!userDatas.TryGetValue("PlayerData", out var playerDataObj) || !(playerDataObj is User.PlayerData playerData))
            return;
        // The id is read from the table after Equip, so it is the newly equipped id, along with
        // its stored level and limit.
        int id = userData.EquipmentId;
        switch (type)
        {
            case EquipmentList.Type.Weapon:
                playerData.SetWeapon(id, userData.GetLevel(id), userData.GetLimit(id));
                break;
            case EquipmentList.Type.Core:
                playerData.SetCore(id, userData.GetLevel(id), userData.GetLimit(id));
                break;
            case EquipmentList.Type.Ring:
                playerData.SetRing(id, userData.GetLevel(id), userData.GetLimit(id));
                break;
            default:
                return;
        }
        // Saving runs only for the three handled types, because the default case returns before
        // this line.
        playerData.SaveData(false, true);
    }
    //-----------------------------------------------------------------------------------------------------
    public EquipmentList.Data LevelupEquipment(EquipmentList.Type type, int id)
    {
        // An unhandled type leaves data null, and the shared mission update after the switch
        // throws.
        User.EquipmentData data = null;
        switch (type)
        {
            case EquipmentList.Type.Weapon:
                data = GetTable<User.EquipmentData>("WeaponData");
                data.Levelup(id);
                // The mission reports the level reached after Levelup, not an increment.
                UpdateMissionCount(Chart.MissionType.Equipment_Weapon_Level, data.GetLevel(id), id, false);
                break;
            case EquipmentList.Type.Core:
                data = GetTable<User.EquipmentData>("CoreData");
                data.Levelup(id);
                UpdateMissionCount(Chart.MissionType.Equipment_Core_Level, data.GetLevel(id), id, false);
                break;
            case EquipmentList.Type.Ring:
                data = GetTable<User.EquipmentData>("RingData");
                data.Levelup(id);
                UpdateMissionCount(Chart.MissionType.Equipment_Ring_Level, data.GetLevel(id), id, false);
                break;
        }
        // The generic counters are keyed by the type number. The level counter gets the reached
        // level and the count counter gets 1.
        UpdateMissionCount(Chart.MissionType.Equipment_Level, data.GetLevel(id), (int)type, false);
        UpdateMissionCount(Chart.MissionType.Equipment_Level_Count, 1, (int)type);
        // The rebuild refreshes the cached entry and its set partners, so callers receive the new
        // level and needLimitCount.
        return UpdateEquipmentData(type, id);
    }
    //-----------------------------------------------------------------------------------------------------
    public EquipmentList.Data LimitUpEquipment(EquipmentList.Data data)
    {
        User.EquipmentData userData = null;
        switch (data.type)
        {
            case EquipmentList.Type.Weapon:
                userData = GetTable<User.EquipmentData>("WeaponData");
                break;
            case EquipmentList.Type.Core:
                userData = GetTable<User.EquipmentData>("CoreData");
                break;
            case EquipmentList.Type.Ring:
                userData = GetTable<User.EquipmentData>("RingData");
                break;
        }
        // The count is read before Use so the log can report quantities before and after the
        // spend.
        double beforeCount = userData.GetCount(data.id);
        // needLimitCount comes from the passed entry, so it must be a current cached entry. The
        // limit rises only if Use reports success.
        if (userData.Use(data.id, data.needLimitCount))
        {
            userData.LimitUp(data.id);
            Singleton<FirebaseManager>.Instance.Log("log_equip_asc",
                new FirebaseManager.LogParam("type", data.type == EquipmentList.Type.Ring ? "4" : ((int)data.type).ToString()),
                new FirebaseManager.LogParam("idx", data.id.ToString()),//ID
                new FirebaseManager.LogParam("after_lv", userData.GetLimit(data.id).ToString()),//한계돌파 후 레벨
                new FirebaseManager.LogParam("used_type", data.id.ToString()),//소모된 아이템 타입
                new FirebaseManager.LogParam("former_quan", beforeCount.ToString()),//초기 수량
                new FirebaseManager.LogParam("used_quan", data.needLimitCount.ToString()),//소모된 아이템 개수
                new FirebaseManager.LogParam("keep_quan", userData.GetCount(data.id).ToString()));//이후 수량
            switch (data.type)
            {
                case EquipmentList.Type.Weapon:
                    // The generic limit missions use keys 1, 2 and 3 for weapon, core and ring,
                    // while the per-type mission is keyed by the equipment id.
                    UpdateMissionCount(Chart.MissionType.Equipment_Limit_Level, userData.GetLimit(data.id), 1, false);
                    UpdateMissionCount(Chart.MissionType.Equipment_Limit_Count, 1, 1);
                    UpdateMissionCount(Chart.MissionType.Equipment_Weapon_Limit_Level, userData.GetLimit(data.id), data.id, false);
                    break;
                case EquipmentList.Type.Core:
                    UpdateMissionCount(Chart.MissionType.Equipment_Limit_Level, userData.GetLimit(data.id), 2, false);
                    UpdateMissionCount(Chart.MissionType.Equipment_Limit_Count, 1, 2);
                    UpdateMissionCount(Chart.MissionType.Equipment_Core_Limit_Level, userData.GetLimit(data.id), data.id, false);
                    break;
                case EquipmentList.Type.Ring:
                    UpdateMissionCount(Chart.MissionType.Equipment_Limit_Level, userData.GetLimit(data.id), 3, false);
                    UpdateMissionCount(Chart.MissionType.Equipment_Limit_Count, 1, 3);
                    UpdateMissionCount(Chart.MissionType.Equipment_Ring_Limit_Level, userData.GetLimit(data.id), data.id, false);
                    break;
            }
            return UpdateEquipmentData(data.type, data.id);
        }
        // Null means the spend failed and nothing changed.
        return null;
    }
    //-----------------------------------------------------------------------------------------------------
    public int equipmentComposeCount
    {
        get
        {
            // Zero means the value is not loaded yet. If the constant itself is 0, it is read
            // again on every access.
            if (_equipmentComposeCount == 0)
            {
                _equipmentComposeCount = (int)GetConstValue("Equipment_Count_Combine");
            }
            return _equipmentComposeCount;
        }
    }

    //-----------------------------------------------------------------------------------------------------
    public Dictionary<int, double> ComposeEquipment(EquipmentList.Type type, List<EquipmentList.Data> composeList)
    {
        // The caller's list is sorted in place.
        SortEquipmentList(composeList);//등급 내림차순, 티어 오름차순
        // An unhandled type leaves userdata null, which throws only when some entry reaches the
        // compose threshold.
        User.EquipmentData userdata = null;
        switch (type)
        {
            case EquipmentList.Type.Weapon:
                userdata = GetTable<User.EquipmentData>("WeaponData");
                break;
            case EquipmentList.Type.Core:
                userdata = GetTable<User.EquipmentData>("CoreData");
                break;
            case EquipmentList.Type.Ring:
                userdata = GetTable<User.EquipmentData>("RingData");
                break;
        }
        // composeResult holds the net change per id made during this call, keyed by equipment id.
        Dictionary<int, double> composeResult = new Dictionary<int, double>();
        int composeCount = equipmentComposeCount;
        //합성할 리스트
        for (int i = 0; i < composeList.Count; i++)
        {
            //합성후,합성전 값이 잇다면 뱔세해야해서 해당 코드 추가(무기 2티어에서 3개 합성, 4개 획득해서 무기가 1개만 남은상태라 합성이 되지 않았었음)
            if (composeResult.ContainsKey(composeList[i].id))
            {
                // Units produced earlier in this pass are added to the material's count, so they
                // can be used again when that id comes later in the list. The count lives on the
                // cached entry, which is rebuilt afterwards.
                composeList[i].count += composeResult[composeList[i].id];
            }

            if (composeList[i].count >= composeCount)
            {
                //합성될 아이템의 id값
                int composeId = GetComposeEquipmentId(type, composeList[i].limitInfo.Grade, composeList[i].limitInfo.Tier);
                // An id of 0 means there is no target (grade cap or no cached target), so the
                // entry is skipped and no materials are spent.
                if (composeId != 0)
                {
                    // count is a double, so it is divided first and then floored. Example: count 8
                    // with composeCount 3 gives 2 created and 6 used, leaving 2.
                    int createCount = Mathf.FloorToInt((float)(composeList[i].count / composeCount));
                    int useCount = createCount * composeCount;
                    userdata.Use(composeList[i].id, useCount);//재료
                    userdata.Charge(composeId, createCount);//결과물

                    if (composeResult.ContainsKey(composeList[i].id))
                    {
                        // Example: 4 units of X were produced earlier and now 3 are used, so the
                        // entry drops to 1. If the units used equal or exceed the units produced,
                        // the key is removed instead of going negative.
                        if (composeResult[composeList[i].id] > useCount)
                        {
                            composeResult[composeList[i].id] -= useCount;
                        }
                        else
                        {
                            composeResult.Remove(composeList[i].id);
                        }
                    }
                    if (composeResult.ContainsKey(composeId))
                    {
                        composeResult[composeId] += createCount;
                    }
                    else
                    {
                        composeResult.Add(composeId, createCount);
                    }
                    // The mission is credited with the number of units created in this step.
                    UpdateMissionCount(Chart.MissionType.Equipment_Combine_Count, createCount, (int)type);

                }
            }

        }
        // Clears the caller's list and then the cached list for this type. The entries used above
        // are discarded.
        composeList.Clear();
        switch (type)
        {
            case EquipmentList.Type.Weapon:
                weaponList.Clear();
                break;
            case EquipmentList.Type.Core:
                coreList.Clear();
                break;
            case EquipmentList.Type.Ring:
                ringList.Clear();
                break;
        }
        // The return value is ignored. The call is made only for its effect on the cleared cache.
        GetEquipmentListDatas(type);
        return composeResult;
    }
    //-----------------------------------------------------------------------------------------------------
    public int GetComposeEquipmentId(EquipmentList.Type type, int grade, int tier)
    {
        // Tier numbers count down within a grade, and tier 1 moves to tier 5 of the next grade.
        // Example: grade 2 tier 3 gives grade 2 tier 2, and grade 2 tier 1 gives grade 3 tier 5.
        if (tier > 1)
        {
            tier -= 1;
        }
        else
        {
            grade += 1;
            tier = 5;
        }

        // 상한 등급을 넘는 합성 대상은 제안하지 않는다(멸종 구간 장비 차단).
        int maxGrade = GetMaxObtainableEquipmentGrade();
        // The cap is checked after the step, so a tier 1 item at the top obtainable grade has no
        // compose target.
        if (maxGrade > 0 && grade > maxGrade)
        {
            return 0;
        }

        switch (type)
        {
            case EquipmentList.Type.Weapon:
                // The target is searched only in the cached list by the limitInfo grade and tier
                // of each entry. SingleOrDefault throws if two entries match.
                if (weaponList.Exists(x => x.limitInfo.Grade == grade
                && x.limitInfo.Tier == tier))
                {
                    return weaponList.SingleOrDefault(x => x.limitInfo.Grade == grade
                && x.limitInfo.Tier == tier).id;
                }
                break;
            case EquipmentList.Type.Core:
                if (coreList.Exists(x => x.limitInfo.Grade == grade
                 && x.limitInfo.Tier == tier))
                {
                    return coreList.SingleOrDefault(x => x.limitInfo.Grade == grade
                 && x.limitInfo.Tier == tier).id;
                }
                break;
            case EquipmentList.Type.Ring:
                if (ringList.Exists(x => x.limitInfo.Grade == grade
                && x.limitInfo.Tier == tier))
                {
                    return ringList.SingleOrDefault(x => x.limitInfo.Grade == grade
                && x.limitInfo.Tier == tier).id;
                }
                break;

        }
        // Returns 0 when no cached entry matches or the type is not handled. ComposeEquipment
        // treats 0 as no target.
        return 0;
    }
    #endregion
}
