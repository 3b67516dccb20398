/*
 * Tracks damage against one boss with arbitrary-precision integers. The constructor checks a
 * decimal base HP string and a floating-point effective HP. Apply subtracts each hit from the
 * remaining effective HP, and Contribution scales the damage dealt back onto the base HP. After
 * Seal is called, Apply refuses every further hit.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace Crow.Guild
{
    public sealed class GuildBossHpLedger
    {
        public const int MaxBaseDigits = 32;
        public const int MaxEffectiveDigits = 128;
        public BigInteger BaseHp { get; }
        public BigInteger EffectiveHp { get; }
        public BigInteger Remaining { get; private set; }
        /// <summary>
        /// Damage dealt is scaled onto base HP, and integer division rounds down. For example, base
        /// 1000, effective 300 and remaining 100 give 1000*200/300 = 666. EffectiveHp is at least
        /// one, so the division never divides by zero.
        /// </summary>
        public BigInteger Contribution => BaseHp * (EffectiveHp - Remaining) / EffectiveHp;
        public bool IsAlive => Remaining > BigInteger.Zero;
        private bool sealedLedger;
        public void Seal() { sealedLedger = true; }
        public GuildBossHpLedger(string baseHp, double effectiveHp)
        {
            BaseHp = ParseBaseHp(baseHp);
            if (double.IsNaN(effectiveHp) || double.IsInfinity(effectiveHp) || effectiveHp < 1) throw new ArgumentException("Effective HP must be finite and at least one.");
            EffectiveHp = new BigInteger(Math.Floor(effectiveHp));
            if (EffectiveHp.ToString(CultureInfo.InvariantCulture).Length > MaxEffectiveDigits) throw new ArgumentException("Effective HP exceeds the preview bound.");
            Remaining = EffectiveHp;
        }
        public static BigInteger ParseBaseHp(string value)
        {
            // Rejecting a leading '0' gives each value a single spelling. The length cap bounds
            // the size of the number that is parsed.
            if (string.IsNullOrEmpty(value) || value.Length > MaxBaseDigits || value[0] == '0') throw new ArgumentException("Base HP must be a bounded canonical positive integer.");
            for (int i = 0; i < value.Length; i++) if (value[i] < '0' || value[i] > '9') throw new ArgumentException("Invalid base HP.");
            return BigInteger.Parse(value, CultureInfo.InvariantCulture);
        }
        public bool Apply(double hit)
        {
            if (sealedLedger || !IsAlive || double.IsNaN(hit) || double.IsInfinity(hit) || hit < 1) return false;
            var value = new BigInteger(Math.Floor(hit));
            // Clamping the hit to Remaining keeps Remaining from dropping below zero. Math.Floor
            // means a hit of 2.9 removes 2.
            Remaining -= BigInteger.Min(Remaining, value);
            return true;
        }
    }
}
