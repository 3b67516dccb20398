using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LitJson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Chart;

namespace User
{
    /// <summary>
    /// Stage mission progress, stored in "StageJudgmentData": chapter, then stage, then one
    /// MissionProgressType per mission of the stage. Mission idx is 1-based, so idx n is entry n - 1.
    /// A stage gets its entry when it is first entered; a stage without one counts as None.
    /// </summary>
    public class StageMissionData : UserData
    {
        public Dictionary<int, Dictionary<int, MissionProgressType[]>> progress = new Dictionary<int, Dictionary<int, MissionProgressType[]>>();

        public StageMissionData()
        {
        }

        /// <summary>
        /// Reads what SerializeForFirebase writes. The database may return a map with small numeric
        /// keys as an array, so an array index is read as the key and null entries are skipped.
        /// </summary>
        public StageMissionData(string tableName, JsonData json)
        {
            this.tableName = tableName;

            foreach (var chapter in Entries(Util.JField(json, "progress")))
            {
                var stages = new Dictionary<int, MissionProgressType[]>();
                foreach (var stage in Entries(chapter.Value))
                    stages.Add(stage.Key, stage.Value.Select(x => (MissionProgressType)(int)x).ToArray());
                progress.Add(chapter.Key, stages);
            }
        }

        static IEnumerable<KeyValuePair<int, JToken>> Entries(JToken token)
        {
            if (token is JObject map)
                return map.Properties()
                    .Select(x => new KeyValuePair<int, JToken>(int.Parse(x.Name, CultureInfo.InvariantCulture), x.Value))
                    .OrderBy(x => x.Key);
            if (token is JArray list)
                return list.Select((x, i) => new KeyValuePair<int, JToken>(i, x)).Where(x => x.Value.Type != JTokenType.Null);
            return Enumerable.Empty<KeyValuePair<int, JToken>>();
        }

        public override UserData Create(string name)
        {
            tableName = name;

            return this;
        }

        /// <summary>
        /// {"tableName":..., "progress":{"chapter":{"stage":[progress as int, ...]}}}. progress is
        /// written even when empty, because the save check requires it.
        /// </summary>
        public string SerializeForFirebase()
        {
            var chapters = new JObject();
            foreach (var chapter in progress)
            {
                var stages = new JObject();
                foreach (var stage in chapter.Value)
                    stages[stage.Key.ToString(CultureInfo.InvariantCulture)] = new JArray(stage.Value.Select(x => (int)x));
                chapters[chapter.Key.ToString(CultureInfo.InvariantCulture)] = stages;
            }

            return new JObject { ["tableName"] = tableName, ["progress"] = chapters }.ToString(Formatting.None);
        }

        /// <summary>
        /// Starts every mission of the stage at None; the mission count comes from the stage chart.
        /// </summary>
        public void CreateProgress(int chapter, int stage)
        {
            AddStage(chapter, stage);

            SaveData();
        }

        MissionProgressType[] AddStage(int chapter, int stage)
        {
            if (!progress.ContainsKey(chapter))
                progress.Add(chapter, new Dictionary<int, MissionProgressType[]>());

            var missions = new MissionProgressType[Singleton<DataManager>.Instance.GetStageData(BattleManager.Type.Normal, stage).BattleCalculator_Step_Enemy_Count.Length];
            progress[chapter][stage] = missions;
            return missions;
        }

        MissionProgressType[] Find(int chapter, int stage)
        {
            return progress.TryGetValue(chapter, out var stages) && stages.TryGetValue(stage, out var missions) ? missions : null;
        }

        /// <summary>
        /// Creates the stage entry if it is missing, then saves.
        /// </summary>
        public void UpdateProgress(int chapter, int stage, int idx, MissionProgressType type)
        {
            var missions = Find(chapter, stage) ?? AddStage(chapter, stage);
            missions[idx - 1] = type;

            SaveData();
        }

        public MissionProgressType GetProgress(int chapter, int stage, int idx)
        {
            var missions = Find(chapter, stage);
            return missions != null && idx > 0 && idx <= missions.Length ? missions[idx - 1] : MissionProgressType.None;
        }

        /// <summary>
        /// True when a mission of the stage is completed but its reward is not yet received.
        /// </summary>
        public bool HasRewardable(int chapter, int stage)
        {
            var missions = Find(chapter, stage);
            return missions != null && missions.Contains(MissionProgressType.Complete);
        }

        /// <summary>
        /// False for a stage never entered.
        /// </summary>
        public bool IsAllReceived(int chapter, int stage)
        {
            var missions = Find(chapter, stage);
            return missions != null && missions.All(x => x == MissionProgressType.Received);
        }

        /// <summary>
        /// True when every stage of the chapter that has missions has all of them received. A
        /// chapter with no such stage in the chart is not clear.
        /// </summary>
        public bool IsChapterClear(int chapter)
        {
            var stages = Singleton<DataManager>.Instance.GetChart<StageTable>("Stage").rows
                .Where(x => x.Chapter_Info == chapter && x.BattleCalculator_Step_Enemy_Count.Length > 0)
                .ToArray();
            return stages.Length > 0 && stages.All(x => IsAllReceived(chapter, x.Idx));
        }

        /// <summary>
        /// True when chapters 1 to chapter are all clear.
        /// </summary>
        public bool IsChapterClearAll(int chapter)
        {
            for (int i = 1; i <= chapter; i++)
            {
                if (!IsChapterClear(i))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Number of stages whose mission at step (1-based) is received.
        /// </summary>
        public int GetAllClearMissionCount(int step)
        {
            return progress.Values.SelectMany(x => x.Values)
                .Count(x => step > 0 && step <= x.Length && x[step - 1] == MissionProgressType.Received);
        }

        /// <summary>
        /// Highest stage whose missions are all received, or 0.
        /// </summary>
        public int GetMaxClearStage()
        {
            return progress.Values.SelectMany(x => x)
                .Where(x => x.Value.Length > 0 && x.Value.All(y => y == MissionProgressType.Received))
                .Select(x => x.Key)
                .DefaultIfEmpty(0)
                .Max();
        }

        public string GetDiagnosticSummary()
        {
            var missions = progress.Values.SelectMany(x => x.Values).SelectMany(x => x).ToArray();
            return $"table={tableName} chapters={progress.Count} stages={progress.Values.Sum(x => x.Count)} " +
                   $"complete={missions.Count(x => x == MissionProgressType.Complete)} received={missions.Count(x => x == MissionProgressType.Received)}";
        }
    }
}
