/*
 * Row model for the stage select list, with lock, boss and clear flags, position, required battle
 * score, name, type, rewards and missions.
 */
using System.Collections.Generic;

public class StageSelectList : CustomList<StageSelectList.Data>
{
    public class Data
    {
        public bool isLock;
        public bool isBoss;
        public int chapter;
        public int stage;
        public double battleScore;
        public bool isAllReceiveStageMission;
        public string stageName;

        public Chart.StageType stageType;

        public List<CostItem.Data> rewardDatas;
        public List<StageMissionList.Data> missionDatas;
        public bool isClear;
    }
}
