/*
 * Turns a GachaRate chart row and a pool of eligible items into a weighted draw table.
 * GetGradePercents validates the six grade percents and can apply rate-up by moving probability
 * from Common to Mythic. Build then checks the per-type bucket percents, files each candidate into
 * a grade-by-bucket cell, and splits each cell's probability evenly among its items sorted by ID.
 * Distribution.Draw maps one sample in [0, 1) onto the cumulative weights, and any inconsistency
 * along the way throws instead of yielding a partial table.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

/// <summary>
/// Pure GachaRate adjustment and distribution policy kept independent of Unity.
/// Percentages are Grade 1–6 plus the chart's category/tier bucket order.
/// </summary>
public static class LocalGachaPolicy
{
    public const double RateUpMultiplier = 2.0;
    public const double RateUpMinimumMythicPercent = 0.08;
    private const double PercentTolerance = 0.001;

    public static bool SupportsRateUp(Chart.GachaType type)
    {
        return type == Chart.GachaType.Weapon || type == Chart.GachaType.Core ||
               type == Chart.GachaType.Ring || type == Chart.GachaType.Costume;
    }

    public static double[] GetGradePercents(Chart.GachaRateInfo rates, bool rateUp, int maxGrade = 6)
    {
        if (rates == null)
            throw new ArgumentNullException("rates");
        // Called only for its throw, so an unsupported summon type fails before any percent is
        // read.
        BucketCount(rates.Gacha_Type);
        if (maxGrade < 1 || maxGrade > 6)
            throw new ArgumentOutOfRangeException("maxGrade");

        double[] grades = new double[]
        {
            rates.Common, rates.Uncommon, rates.Rare, rates.Heroic,
            rates.Legendary, rates.Mythic
        };
        ValidatePercents(grades, "grade");
        // Grades above maxGrade must be zero; with maxGrade 4, a positive Legendary or Mythic
        // percent throws.
        for (int i = maxGrade; i < grades.Length; i++)
            if (grades[i] > 0)
                throw new InvalidOperationException("A positive grade probability exceeds the available grade limit.");

        if (rateUp)
        {
            if (!SupportsRateUp(rates.Gacha_Type) || maxGrade < 6)
                throw new InvalidOperationException("Rate-up is unavailable for this summon type or grade limit.");
            // Mythic is doubled but raised to at least 0.08 percent: 0.03 becomes 0.08 (delta
            // 0.05), 0.5 becomes 1.0 (delta 0.5). The delta comes out of Common so the grades
            // still sum to 100.
            double target = Math.Max(grades[5] * RateUpMultiplier, RateUpMinimumMythicPercent);
            double delta = target - grades[5];
            if (delta > grades[0])
                throw new InvalidOperationException("Rate-up would make the common probability negative.");
            grades[0] -= delta;
            grades[5] = target;
        }
        return grades;
    }

    public static Distribution Build(Chart.GachaRateInfo rates, IList<Candidate> candidates,
                                     bool rateUp, int maxGrade = 6)
    {
        double[] grades = GetGradePercents(rates, rateUp, maxGrade);
        if (candidates == null)
            throw new ArgumentNullException("candidates");
        if (candidates.Count == 0)
            throw new InvalidOperationException("The eligible summon pool is empty.");

        int buckets = BucketCount(rates.Gacha_Type);
        // Tier_Percent must have exactly the type's bucket count: 5 for Weapon, Core and Ring, 2
        // for Skill and Artifact, 3 for Costume.
        if (rates.Tier_Percent == null || rates.Tier_Percent.Length != buckets)
            throw new InvalidOperationException("The chart bucket count does not match the summon type.");
        double[] tiers = new double[buckets];
        for (int i = 0; i < buckets; i++) tiers[i] = rates.Tier_Percent[i];
        ValidatePercents(tiers, "bucket");

        // Equipment tiers map to chart buckets in reverse order (bucket count
        // minus tier); other types use a zero-based bucket (Bucket - 1).
        // Artifact items with grade 0 take the single positive grade of the chart.
        bool equipment = IsEquipment(rates.Gacha_Type);
        // For Artifact this throws if more than one grade is positive; other types leave it at 0,
        // so no grade substitution happens.
        int soleArtifactGrade = rates.Gacha_Type == Chart.GachaType.Artifact ?
                                SolePositiveGrade(grades) : 0;
        List<Candidate>[,] index = new List<Candidate>[6, buckets];
        HashSet<int> seen = new HashSet<int>();
        for (int i = 0; i < candidates.Count; i++)
        {
            Candidate c = candidates[i];
            // IDs must be positive and unique across the whole pool, not just within one cell.
            if (c.Id <= 0 || !seen.Add(c.Id))
                throw new InvalidOperationException("The eligible pool contains an invalid or duplicate item ID.");
            int itemGrade = soleArtifactGrade > 0 && c.Grade == 0 ?
                            soleArtifactGrade : c.Grade;
            // For Artifact, every item, after substitution, must carry the chart's sole positive
            // grade.
            if (itemGrade < 1 || itemGrade > maxGrade ||
                (soleArtifactGrade > 0 && itemGrade != soleArtifactGrade))
                throw new InvalidOperationException("An eligible item has an invalid or inconsistent grade.");
            // With 5 equipment buckets, tier 1 lands in chart index 4 and tier 5 in index 0; for
            // Costume, Bucket 1 is index 0. An equipment tier of 0 gives index 5 and throws below.
            int chartBucket = equipment ? buckets - c.Bucket :
                              c.Bucket - 1;
            if (chartBucket < 0 || chartBucket >= buckets)
                throw new InvalidOperationException("An eligible item has an invalid tier or category.");
            List<Candidate> bucket = index[itemGrade - 1, chartBucket];
            if (bucket == null) index[itemGrade - 1, chartBucket] = bucket = new List<Candidate>();
            // The stored copy carries the resolved grade, so an Artifact item given as grade 0
            // appears in the entries with the chart's grade.
            bucket.Add(new Candidate(c.Id, itemGrade, c.Bucket));
        }

        List<Entry> entries = new List<Entry>();
        double total = 0.0;
        for (int grade = 0; grade < grades.Length; grade++)
        {
            for (int bucket = 0; bucket < buckets; bucket++)
            {
                // A cell's percent is the grade percent times the bucket share: Rare 10 with a
                // bucket at 50 gives 5, and two items there weigh 2.5 each. Zero cells are
                // skipped, so items filed only there never appear.
                double cell = grades[grade] * tiers[bucket] / 100.0;
                if (cell <= 0) continue;
                List<Candidate> peers = index[grade, bucket];
                if (peers == null || peers.Count == 0)
                    throw new InvalidOperationException("A positive-probability grade/category has no eligible item.");
                // Sorting by ID makes the entry order, and so which item a given sample hits,
                // independent of the input order.
                peers.Sort((a, b) => a.Id.CompareTo(b.Id));
                double weight = cell / peers.Count;
                if (!IsFinite(weight) || weight <= 0)
                    throw new InvalidOperationException("An item probability is invalid.");
                for (int p = 0; p < peers.Count; p++)
                {
                    Candidate c = peers[p];
                    entries.Add(new Entry(c.Id, c.Grade, c.Bucket, weight));
                    total += weight;
                }
            }
        }
        // The total is near 100 only within the 0.001 tolerance, so Draw scales by TotalWeight
        // rather than by 100.
        if (entries.Count == 0 || !IsFinite(total) || total <= 0)
            throw new InvalidOperationException("The summon distribution has no positive weight.");
        return new Distribution(entries, grades, total);
    }

    /// <summary>
    /// Returns the one-based index of the only positive grade, or 0 when none is positive; a second
    /// positive grade throws.
    /// </summary>
    private static int SolePositiveGrade(double[] grades)
    {
        int result = 0;
        for (int i = 0; i < grades.Length; i++)
        {
            if (grades[i] <= 0) continue;
            if (result != 0)
                throw new InvalidOperationException("Artifact grade must be unambiguous in GachaRate.");
            result = i + 1;
        }
        return result;
    }

    private static bool IsEquipment(Chart.GachaType type)
    {
        return type == Chart.GachaType.Weapon || type == Chart.GachaType.Core ||
               type == Chart.GachaType.Ring;
    }

    private static int BucketCount(Chart.GachaType type)
    {
        if (IsEquipment(type)) return 5;
        if (type == Chart.GachaType.Skill || type == Chart.GachaType.Artifact) return 2;
        if (type == Chart.GachaType.Costume) return 3;
        throw new InvalidOperationException("The summon type is not supported by the local chart policy.");
    }

    /// <summary>
    /// Each value must be finite and non-negative, and the sum must lie within 0.001 of 100.
    /// </summary>
    private static void ValidatePercents(double[] values, string name)
    {
        double total = 0.0;
        for (int i = 0; i < values.Length; i++)
        {
            if (!IsFinite(values[i]) || values[i] < 0)
                throw new InvalidOperationException("The " + name + " probability is invalid.");
            total += values[i];
        }
        if (!IsFinite(total) || Math.Abs(total - 100.0) > PercentTolerance)
            throw new InvalidOperationException("The " + name + " probabilities must sum to 100 percent.");
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public readonly struct Candidate
    {
        public Candidate(int id, int grade, int bucket)
        {
            Id = id;
            Grade = grade;
            Bucket = bucket;
        }

        public int Id { get; }
        public int Grade { get; }
        public int Bucket { get; }
    }

    public readonly struct Entry
    {
        internal Entry(int itemId, int grade, int bucket, double weight)
        {
            ItemId = itemId;
            Grade = grade;
            Bucket = bucket;
            Weight = weight;
        }

        public int ItemId { get; }
        public int Grade { get; }
        public int Bucket { get; }
        public double Weight { get; }
    }

    public sealed class Distribution
    {
        private readonly ReadOnlyCollection<Entry> entries;
        private readonly ReadOnlyCollection<double> gradePercents;
        internal Distribution(List<Entry> source, double[] grades, double total)
        {
            // Copies the entry list and clones the grade array, so later changes to the arguments
            // do not reach the distribution.
            entries = new List<Entry>(source).AsReadOnly();
            gradePercents = Array.AsReadOnly((double[])grades.Clone());
            TotalWeight = total;
        }

        public IReadOnlyList<Entry> Entries { get { return entries; } }
        public IReadOnlyList<double> GradePercents { get { return gradePercents; } }
        public double TotalWeight { get; }

        /// <summary>
        /// Walks the cumulative weights: with weights 2.5, 2.5, 95 and sample 0.03, the target 3
        /// skips the first entry, leaves 0.5, and returns the second.
        /// </summary>
        public Entry Draw(Func<double> random)
        {
            if (random == null) throw new ArgumentNullException("random");
            double sample = random();
            if (!IsFinite(sample) || sample < 0 || sample >= 1)
                throw new ArgumentOutOfRangeException("random", "Random sample must be in [0, 1).");
            double target = sample * TotalWeight;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                if (target < entry.Weight) return entry;
                target -= entry.Weight;
            }
            // Reached only if rounding leaves the target at or past the last weight; the last
            // entry is returned.
            return entries[entries.Count - 1];
        }
    }
}
