/// <summary>
/// Whether a stage may be entered from the stage select list. The reason is only worked out
/// when the stage is pressed. The core overload takes plain values only, so it is testable.
///
/// The order is contractual - raising the battle score outranks clearing the boss stage, and
/// clearing the boss stage outranks reaching an unvisited chapter - so each problem has one reason
/// no matter how many of them a stage also has.
/// </summary>
public static class StageEntryRule
{
    /// <summary>
    /// The order of checks in Evaluate sets the priority, not the order of these values.
    /// </summary>
    public enum Block
    {
        // It can be entered.
        None,

        // The battle score has not reached the stage's required battle score.
        BattleScore,

        // The stage's normal boss stage counts as cleared.
        BossStageCleared,

        // The furthest chapter ever reached is still below this stage's chapter.
        ChapterLocked,
    }

    /// <summary>
    /// Pure function. It returns the first failing check, so a stage failing several checks reports
    /// only one.
    /// </summary>
    public static Block Evaluate(double requiredBattleScore, double battleScore,
                                 bool bossStageCleared, int targetChapter, int? lastReachedChapter)
    {
        // Strict comparison: a score of 1000 against a requirement of 1000 may enter.
        if (requiredBattleScore > battleScore)
            return Block.BattleScore;

        if (bossStageCleared)
            return Block.BossStageCleared;

        // A null chapter skips this check, so missing stage data never locks a chapter. With
        // chapter 3 reached, chapter 4 is locked and chapter 3 is open.
        if (lastReachedChapter.HasValue && targetChapter > lastReachedChapter.Value)
            return Block.ChapterLocked;

        return Block.None;
    }

    /// <summary>
    /// The last normal stage gives the furthest chapter the player has reached, or nothing when
    /// it has no stage data.
    /// </summary>
    public static Block Evaluate(StageSelectList.Data stage, int targetChapter)
    {
        var master = Singleton<DataManager>.Instance;

        // Reads the live singletons, so this overload cannot run without them. The ?. gives null
        // when GetStageData returns null.
        return Evaluate(
            stage.battleScore,
            Singleton<StatusManager>.Instance.BattleScore.Value,
            master.IsCleardNormalBossStage(stage.stage),
            targetChapter,
            master.GetStageData(BattleManager.Type.Normal, master.GetLastNormalStage())?.Chapter_Info);
    }

    /// <summary>
    /// The locale key of the notice, or null when the stage can be entered.
    /// </summary>
    public static string MessageKey(Block block)
    {
        // None, and any value without a case, gives null. A new Block needs its own case here to
        // get a notice.
        switch (block)
        {
            case Block.BattleScore:
                return "Popup/Notice/StagePortal/Not_Enter/BattleScore";

            case Block.BossStageCleared:
                return "Popup/Notice/StagePortal/Not_Enter/Boss_Stage_Clear";

            case Block.ChapterLocked:
                return "Popup/Notice/StagePortal/Not_Enter/Before_Stage_Boss_Kill";

            default:
                return null;
        }
    }
}
