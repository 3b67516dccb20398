/*
 * Describes a fixed rule that leaves saved timed buffs out of arena combat. Review validates a
 * version string and a side and returns a review object. Every property of that object is a
 * constant except Side.
 */
using System;

namespace Crow.Arena {
public static class ArenaTimedBuffPolicy {
    public const string Version = "arena-timed-buff-excluded-v1";
    public const string Scope = "saved-BuffData-only";
    /// <summary>
    /// Version must match exactly under ordinal comparison, and side must be "attacker" or
    /// "defender". Otherwise Review throws an ArgumentException whose message is a code rather than
    /// prose.
    /// </summary>
    public static ArenaTimedBuffPolicyReview Review(string side, string version) {
        if (!string.Equals(version, Version, StringComparison.Ordinal)) {
            throw new ArgumentException("INVALID_ARENA_TIMED_BUFF_POLICY_VERSION", "version");
        }
        if (side != "attacker" && side != "defender") {
            throw new ArgumentException("INVALID_ARENA_TIMED_BUFF_POLICY_SIDE", "side");
        }
        return new ArenaTimedBuffPolicyReview(side);
    }
}

public sealed class ArenaTimedBuffPolicyReview {
    /// <summary>
    /// Internal, so instances come only from Review after both checks pass.
    /// </summary>
    internal ArenaTimedBuffPolicyReview(string side) { Side = side; }
    public string PolicyVersion { get { return ArenaTimedBuffPolicy.Version; } }
    public string Scope { get { return ArenaTimedBuffPolicy.Scope; } }
    public string Side { get; private set; }
    public string Mode { get { return "excluded"; } }
    /// <summary>
    /// Buffs contribute nothing, which means no expiry times ever need evaluating.
    /// </summary>
    public double Contribution { get { return 0; } }
    public bool ContributionResolvedByPolicy { get { return true; } }
    public bool ExpiryEvaluationRequired { get { return false; } }
    public bool AdvertisingRewardBuffAffected { get { return false; } }
    public bool SkillStatusAffected { get { return false; } }
    public bool StarpawAffected { get { return false; } }
    public bool NormalCombatAffected { get { return false; } }
    public bool ActorReady { get { return false; } }
    public bool GrantsEnabled { get { return false; } }
}
}
