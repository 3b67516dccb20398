/*
 * Merges consecutive skill-upgrade records into one Snapshot as long as each step continues the
 * previous one, keeping the first step's before values, the last step's after values, a step count
 * and the total charge. When a step does not continue the pending batch, Add returns the finished
 * batch as a rollover and starts a new one. A batch reaching MaxSteps is returned at once. The
 * caller must call Take to get the final partial batch. The Number helpers format values with the
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// Batches successful unit-training upgrades without changing gameplay state or
// weakening the logged currency arithmetic audit. Every value remains explicit.
public sealed class SkillTrainingLogBatch<TContext>
{
    public const int MaxSteps = 32;

    /// <summary>
    /// Before values come from the first merged step and after values from the latest one;
    /// OperationId stays the same for the whole batch.
    /// </summary>
    public sealed class Snapshot
    {
        public readonly TContext Context;
        public readonly string OperationId;
        public readonly int SkillId;
        public readonly int Attribute;
        public readonly int BeforeLevel;
        public readonly int AfterLevel;
        public readonly int BeforeLimit;
        public readonly int AfterLimit;
        public readonly int StepCount;
        public readonly double BeforeWallet;
        public readonly double AfterWallet;
        public readonly double Charged;

        internal Snapshot(TContext context, string operationId, int skillId, int attribute,
            int beforeLevel, int afterLevel, int beforeLimit, int afterLimit, int stepCount,
            double beforeWallet, double afterWallet, double charged)
        {
            Context = context;
            OperationId = operationId;
            SkillId = skillId;
            Attribute = attribute;
            BeforeLevel = beforeLevel;
            AfterLevel = afterLevel;
            BeforeLimit = beforeLimit;
            AfterLimit = afterLimit;
            StepCount = stepCount;
            BeforeWallet = beforeWallet;
            AfterWallet = afterWallet;
            Charged = charged;
        }
    }

    Snapshot pending;

    public Snapshot Add(TContext context, int skillId, int attribute, int beforeLevel,
        int afterLevel, int beforeLimit, int afterLimit, double beforeWallet,
        double afterWallet, double charged)
    {
        Snapshot rollover = null;
        // A step continues the batch only for the same context, skill and attribute, and when its
        // before level, limit and wallet exactly equal the batch's after values. The wallet
        // comparison uses exact double equality.
        if (pending != null &&
            (!EqualityComparer<TContext>.Default.Equals(pending.Context, context) ||
             pending.SkillId != skillId || pending.Attribute != attribute ||
             pending.AfterLevel != beforeLevel || pending.AfterLimit != beforeLimit ||
             pending.AfterWallet != beforeWallet))
        {
            // Take clears pending, so the snapshot built next starts fresh with a new OperationId
            // and the given before values.
            rollover = Take();
        }

        // Example: a step from level 3 to 4 charging 10, then a step from 4 to 5 charging 12,
        // gives BeforeLevel 3, AfterLevel 5, StepCount 2 and Charged 22.
        pending = new Snapshot(context, pending?.OperationId ?? Guid.NewGuid().ToString("N"), skillId,
            attribute, pending?.BeforeLevel ?? beforeLevel, afterLevel,
            pending?.BeforeLimit ?? beforeLimit, afterLimit, (pending?.StepCount ?? 0) + 1,
            pending?.BeforeWallet ?? beforeWallet, afterWallet, (pending?.Charged ?? 0d) + charged);
        // A rollover always leaves the new batch at 1 step, below 32, so a call never has two
        // batches to return.
        return pending.StepCount >= MaxSteps ? Take() : rollover;
    }

    public Snapshot Take()
    {
        Snapshot result = pending;
        pending = null;
        return result;
    }

    public static string Number(double value)
    {
        // The R format round-trips, so the logged wallet amounts parse back to the same doubles.
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    public static string Number(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
