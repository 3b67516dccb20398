/*
 * ArenaRankingEntry holds one public ranking row, and ArenaRankingOrder validates a sequence of
 * them and sorts it into a total order, with Top100 cutting the result to the first hundred. The
 * order is rating descending, wins descending, earlier ReachedAt first, larger power, then uid
 * ordinal ascending. Because duplicate uids are rejected, no two rows can compare equal, so the
 * output does not depend on input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Crow.Arena
{
    /// <summary>Public ranking row for presentation and deterministic pre-sorting.</summary>
    public sealed class ArenaRankingEntry
    {
        public string Uid { get; }
        public string Nickname { get; }
        public int Rating { get; }
        public int Wins { get; }
        public long ReachedAt { get; }
        public string Power { get; }

        public ArenaRankingEntry(string uid, string nickname, int rating, int wins,
                                 long reachedAt, string power)
        {
            Uid = uid;
            Nickname = nickname;
            Rating = rating;
            Wins = wins;
            ReachedAt = reachedAt;
            Power = power;
        }
    }

    /// <summary>
    /// Total order for public Arena ranking rows. A smaller reach time is
    /// better; the integer power string compares first by decimal digit count
    /// and then lexicographically to remain exact for values above double.MaxValue.
    /// </summary>
    public static class ArenaRankingOrder
    {
        /// <summary>
        /// Also used by the ranking view to size its podiums plus list rows.
        /// </summary>
        public const int MaximumRank = 100;

        /// <summary>
        /// Truncation happens after full validation and sorting, so an invalid entry anywhere in
        /// the input still throws.
        /// </summary>
        public static ArenaRankingEntry[] Top100(IEnumerable<ArenaRankingEntry> entries)
        {
            ArenaRankingEntry[] ordered = All(entries);
            if (ordered.Length > MaximumRank)
                Array.Resize(ref ordered, MaximumRank);
            return ordered;
        }

        /// <summary>
        /// Any null entry, blank or duplicate uid (compared ordinally), rating below 1000, negative
        /// wins or reach time, or malformed power throws ArgumentException for the whole input.
        /// </summary>
        public static ArenaRankingEntry[] All(IEnumerable<ArenaRankingEntry> entries)
        {
            if (entries == null) throw new ArgumentNullException(nameof(entries));
            var buffer = new List<ArenaRankingEntry>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ArenaRankingEntry entry in entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Uid) ||
                    !seen.Add(entry.Uid) || entry.Rating < 1000 || entry.Wins < 0 ||
                    entry.ReachedAt < 0 || !IsPower(entry.Power))
                    throw new ArgumentException("Invalid Arena ranking snapshot.", nameof(entries));
                buffer.Add(entry);
            }
            buffer.Sort(Compare);
            return buffer.ToArray();
        }

        /// <summary>
        /// Accepts only ASCII digits with no leading zero, so a longer string always means a larger
        /// number and equal lengths compare numerically by ordinal order.
        /// </summary>
        private static bool IsPower(string value)
        {
            // Smallest representation of zero remains valid even if no player
            // has accumulated enough battle power to enter the ranking.
            if (string.IsNullOrEmpty(value) || (value.Length > 1 && value[0] == '0'))
                return false;
            foreach (char c in value)
                if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// Power is compared without parsing: "1000" beats "999" on length alone, and "1200" beats
        /// "1100" on the ordinal comparison.
        /// </summary>
        private static int Compare(ArenaRankingEntry left, ArenaRankingEntry right)
        {
            int result = right.Rating.CompareTo(left.Rating);
            if (result != 0) return result;
            result = right.Wins.CompareTo(left.Wins);
            if (result != 0) return result;
            result = left.ReachedAt.CompareTo(right.ReachedAt);
            if (result != 0) return result;
            result = right.Power.Length.CompareTo(left.Power.Length);
            if (result != 0) return result;
            result = string.CompareOrdinal(right.Power, left.Power);
            return result != 0 ? result :
                string.CompareOrdinal(left.Uid, right.Uid);
        }
    }
}
