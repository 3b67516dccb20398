/// <summary>
/// Repairs only values that exceed the production data domain.
/// Rank stores are derived ranking caches and are repaired by clearing their
/// ranking fields.
/// </summary>
public static class UserDataCorruptionRepair
{
    /// <summary>
    /// Values strictly above 100000 count as corrupt; exactly 100000 does not.
    /// </summary>
    public const double ClearlyCorruptedValueThreshold = 100000.0;

    public static bool IsClearlyCorrupted(double value)
    {
        return value > ClearlyCorruptedValueThreshold;
    }

    public static UserDataCorruptionRepairResult Repair(User.GrowthLevelData growth,
                                                        User.GrowthUpgradeData growthUpgrade,
                                                        User.GrowthHighData growthHigh,
                                                        User.GrowthRuneData growthRune,
                                                        User.AvatarData avatar,
                                                        User.MissionData mission)
    {
        UserDataCorruptionRepairResult result = new UserDataCorruptionRepairResult();
        // Only the growth and growth-upgrade levels decide whether anything is repaired; the other
        // tables are used only for resetting.
        bool growthCorruption = ContainsClearlyCorruptedValue(growth != null ? growth.Level : null);
        bool upgradeCorruption = ContainsClearlyCorruptedValue(growthUpgrade != null ? growthUpgrade.Level : null);
        // With no corrupt value here, the result comes back with WasCorruptionDetected left at its
        // default and nothing is touched.
        if (!growthCorruption && !upgradeCorruption)
            return result;

        result.WasCorruptionDetected = true;

        // Preserve all other domains and reset the confirmed contamination.
        result.RecordChangedTable(growth, ResetValues(growth != null ? growth.Level : null));
        // Once triggered, every growth-family Level array is zeroed in full, not just the entries
        // above the threshold; each call passes on how many entries actually changed from a
        // nonzero value.
        result.RecordChangedTable(growthUpgrade, ResetValues(growthUpgrade != null ? growthUpgrade.Level : null));
        result.RecordChangedTable(growthHigh, ResetValues(growthHigh != null ? growthHigh.Level : null));
        result.RecordChangedTable(growthRune, ResetValues(growthRune != null ? growthRune.Level : null));

        result.RecordChangedTable(avatar, ResetAvatarLevels(avatar));
        // Mission guide counts and new-mission counts are both zeroed, and their changes are
        // summed into one count for the mission table.
        int missionChanged = ResetValues(mission != null ? mission.GuideCount : null)
                           + ResetValues(mission != null ? mission.NewMissionCounts : null);
        result.RecordChangedTable(mission, missionChanged);
        return result;
    }

    /// <summary>
    /// Clears cached ranking fields on the player, rank and stage records, skipping any null
    /// record, and returns how many fields were nonzero before.
    /// </summary>
    public static int ResetDerivedRankingState(User.PlayerData player,
                                               User.RankData rank,
                                               User.StageData stage)
    {
        int changed = 0;
        if (player != null)
        {
            changed += ResetValue(ref player.BattleScore);
            changed += ResetValue(ref player.BattleScoreRank);
            changed += ResetValue(ref player.IdleRank);
            changed += ResetValue(ref player.IdleRankDamage);
        }
        if (rank != null)
        {
            changed += ResetValue(ref rank.BattleScore);
            changed += ResetValue(ref rank.IdleRank);
            changed += ResetValue(ref rank.IdleRankPre);
            changed += ResetValue(ref rank.IdleRankPlayTime);
        }
        if (stage != null)
            changed += ResetValue(ref stage.IdleRankDamage);
        return changed;
    }

    private static bool ContainsClearlyCorruptedValue(int[] values)
    {
        if (values == null)
            return false;
        for (int i = 0; i < values.Length; ++i)
            if (IsClearlyCorrupted(values[i]))
                return true;
        return false;
    }

    /// <summary>
    /// Counts only the entries that were nonzero, so a second call on the same array returns 0.
    /// </summary>
    private static int ResetValues(int[] values)
    {
        if (values == null)
            return 0;
        int changed = 0;
        for (int i = 0; i < values.Length; ++i)
        {
            if (values[i] == 0)
                continue;
            ExtensionMethods.SetIntArrayValue(values, i, 0);
            ++changed;
        }
        return changed;
    }

    private static int ResetValues(double[] values)
    {
        if (values == null)
            return 0;
        int changed = 0;
        for (int i = 0; i < values.Length; ++i)
        {
            if (values[i] == 0)
                continue;
            ExtensionMethods.SetDoubleArrayValue(values, i, 0);
            ++changed;
        }
        return changed;
    }

    private static int ResetAvatarLevels(User.AvatarData avatar)
    {
        if (avatar == null || avatar.Levels == null)
            return 0;

        int changed = 0;
        for (int i = 0; i < avatar.Levels.Length; ++i)
        {
            // A slot with a positive limit is reset to level 1, otherwise to 0: Limits {5, 0} and
            // Levels {7, 3} become {1, 0} with 2 changes, and a Limits array shorter than Levels
            // gives 0 for the extra slots.
            int safeValue = avatar.Limits != null && i < avatar.Limits.Length && avatar.Limits[i] > 0 ? 1 : 0;
            if (avatar.Levels[i] == safeValue)
                continue;
            ExtensionMethods.SetIntArrayValue(avatar.Levels, i, safeValue);
            ++changed;
        }
        return changed;
    }

    /// <summary>
    /// Returns 1 only when the value was nonzero, so callers can sum these into a change count.
    /// </summary>
    private static int ResetValue(ref int value)
    {
        if (value == 0)
            return 0;
        value = 0;
        return 1;
    }

    private static int ResetValue(ref double value)
    {
        if (value == 0.0)
            return 0;
        value = 0.0;
        return 1;
    }

    /// <summary>
    /// Null and empty both end as string.Empty, but only a non-empty value counts as a change.
    /// </summary>
    private static int ResetValue(ref string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            value = string.Empty;
            return 0;
        }
        value = string.Empty;
        return 1;
    }
}
