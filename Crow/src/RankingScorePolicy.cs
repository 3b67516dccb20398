using System;
using System.Collections.Generic;

/// <summary>
/// Provider-independent ranking policy.
/// </summary>
public static class RankingScorePolicy
{
    public static bool TryReadScore(object value, out double score)
    {
        score = double.NaN;
        // Only boxed numeric types pass. Strings and bools are rejected even if convertible. Large
        // long, ulong and decimal values may lose precision as double.
        if (!(value is double || value is float || value is long || value is int ||
            value is short || value is byte || value is uint || value is ulong ||
            value is ushort || value is sbyte || value is decimal))
        {
            return false;
        }

        score = Convert.ToDouble(value);
        return IsValidScore(score);
    }

    public static bool IsValidScore(double score)
    {
        return !double.IsNaN(score) && !double.IsInfinity(score) && score >= 0d;
    }

    /// <summary>
    /// Realtime Database numeric query endpoints are inclusive. The previous
    /// representable value is therefore the exclusive predecessor.
    /// </summary>
    public static bool TryGetQueryLowerBound(double score, out double lowerBound)
    {
        lowerBound = double.NaN;
        if (!IsValidScore(score))
            return false;
        // Subtracting one from the bit pattern of a positive finite double gives the next smaller
        // double, e.g. 1.0 becomes 0.9999999999999999. Zero stays 0 because no non-negative value
        // lies below it.
        lowerBound = score == 0d
            ? 0d
            : BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(score) - 1L);
        return true;
    }

    /// <summary>
    /// Competition rank is 1 + strictly greater scores. Every candidate must be
    /// complete; a missing or invalid record invalidates the calculation.
    /// </summary>
    public static int? CalculateRank(
        string ownUid,
        double ownScore,
        IEnumerable<KeyValuePair<string, double>> candidates)
    {
        if (string.IsNullOrEmpty(ownUid) || !IsValidScore(ownScore) || candidates == null)
            return null;

        var ownFound = false;
        var greater = 0;
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrEmpty(candidate.Key) || !IsValidScore(candidate.Value))
                return null;

            if (string.Equals(candidate.Key, ownUid, StringComparison.Ordinal))
            {
                // A differing own score means the candidate set and ownScore disagree, so no rank
                // is returned.
                if (candidate.Value != ownScore)
                    return null;
                ownFound = true;
            }
            else if (candidate.Value > ownScore)
            {
                greater++;
            }
        }

        // Ties share a rank: with scores 10, 10 and 8, both 10s rank 1 and the 8 ranks 3. No own
        // record gives null.
        return ownFound ? (int?)(greater + 1) : null;
    }
}
