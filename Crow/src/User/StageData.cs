/*
 * Holds the player's stage progress: the highest main stage reached and the one selected, boss
 * stages cleared at least once, the stage reached and clear count per dungeon, weekly gate-stage
 * progress, and the best idle rank damage. RegistData snapshots every field into DataManager, and
 * GetParam sends back only the fields reported as changed against those snapshots, comparing lists
 * and dictionaries in their ToPlainValues form. Most progress methods only move values upward and
 * save after a change; the gate stage resets when its last play time falls in a different week.
 */
using System.Collections.Generic;
using Crow;
using LitJson;

namespace User
{
    public class StageData : UserData
    {
        // 일반던전(메인스테이지) 스테이지 진행 횟수
        public int NormalStage;
        public int SelectedNormalStage; // 현재 선택된 스테이지
        // 보스 스테이지 클리어 스테이지(상시 클리어 가능) : 보스스테이지 였다면 처음 클리어시만 저장해둠
        public List<int> ClearedBossStage = new List<int>();

        // 던전 스테이지 진행 횟수
        public Dictionary<BattleManager.Type, int> DungeonStage;
        /// <summary>
        /// Accumulated clears per dungeon type; ClearDungeonStage recreates it if it is null.
        /// </summary>
        public Dictionary<BattleManager.Type, int> DungeonClearCount;

        // 관문 스테이지 진행 횟수
        public int CurrentClearGateStage;
        // 관문 스테이지에 처음 입장한 시간(일주일마다 초기화 시키기 위함)
        public string GateStagePlayTime;

        // 한 명의 몬스터 처치자로 존재하여 누적 데미지를 측정할 때의 누적 데미지
        public double IdleRankDamage;
        // 위 'Rank' 리워드의 마지막 지급 Idx를 기록해두기
        public int IdleRankDamageRewardedIdx;

        public override UserData Create(string name)
        {
            // A fresh record starts at stage 1 for the main stage and for the avatar and coin
            // dungeons; other dungeon types read 1 through the fallback in GetDungeonStage.
            // Nothing is registered here.
            tableName = name;

            GateStagePlayTime = "";
            NormalStage = 1;
            SelectedNormalStage = 1;

            DungeonStage = new Dictionary<BattleManager.Type, int>();
            DungeonStage.Add(BattleManager.Type.AvatarStage, 1);
            DungeonStage.Add(BattleManager.Type.CoinStage, 1);
            DungeonClearCount = new Dictionary<BattleManager.Type, int>();
            return this;
        }

        public override void RegistData()
        {
            // GetParam compares against these snapshots under the same keys, so a key added to one
            // method must be added to the other, or that field is never sent.
            Singleton<DataManager>.Instance.RegistUserData(this.tableName, "NormalStage", NormalStage);
            Singleton<DataManager>.Instance.RegistUserData(this.tableName, "SelectedNormalStage", SelectedNormalStage);
            Singleton<DataManager>.Instance.RegistUserData(this.tableName, "ClearedBossStage", ClearedBossStage.ToPlainValues()); // ToPlainValues는 리스트를 다룰 때 사용, 쉽게말해 JSNON.parse(JSON.stringify()) 같은 작업을 자동으로 해줌
            Singleton<DataManager>.Instance.RegistUserData(this.tableName, "DungeonStage", DungeonStage.ToPlainValues());
            Singleton<DataManager>.Instance.RegistUserData(this.tableName, "DungeonClearCount", DungeonClearCount.ToPlainValues());
            Singleton<DataManager>.Instance.RegistUserData(this.tableName, "CurrentClearGateStage", CurrentClearGateStage);
            Singleton<DataManager>.Instance.RegistUserData(this.tableName, "GateStagePlayTime", GateStagePlayTime);
            Singleton<DataManager>.Instance.RegistUserData(this.tableName, "IdleRankDamage", IdleRankDamage);
            Singleton<DataManager>.Instance.RegistUserData(this.tableName, "IdleRankDamageRewardedIdx", IdleRankDamageRewardedIdx);
        }


        // 갱신된 사항 갱신
        public override Param GetParam()
        {
            // 현재 NRE 이슈가 있어 강제 초기화
            if (string.IsNullOrEmpty(GateStagePlayTime))
                GateStagePlayTime = "";

            // Lists and dictionaries are flattened with ToPlainValues for both the comparison and
            // the payload, matching the form registered in RegistData.
            Param originParam = new Param();
            if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "NormalStage", NormalStage))
            {
                originParam.Add("NormalStage", NormalStage);
            }
            if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "SelectedNormalStage", SelectedNormalStage))
            {
                originParam.Add("SelectedNormalStage", SelectedNormalStage);
            }
            if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "DungeonStage", DungeonStage.ToPlainValues()))
            {
                originParam.Add("DungeonStage", DungeonStage.ToPlainValues());
            }
            if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "DungeonClearCount", DungeonClearCount.ToPlainValues()))
            {
                originParam.Add("DungeonClearCount", DungeonClearCount.ToPlainValues());
            }

            if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "ClearedBossStage", ClearedBossStage.ToPlainValues()))
            {
                originParam.Add("ClearedBossStage", ClearedBossStage.ToPlainValues());
            }
            if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "CurrentClearGateStage", CurrentClearGateStage))
            {
                originParam.Add("CurrentClearGateStage", CurrentClearGateStage);
            }
            if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "GateStagePlayTime", GateStagePlayTime))
            {
                originParam.Add("GateStagePlayTime", GateStagePlayTime);
            }

            if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "IdleRankDamage", IdleRankDamage))
            {
                originParam.Add("IdleRankDamage", IdleRankDamage);
            }
            if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, "IdleRankDamageRewardedIdx", IdleRankDamageRewardedIdx))
            {
                originParam.Add("IdleRankDamageRewardedIdx", IdleRankDamageRewardedIdx);
            }

            return originParam;
        }

        #region Main Stage(Normal, Boss) 관련
        // 일반 던전 스테이지 진행 횟수 증가
        public void UpdateNormalStage(int idx)
        {
            // Keeps the highest stage: with NormalStage 5, idx 3 changes nothing and skips the
            // save, while idx 7 stores 7 and saves.
            if (NormalStage < idx)
            {
                NormalStage = idx;
                SaveData(false, true);
            }
        }

        // 일반 스테이지 변경
        public void SelectNormalStage(int idx)
        {
            // Unlike UpdateNormalStage, any index is accepted, and a save happens on every call.
            SelectedNormalStage = idx;
            SaveData(false, true);
        }
        #endregion

        #region Dungeon Stage 관련
        // 던전 스테이지 진행 정보(도달)
        public int GetDungeonStage(BattleManager.Type type)
        {
            // Dungeon types with no entry read as stage 1.
            if (DungeonStage.ContainsKey(type))
            {
                return DungeonStage[type];
            }

            return 1;
        }
        #endregion

        #region Gate Stage 관련
        public int GetGateStageIdx()
        {
            // When a play time exists and is not in the same week as the current UTC time, the
            // gate resets to stage 1 and the time moves to now; an empty time skips this check.
            // The reset is not saved here and persists with the next save.
            if(!string.IsNullOrEmpty(GateStagePlayTime) && !GateStagePlayTime.ToDateTime().IsSameWeek(Singleton<ACManager>.Instance.dateTimeUtc))
            {
                Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/GateStage/Dungeon/Reset"));
                // Stored with DateTime.ToString, the same form ClearDungeonStage writes.
                GateStagePlayTime = Singleton<ACManager>.Instance.dateTimeUtc.ToString();
                CurrentClearGateStage = 1;
            }

            // A gate value of 0 is reported as stage 1.
            if (CurrentClearGateStage == 0)
                return 1;
            else
                return CurrentClearGateStage;
        }
        #endregion

        // 던전클리어(던전 진행도 증가)
        public void ClearDungeonStage(BattleManager.Type type, int stage, int count)
        {
            // The reached stage becomes the larger of its current value and stage + 1: at 4,
            // clearing stage 4 gives 5, while clearing stage 2 leaves 4. A type without an entry
            // starts at 2, whatever stage is passed.
            if (DungeonStage.ContainsKey(type))
            {
                if (DungeonStage[type] < stage + 1)
                    DungeonStage[type] = stage + 1;
            }
            else {
                DungeonStage.Add(type, 2);
            }

            if (DungeonClearCount == null)
                DungeonClearCount = new Dictionary<BattleManager.Type, int>();

            // Clear counts accumulate: counts of 3 then 2 give 5.
            if (DungeonClearCount.ContainsKey(type))
            {
                DungeonClearCount[type] += count;
            }
            else
            {
                DungeonClearCount.Add(type, count);
            }

            // 관문 보스 스테이지 -- 관문 시간 설정, 최고기록 갱신시키기
            if (type == BattleManager.Type.GateStage)
            {
                // The gate stage is set straight to stage + 1 without comparing it with the
                // previous value, and the play time is restamped, which is the time
                // GetGateStageIdx checks against the current week.
                GateStagePlayTime = Singleton<ACManager>.Instance.dateTimeUtc.ToString();
                CurrentClearGateStage = stage + 1;
            }

            SaveData(false, true);

        }

        // 일반 보스스테이지 클리어
        public void ClearNormalBossStage(int stage)
        {
            // Each boss stage is stored once; repeat clears neither add a duplicate nor save.
            if (!ClearedBossStage.Contains(stage))
            {
                ClearedBossStage.Add(stage);
                SaveData(false, true);
            }

        }
        public bool IsClearedStage(int stage)
        {
            return ClearedBossStage.Contains(stage);
        }

        public StageData() {
            
        }

        /// <summary>
        /// 기록 갱신 여부를 판정하여 score 값을 대입 - 일단은 평가과 도달 데미지라고 생각
        /// </summary>
        /// <param name="score"></param>
        public void UpdateIdleRankScore(double score)
        {
            // Keeps the highest score and saves only when it rises; IdleRankDamageRewardedIdx is
            // not touched here.
            if(IdleRankDamage < score)
            { 
                IdleRankDamage = score; 
                SaveData(false, true);
            }
        }
    }
}
