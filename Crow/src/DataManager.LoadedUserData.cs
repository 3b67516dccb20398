/*
 * Turns one downloaded user table into a typed record in the shared userDatas dictionary, keyed by
 * table name, and brings it in line with the current chart data. Before the switch, the stat cache
 * is invalidated and any record already stored under the name is removed, so a reload replaces the
 * old instance instead of colliding on Add. Each case either builds a default record when the raw
 * text is empty or parses the JSON. It then may resize id-aligned arrays to the chart, apply date-
 * or revision-gated resets, and save when something changed. After the switch, the record stored
 * under the name goes through WholeAmount.NormalizeLoaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LitJson;
using Newtonsoft.Json;
using UnityEngine;
using User;

public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// 로드된 유저 데이터로 파싱후 유니티에서 사용하기 좋은 형태로 변환
    /// </summary>
    /// <param name="tableName">테이블명</param>
    /// <param name="rawData">로드된 데이터</param>
    /// <param name="lastUpdate">서버시간 - 날짜 비교용</param>
    public void LoadedUserData(
        string tableName, string rawData, long lastUpdate = 0,
        UserData preDeserialized = null)
    {
        //네트워크에서 최신 정보 받음
        if (StatusManager.HasInstance)
            StatusManager.Instance.InvalidateStats();

        // 서버 재로그인 시 전체 테이블 재로드 — 구 인스턴스 교체
        if (userDatas.ContainsKey(tableName))
            userDatas.Remove(tableName);

        // Table names with no case fall to default: the earlier removal has still happened,
        // nothing is added, and the final TryGetValue finds no record, so normalization is skipped
        // as well.
        switch (tableName)
        {
            // The default record stored is Create's return value, not the empty instance itself.
            // Stale costume cleanup runs only for parsed data, since a freshly created record is
            // not passed through it.
            case TableName.Player:
                var playerData = new User.PlayerData();
                if (string.IsNullOrEmpty(rawData))
                    userDatas.Add(tableName, playerData.Create(tableName));
                else
                {
                    playerData = new User.PlayerData(tableName, JsonMapper.ToObject(rawData));
                    userDatas.Add(tableName, playerData);

                    // 보관함에 없는 코스튬 장착 ID 정리
                    var costumeChart = GetChart<Chart.CostumeTable>("Costume");
                    // The && skips ClearStaleEquips entirely when the Costume chart is missing.
                    // The player record is saved synchronously only when that call returns true
                    // for the chart's CostumeTable_Id list.
                    if (costumeChart != null &&
                        CostumeSaveReconciler.ClearStaleEquips(
                            playerData,
                            costumeChart.rows.Select(x => x.CostumeTable_Id)))
                    {
                        playerData.SaveData(force: false, async: false);
                    }
                }
                // Runs for both the default and the parsed player record, after the record is
                // already in userDatas.
                ACManager.Instance.SetTimeZone();
                break;
            case TableName.Growth:
                // Unlike the Player case, this goes through AddUserData with the optional
                // pre-deserialized object, and the rest of the case works on the record it
                // returns.
                var growthLevel = AddUserData<User.GrowthLevelData>(tableName, rawData, preDeserialized);

                var growthTable = GetChart<Chart.GrowthLevelTable>("StatGrow");

                // Only the lengths are compared, so a saved Id array with the same count as the
                // StatGrow chart but different ids is left as it is.
                if (growthLevel.Id.Length != growthTable.rows.Length)
                {
                    // InsertArray receives the chart ids plus the saved Id and Level lists; its
                    // target output becomes the new Id array and int1 the new Level array, index
                    // for index.
                    var arrayCalc = Util.InsertArray(growthTable.rows.Select(x => x.StatGrow_Id).ToArray(), growthLevel.Id.Select(x => x).ToList(), growthLevel.Level.Select(x => x).ToList(), null, null, null,null);

                    // The new arrays start zero-filled at the result's lengths and are then
                    // written element by element in the loop below.
                    growthLevel.Id = ExtensionMethods.CreateInitializedIntArray(arrayCalc.target.Length, 0);
                    growthLevel.Level = ExtensionMethods.CreateInitializedIntArray(arrayCalc.int1.Length, 0);

                    for (int i = 0; i < arrayCalc.target.Length; i++)
                    {
                        growthLevel.Id.SetIntArrayValue(i, arrayCalc.target[i]);
                        growthLevel.Level.SetIntArrayValue(i, arrayCalc.int1[i]);
                    }
                }

                // growthSave records whether any level was clamped, so the table is saved at most
                // once, after the whole loop.
                var growthSave = false;
                var growthLevelDatas = GetGrowthLevelupDatas();
                for (int growthDataIdx = 0; growthDataIdx < growthLevelDatas.Count; growthDataIdx++)
                {
                    // Only levels above the row's Max_Stat_Level_Count are changed; levels at or
                    // below it are skipped.
                    if (growthLevelDatas[growthDataIdx].level > growthLevelDatas[growthDataIdx].info.Max_Stat_Level_Count)
                    {
                        growthSave = true;
                        // Worked example: with a max of 500 and a level of 520, calc is 520 − 400
                        // = 120. With a level of 1200, calc is 1200 − 400 = 800, still above 500,
                        // so the second formula gives 1200 − 490 = 710, and 710 is stored.
                        var calc = growthLevelDatas[growthDataIdx].level - (growthLevelDatas[growthDataIdx].info.Max_Stat_Level_Count - 100);
                        if (calc > growthLevelDatas[growthDataIdx].info.Max_Stat_Level_Count)
                            calc = growthLevelDatas[growthDataIdx].level - (growthLevelDatas[growthDataIdx].info.Max_Stat_Level_Count - 10);

                        growthLevelDatas[growthDataIdx].level = calc;
                        // Changing the list element alone does not reach the table record;
                        // SetLevel writes the new level into growthLevel by the row's id.
                        growthLevel.SetLevel(growthLevelDatas[growthDataIdx].id, growthLevelDatas[growthDataIdx].level);
                    }
                }

                // Saved synchronously and without force, and only when at least one level was
                // clamped above.
                if (growthSave)
                    growthLevel.SaveData(force: false, async: false);


                break;
            case TableName.GrowthHigh:
                // Same length-driven rebuild as Growth, against the HighStatGrow chart ids; this
                // case makes no SaveData call after rebuilding.
                var growthHighData = AddUserData<User.GrowthHighData>(tableName, rawData, preDeserialized);

                var highGrowthTable = GetChart<Chart.HighLevelTable>("HighStatGrow");

                // 배열 길이가 맞지 않으면 신규 아이템을 추가하거나 기존 아이템을 제거합니다.
                if (growthHighData.Id.Length != highGrowthTable.rows.Length)
                {
                    var arrayCalc = Util.InsertArray(highGrowthTable.rows.Select(x => x.HighStatGrowTable_Id).ToArray(), growthHighData.Id.Select(x => x).ToList(), growthHighData.Level.Select(x => x).ToList(), null, null, null,null);

                    growthHighData.Id = ExtensionMethods.CreateInitializedIntArray(arrayCalc.target.Length, 0);
                    growthHighData.Level = ExtensionMethods.CreateInitializedIntArray(arrayCalc.int1.Length, 0);

                    // 배열 업데이트
                    for (int i = 0; i < arrayCalc.target.Length; i++)
                    {
                        growthHighData.Id.SetIntArrayValue(i, arrayCalc.target[i]);
                        growthHighData.Level.SetIntArrayValue(i, arrayCalc.int1[i]);
                    }
                }
                break;
            case TableName.Coin:
                // Coin follows the Player pattern of a direct parse, then applies three
                // independent resets that touch the parsed record only, never a default one.
                var coinData = new User.CoinData();
                if (string.IsNullOrEmpty(rawData))
                    userDatas.Add(tableName, coinData.Create(tableName));
                else
                {
                    coinData = new User.CoinData(tableName, JsonMapper.ToObject(rawData));
                    userDatas.Add(tableName, coinData);

                    // The reset date constant is compared with lastUpdate; the lastUpdate > 0 test
                    // means a call using the default of 0 never triggers it. When lastUpdate is
                    // earlier and the record has a CostumeStageTicket entry, that entry is set to
                    // its default cost value and saved.
                    var resetDate = (long)GetConstValue("CostumeMTL_Reset_Date");
                    if (lastUpdate > 0 && lastUpdate < resetDate &&
                        coinData.hasCoin.ContainsKey(Chart.CostType.CostumeStageTicket))
                    {
                        coinData.hasCoin[Chart.CostType.CostumeStageTicket] =
                            DataManager.Instance.GetDefaultCostValue(Chart.CostType.CostumeStageTicket);
                        coinData.SaveData(force: false, async: false);
                    }

                    // The revision fields act as one-time markers: once set to 1 and saved, later
                    // loads skip these resets. Each block saves on its own, so a single load can
                    // save the coin record up to three times.
                    if (coinData.DefenseTicketResetRevision < 1)
                    {
                        coinData.SetValue(Chart.CostType.DefenseStageTicket,
                            DataManager.Instance.GetDefaultCostValue(Chart.CostType.DefenseStageTicket));
                        coinData.DefenseTicketResetRevision = 1;
                        coinData.SaveData(force: false, async: false);
                    }

                    // This runs after the date-gated block, so on a record whose
                    // CostumeTicketResetRevision is still below 1, the costume ticket ends at 0
                    // even if it was just set to its default value.
                    if (coinData.CostumeTicketResetRevision < 1)
                    {
                        coinData.SetValue(Chart.CostType.CostumeStageTicket, 0);
                        coinData.CostumeTicketResetRevision = 1;
                        coinData.SaveData(force: false, async: false);
                    }
                }
                break;
            case TableName.CoinUse:
                var coinUseData = new User.CoinUseData();
                if (string.IsNullOrEmpty(rawData))
                    userDatas.Add(tableName, coinUseData.Create(tableName));
                else
                {
                    coinUseData = new User.CoinUseData(tableName, JsonMapper.ToObject(rawData));
                    coinUseData.tableName = tableName;
                    userDatas.Add(tableName, coinUseData);
                }
                break;
            case TableName.GrowthUpgrade:
                // Same rebuild as the other stat tables, against the LevelStatGrow chart ids, with
                // no save afterwards.
                var growthLevelUpgrade = AddUserData<User.GrowthUpgradeData>(tableName, rawData, preDeserialized);

                var growthLevelTable = GetChart<Chart.GrowthUpgradeTable>("LevelStatGrow");

                // 배열 길이가 맞지 않으면 신규 아이템을 추가하거나 기존 아이템을 제거합니다.
                if (growthLevelUpgrade.Id.Length != growthLevelTable.rows.Length)
                {
                    var arrayCalc = Util.InsertArray(growthLevelTable.rows.Select(x => x.LevelStatGrow_Id).ToArray(), growthLevelUpgrade.Id.Select(x => x).ToList(), growthLevelUpgrade.Level.Select(x => x).ToList(), null, null,null,null);

                    growthLevelUpgrade.Id = ExtensionMethods.CreateInitializedIntArray(arrayCalc.target.Length, 0);
                    growthLevelUpgrade.Level = ExtensionMethods.CreateInitializedIntArray(arrayCalc.int1.Length, 0);

                    // 배열 업데이트
                    for (int i = 0; i < arrayCalc.target.Length; i++)
                    {
                        growthLevelUpgrade.Id.SetIntArrayValue(i, arrayCalc.target[i]);
                        growthLevelUpgrade.Level.SetIntArrayValue(i, arrayCalc.int1[i]);
                    }
                }

                break;
            case TableName.GrowthRune:
                var gawi = AddUserData<User.GrowthRuneData>(tableName, rawData, preDeserialized);

                var growthRuneTable = GetChart<Chart.GrowthRuneTable>("Treasure");

                // 배열 길이가 맞지 않으면 신규 아이템을 추가하거나 기존 아이템을 제거합니다.
                if (gawi.Id.Length != growthRuneTable.rows.Length)
                {
                    // The rune record also carries a Count array, passed in the position that
                    // InsertArray returns as double1. All three new arrays are sized from target's
                    // length, and unlike the stat tables, the rebuilt record is saved.
                    var arrayCalc = Util.InsertArray(growthRuneTable.rows.Select(x => x.TreasureTable_Id).ToArray(), gawi.Id.Select(x => x).ToList(), gawi.Level.Select(x => x).ToList(), null, gawi.Count.Select(x => x).ToList(), null,null);

                    gawi.Id = ExtensionMethods.CreateInitializedIntArray(arrayCalc.target.Length, 0);
                    gawi.Level = ExtensionMethods.CreateInitializedIntArray(arrayCalc.target.Length, 0);
                    gawi.Count = ExtensionMethods.CreateInitializedDoubleArray(arrayCalc.target.Length, 0);

                    // 배열 업데이트
                    for (int i = 0; i < arrayCalc.target.Length; i++)
                    {
                        gawi.Id.SetIntArrayValue(i, arrayCalc.target[i]);
                        gawi.Level.SetIntArrayValue(i, arrayCalc.int1[i]);
                        gawi.Count.SetDoubleArrayValue(i, arrayCalc.double1[i]);
                    }

                    gawi.SaveData(force: false, async: false);
                }
                break;
            // GrowthOption is parsed directly and gets no chart reconciliation.
            case TableName.GrowthOption: 
                if (string.IsNullOrEmpty(rawData))
                {
                    var job = new User.GrowthOptionData();
                    userDatas.Add(tableName, job.Create(tableName));
                }
                else
                {
                    var job = new User.GrowthOptionData(tableName, JsonMapper.ToObject(rawData));
                    job.tableName = tableName;
                    userDatas.Add(tableName, job);
                }
                break;

            // The three equipment tables share one EquipmentData path; the inner switch only picks
            // which chart supplies the distinct id list.
            case TableName.Weapon:
            case TableName.Core:
            case TableName.Ring:
                //장비 공동 
                var equip = AddUserData<EquipmentData>(tableName, rawData, preDeserialized);
                // ing remains null only for names outside these three labels, and no such name
                // reaches this switch.
                int[] ing = null;
                switch (tableName)
                {
                    case TableName.Weapon:
                        ing = GetChart<Chart.WeaponTable>("Weapon").rows.Select(x => x.WeaponTable_Id).Distinct().ToArray();
                        break;
                    case TableName.Core:
                        ing = GetChart<Chart.CoreTable>("Core").rows.Select(x => x.CoreTable_Id).Distinct().ToArray();
                        break;
                    case TableName.Ring:
                        ing = GetChart<Chart.RingTable>("Ring").rows.Select(x => x.RingTable_Id).Distinct().ToArray();
                        break;
                }

                // 배열 길이가 맞지 않으면 신규 아이템을 추가하거나 기존 아이템을 제거합니다.
                if (ing.Length != equip.Id.Length)
                {
                    // The direction depends on which side is longer: with 12 distinct chart ids
                    // and 10 saved entries InsertArray runs, with 8 chart ids RemoveArray runs.
                    // Both receive Level, Limit and Count, so int1, int2 and double1 come back
                    // aligned with target.
                    var arrayCalc = ing.Length > equip.Id.Length ?
                        Util.InsertArray(ing, equip.Id.Select(x => x).ToList(), equip.Level.Select(x => x).ToList(), equip.Limit.Select(x => x).ToList(), equip.Count.Select(x => x).ToList(), null, null) :
                        Util.RemoveArray(ing, equip.Id.Select(x => x).ToList(), equip.Level.Select(x => x).ToList(), equip.Limit.Select(x => x).ToList(), equip.Count.Select(x => x).ToList(), null, null);

                    equip.Id = ExtensionMethods.CreateInitializedIntArray(arrayCalc.target.Length, 0);
                    equip.Level = ExtensionMethods.CreateInitializedIntArray(arrayCalc.int1.Length, 0);
                    equip.Limit = ExtensionMethods.CreateInitializedIntArray(arrayCalc.int2.Length, 0);
                    equip.Count = ExtensionMethods.CreateInitializedDoubleArray(arrayCalc.double1.Length, 0);

                    // 배열 업데이트
                    for (int i = 0; i < arrayCalc.target.Length; i++)
                    {
                        equip.Id.SetIntArrayValue(i, arrayCalc.target[i]);
                        equip.Level.SetIntArrayValue(i, arrayCalc.int1[i]);
                        equip.Limit.SetIntArrayValue(i, arrayCalc.int2[i]);
                        equip.Count.SetDoubleArrayValue(i, arrayCalc.double1[i]);
                    }

                    // Persisted only when a length mismatch forced the rebuild above.
                    equip.SaveData(force: false, async: false);
                }
                break;
            case TableName.Costume:
                var costume = AddUserData<User.EquipmentData>(tableName, rawData, preDeserialized);
                // Costume uses the same EquipmentData type but is reconciled through
                // CostumeSaveReconciler instead of InsertArray or RemoveArray, against the
                // distinct Costume chart ids.
                int[] ingCostume = GetChart<Chart.CostumeTable>("Costume").rows.Select(x => x.CostumeTable_Id).Distinct().ToArray();

                // Reconcile + 표준 미획득값 통일 + limit 클램프 (차트로 복원되므로 SaveData).
                if (CostumeSaveReconciler.Reconcile(costume, ingCostume)
                    | CostumeSaveReconciler.ClampToChart(costume, GetCostumeMaxLimit))
                {
                    // The single | evaluates both calls, so ClampToChart still runs when Reconcile
                    // has already reported a change; a save follows if either returned true.
                    costume.SaveData(force: false, async: false);
                }
                break;

            case TableName.Stage:
                var stageData = AddUserData<User.StageData>(tableName, rawData, preDeserialized);
                // This reads the record back through the literal key "StageData", which is the
                // object just added only if TableName.Stage has that value. A record without
                // DungeonClearCount gets an empty dictionary.
                if (((User.StageData)userDatas["StageData"]).DungeonClearCount == null)
                    ((User.StageData)userDatas["StageData"]).DungeonClearCount = new Dictionary<BattleManager.Type, int>();

                // The selected stage is lowered to NormalStage in memory only; no SaveData call
                // follows in this case.
                if (stageData.SelectedNormalStage > stageData.NormalStage)
                {
                    stageData.SelectedNormalStage = stageData.NormalStage;
                }

                break;

            case TableName.Skill:
                if (string.IsNullOrEmpty(rawData))
                {
                    var skillData = new User.SkillData();
                    userDatas.Add(tableName, skillData.Create(tableName));
                }
                else
                {
                    // Both branches set tableName on the stored record; the parsed branch also
                    // sets it after a constructor that already received it.
                    var _skillData = new User.SkillData(tableName, JsonMapper.ToObject(rawData));
                    _skillData.tableName = tableName;
                    userDatas.Add(tableName, _skillData);

                    //500강화 구간 롤백
                    var skillResetDate = (long)GetConstValue("Skill_Upgrade_Reset_Date");
                    // FixSkillLevelRollback runs once per load only for parsed records whose
                    // lastUpdate is positive and earlier than the Skill_Upgrade_Reset_Date
                    // constant; a default record or a call with lastUpdate 0 skips it.
                    if (lastUpdate > 0 && lastUpdate < skillResetDate)
                    {
                        FixSkillLevelRollback();
                    }
                }
                break;
            case TableName.PeriodData:
                if (string.IsNullOrEmpty(rawData))
                {
                    var periodicData = new User.PeriodData();
                    userDatas.Add(tableName, periodicData.Create(tableName));
                }
                else
                {
                    var periodicData = new User.PeriodData(tableName, JsonMapper.ToObject(rawData));
                    periodicData.tableName = tableName;
                    userDatas.Add(tableName, periodicData);
                    // CheckRewardBuffMaxLevel runs only for parsed data, after the record is in
                    // userDatas.
                    CheckRewardBuffMaxLevel();
                }

                // Reads the record back from userDatas so both branches continue with the same
                // stored object. The reactive properties are created only when null and otherwise
                // reused, so a reload updates their values instead of replacing the objects.
                var userData = GetTable<User.PeriodData>(tableName);
                if (playTime == null)
                    playTime = new UniRx.LongReactiveProperty();
                if (monsterKill == null)
                    monsterKill = new UniRx.LongReactiveProperty();
                playTime.Value = userData.AccessTimeDay;
                monsterKill.Value = userData.MonsterPassCountDay;

                // Called after playTime and monsterKill already hold the day values from the
                // record.
                InitOfflineRewardInfo();
                break;
            case TableName.StageMissionData:
                if (string.IsNullOrEmpty(rawData))
                {
                    var stageMisson = new User.StageMissionData();
                    userDatas.Add(tableName, stageMisson.Create(tableName));
                    // A fresh stage mission record is saved, with force set, only when
                    // RequiresImmediateInitialPersistence returns true; other new records are not
                    // saved here.
                    if (RequiresImmediateInitialPersistence(tableName))
                        stageMisson.SaveData(force: true, async: false);
                }
                else
                {
                    var stageMissonData = new User.StageMissionData(tableName, JsonMapper.ToObject(rawData));
                    userDatas.Add(tableName, stageMissonData);
                }
                break;
            case TableName.GachaData:
                var gachaData = AddUserData<User.GachaData>(tableName, rawData, preDeserialized);
                break;
            case TableName.Pet:
                var petData = AddUserData<User.PetData>(tableName, rawData, preDeserialized);

                var petTable = GetChart<Chart.PetTable>("SpiritStat");

                // 배열 길이가 맞지 않으면 신규 아이템을 추가하거나 기존 아이템을 제거합니다.
                if (petData.Id.Length != petTable.rows.Length)
                {
                    // Pets choose RemoveArray when more ids are saved than the SpiritStat chart
                    // has rows, and InsertArray otherwise; saved values go through ToPlainValues
                    // before the lists are built.
                    if (petData.Id.Length > petTable.rows.Length)
                    {
                        var arrayCalc = Util.RemoveArray(petTable.rows.Select(x=>x.Spirit_Id).ToArray(),petData.Id.ToPlainValues().ToList(), petData.Level.ToPlainValues().ToList(),null,null,null,null);

                        petData.Id = ExtensionMethods.CreateInitializedIntArray(arrayCalc.target.Length, 0);
                        petData.Level = ExtensionMethods.CreateInitializedIntArray(arrayCalc.int1.Length, 0);

                        // 배열 업데이트
                        for (int i = 0; i < arrayCalc.target.Length; i++)
                        {
                            petData.Id.SetIntArrayValue(i, arrayCalc.target[i]);
                            petData.Level.SetIntArrayValue(i, arrayCalc.int1[i]);
                        }
                    }
                    else
                    {
                        var arrayCalc = Util.InsertArray(petTable.rows.Select(x => x.Spirit_Id).ToArray(), petData.Id.ToPlainValues().ToList(), petData.Level.ToPlainValues().ToList(),null, null, null, null);

                        petData.Id = ExtensionMethods.CreateInitializedIntArray(arrayCalc.target.Length, 0);
                        petData.Level = ExtensionMethods.CreateInitializedIntArray(arrayCalc.int1.Length, 0);

                        // 배열 업데이트
                        for (int i = 0; i < petData.Id.Length; i++)
                        {
                            petData.Id.SetIntArrayValue(i, arrayCalc.target[i]);
                            petData.Level.SetIntArrayValue(i, arrayCalc.int1[i]);
                        }
                    }

                    // Saved after a rebuild in either direction, but not when the lengths already
                    // matched.
                    petData.SaveData(force: false, async: false);
                }
                break;
            case TableName.Pass:
                if (string.IsNullOrEmpty(rawData))
                {
                    var pass = new User.PassData();
                    userDatas.Add(tableName, pass.Create(tableName));
                }
                else
                {
                    var periodicData = new User.PassData(tableName, JsonMapper.ToObject(rawData));
                    periodicData.tableName = tableName;
                    userDatas.Add(tableName, periodicData);
                }
                break;
            case TableName.Shop:
                if (string.IsNullOrEmpty(rawData))
                {
                    var shopDatasss = new User.ShopData();
                    userDatas.Add(tableName, shopDatasss.Create(tableName));
                }
                else
                {
                    // ShopData takes only the JSON, so tableName is assigned afterwards;
                    // CheckReceiveMonthly runs before the record is stored.
                    var periodicData = new User.ShopData(JsonMapper.ToObject(rawData));
                    periodicData.tableName = tableName;
                    periodicData.CheckReceiveMonthly();
                    userDatas.Add(tableName, periodicData);
                }
                break;
            case TableName.Attendance:
                var attendanceData = AddUserData<User.AttendanceData>(tableName, rawData, preDeserialized);
                break;
            case TableName.Avatar:
                var avatarData = AddUserData<User.AvatarData>(tableName, rawData, preDeserialized);
                
                // 차트 ID 목록 가져오기
                int[] chartAvatarIds = GetChart<Chart.AvatarTable>("Avatar").rows
                    .Select(x => x.AvatarTable_Id).Distinct().ToArray();
                
                // 배열 길이가 맞지 않으면 신규 아이템을 추가하거나 기존 아이템을 제거합니다.
                if (avatarData.Ids.Length != chartAvatarIds.Length)
                {
                    // Avatars pass Levels and Limits only, so int2 carries the rebuilt Limits and
                    // no count array is involved.
                    var arrayCalc = chartAvatarIds.Length > avatarData.Ids.Length ?
                        Util.InsertArray(chartAvatarIds, avatarData.Ids.Select(x => x).ToList(), avatarData.Levels.Select(x => x).ToList(), avatarData.Limits.Select(x => x).ToList(), null, null, null) :
                        Util.RemoveArray(chartAvatarIds, avatarData.Ids.Select(x => x).ToList(), avatarData.Levels.Select(x => x).ToList(), avatarData.Limits.Select(x => x).ToList(), null, null, null);

                    avatarData.Ids = ExtensionMethods.CreateInitializedIntArray(arrayCalc.target.Length, 0);
                    avatarData.Levels = ExtensionMethods.CreateInitializedIntArray(arrayCalc.int1.Length, 0);
                    avatarData.Limits = ExtensionMethods.CreateInitializedIntArray(arrayCalc.int2.Length, 0);

                    // 배열 업데이트
                    for (int i = 0; i < arrayCalc.target.Length; i++)
                    {
                        avatarData.Ids.SetIntArrayValue(i, arrayCalc.target[i]);
                        avatarData.Levels.SetIntArrayValue(i, arrayCalc.int1[i]);
                        avatarData.Limits.SetIntArrayValue(i, arrayCalc.int2[i]);
                    }

                    avatarData.SaveData(force: false, async: false);
                }
                break;
            case TableName.Mission:
                var missionData = AddUserData<User.MissionData>(tableName, rawData, preDeserialized);

                var missionChartIds = GetChart<Chart.MissionTable>("Mission").rows.Select(x => x.MissionTable_Id).ToArray();
                // SyncMissionIds receives every Mission chart id, and a true result triggers a
                // save.
                if (missionData.SyncMissionIds(missionChartIds))
                    missionData.SaveData(force: false, async: false);

                var guideMissionUpdateDate = (long)GetConstValue("GuideMission_Update_Tick");
                var guideMissionTable = GetChart<Chart.GuideMissionTable>("GuideMission");
                // When lastUpdate is positive and earlier than the GuideMission_Update_Tick
                // constant, and GuideIdx is exactly 91, GuideIdx is moved to 98 and saved; any
                // other index is left alone.
                if (lastUpdate > 0 && lastUpdate < guideMissionUpdateDate && missionData.GuideIdx == 91)
                {
                    missionData.GuideIdx = 98;
                    missionData.SaveData(force: false, async: false);
                }

                // GuideCount is rebuilt when null or sized differently from the GuideMission
                // chart, keeping the overlapping prefix: 5 saved counts against 8 rows copy the
                // first 5 and leave 3 zeros, while 8 against 5 keep only the first 5. A null array
                // becomes all zeros.
                if (missionData.GuideCount == null || missionData.GuideCount.Length != guideMissionTable.rows.Length)
                {
                    var guideCountNew = ExtensionMethods.CreateInitializedDoubleArray(guideMissionTable.rows.Length, 0);
                    if (missionData.GuideCount != null)
                    {
                        var minLength = Math.Min(missionData.GuideCount.Length, guideCountNew.Length);
                        for (int i = 0; i < minLength; i++)
                            guideCountNew.SetDoubleArrayValue(i, missionData.GuideCount[i]);
                    }
                    missionData.GuideCount = guideCountNew;
                    missionData.SaveData(force: false, async: false);
                }
                // The NewMission unlock state is passed in, and a true result from
                // TryDeferLegacyNewMissionWindow triggers another save.
                if (missionData.TryDeferLegacyNewMissionWindow(
                    IsContentsUnlockedWithParent(Chart.ContentsCategory.Event, Chart.ContentsSubCategory.NewMission)))
                    missionData.SaveData(force: false, async: false);
                break;
            case TableName.RewardHistory:
                // This table and the next five are stored through AddUserData with no further
                // adjustment.
                var rewardHistoryData = AddUserData<User.RewardHistoryData>(tableName, rawData, preDeserialized);
                break;
            case TableName.Rank:
                AddUserData<User.RankData>(tableName, rawData, preDeserialized);
                break;
            case TableName.EventDaily:
                AddUserData<User.EventDailyData>(tableName, rawData, preDeserialized);
                break;
            case TableName.GuildLocal:
                AddUserData<User.GuildLocalData>(tableName, rawData, preDeserialized);
                break;
            case TableName.FirstScout:
                AddUserData<User.FirstScoutData>(tableName, rawData, preDeserialized);
                break;
            case TableName.ArenaLocal:
                AddUserData<User.ArenaLocalData>(tableName, rawData, preDeserialized);
                break;
            // 이벤트 테이블
            case TableName.EventData:
            case TableName.WhiteDay:
            case TableName.FamilyMonthData:
            case TableName.FlowerDayData:
            case TableName.SummerEvent1:
            case TableName.SummerEvent2:
            case TableName.FallEvent:
            case TableName.HalloweenEvent:
            case TableName.ChristmasEvent:
            case TableName.ValentineEvent:
            case TableName.NewSemester:
            case TableName.WeddingEvent:
            case TableName.WeddingEvent2:
            case TableName.BalloonEvent:
            case TableName.MartialArtsEvent:
            case TableName.MartialArtsEvent2:
            case TableName.FallSemesterEvent:
            case TableName.FairytaleEvent:
            case TableName.ArtEvent:
            case TableName.FishingEvent:
            case TableName.NewYearEvent2:
            case TableName.DumplingEvent:    
            case TableName.BreadEvent:     
            case TableName.HealthEvent:
            case TableName.HealthEvent2:
                // Every event table listed shares EventData. An empty payload gets a default
                // record and skips the chart reconciliation below.
                if (string.IsNullOrEmpty(rawData))
                {
                    var eventData = new User.EventData();
                    userDatas.Add(tableName, eventData.Create(tableName));
                }
                else
                {
                    var eventData = new User.EventData(tableName, JsonMapper.ToObject(rawData));
                    eventData.tableName = tableName; // 테이블 ID 설정
                    userDatas.Add(tableName, eventData);

                    // 이벤트 id 기준 차트의 미션/보상 ID 목록으로 미션·보상 배열을 맞춘다.
                    int chartEventId = GetEventId(tableName);
                    // Mission and reward ids are filtered to chart rows whose Event_Id matches
                    // this table's event id, kept in chart order.
                    var missionIdsTemp = GetChart<Chart.EventMissionTable>("EventMission").rows
                        .Where(x => x.Event_Id == chartEventId)
                        .Select(x => x.EventMissionTable_Id)
                        .ToArray();
                    var rewardIdsTemp = GetChart<Chart.EventRewardTable>("EventReward").rows
                        .Where(x => x.Event_Id == chartEventId)
                        .Select(x => x.EventRewardTable_Id)
                        .ToArray();

                    // The ed alias is passed by ref so the policy can replace the stored record's
                    // id, count and receive arrays directly.
                    var ed = eventData;
                    EventDataReconcilePolicy.Outcome missionOutcome =
                        EventDataReconcilePolicy.ReconcileMissions(
                            missionIdsTemp,
                            ref ed.MissionIds,
                            ref ed.MissionCounts,
                            ref ed.MissionReceives);
                    EventDataReconcilePolicy.Outcome rewardOutcome =
                        EventDataReconcilePolicy.ReconcileRewards(
                            rewardIdsTemp,
                            ref ed.RewardIds,
                            ref ed.RewardReceives,
                            ref ed.RewardReceivesPurchase);

                    // A Rejected outcome throws after the record was added to userDatas, so the
                    // record stays stored and the post-switch normalization does not run for this
                    // call.
                    if (missionOutcome == EventDataReconcilePolicy.Outcome.Rejected)
                        throw new InvalidOperationException(
                            "[EventData] " + tableName +
                            ": mission arrays are inconsistent (duplicate ids or length mismatch)");
                    if (rewardOutcome == EventDataReconcilePolicy.Outcome.Rejected)
                        throw new InvalidOperationException(
                            "[EventData] " + tableName +
                            ": reward arrays are inconsistent (duplicate ids or length mismatch)");

                    // Saved when either reconciliation reports Reconciled; any other non-Rejected
                    // outcome leaves the record unsaved.
                    if (missionOutcome == EventDataReconcilePolicy.Outcome.Reconciled ||
                        rewardOutcome == EventDataReconcilePolicy.Outcome.Reconciled)
                        eventData.SaveData(force: false, async: false);
                }
                break;
            case TableName.BuffData:
                if (string.IsNullOrEmpty(rawData))
                {
                    var buffData = new User.BuffData();
                    userDatas.Add(tableName, buffData.Create(tableName));
                }
                else
                {
                    // BuffData takes only the JSON, so tableName is set on the instance before it
                    // is stored.
                    var buffData = new User.BuffData(JsonMapper.ToObject(rawData));
                    buffData.tableName = tableName;
                    userDatas.Add(tableName, buffData);
                }
                break;
            case TableName.Artifact:
                AddUserData<User.ArtifactData>(tableName, rawData, preDeserialized);
                break;
            case TableName.FriendsData:
                if (string.IsNullOrEmpty(rawData))
                {
                    var friends = new User.FriendsData();
                    userDatas.Add(tableName, friends.Create(tableName));
                }
                else
                {
                    // Friends, like Shop and Buff, uses a JSON-only constructor, so tableName is
                    // assigned before the record is stored.
                    var periodicData = new User.FriendsData(JsonMapper.ToObject(rawData));
                    periodicData.tableName = tableName;
                    userDatas.Add(tableName, periodicData);
                }
                break;
            case TableName.KnightParts:
                if (string.IsNullOrEmpty(rawData))
                {
                    var knightPartsData = new User.KnightPartsData();
                    userDatas.Add(tableName, knightPartsData.Create(tableName));
                }
                else
                {
                    var knightPartsData = new User.KnightPartsData(JsonMapper.ToObject(rawData), tableName);
                    knightPartsData.tableName = tableName;
                    userDatas.Add(tableName, knightPartsData);
                }
                break;
            default:
                break;
        }

        // 로드 직후 수량 슬롯을 정규화한다.
        if (userDatas.TryGetValue(tableName, out var loadedData))
            WholeAmount.NormalizeLoaded(loadedData);
    }
}
