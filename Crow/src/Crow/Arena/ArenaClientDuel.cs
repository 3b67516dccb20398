/*
 * Simulates a deterministic one-on-one arena duel between two client-supplied loadouts and returns
 * a JSON replay whose digest is a SHA-256 over its own compact text. Run validates the ids, seed
 * and rules, parses both actors through ParseActor, and for v3 rules first runs a calibration
 * Engine whose damage totals scale both maximum HP values. The Engine then advances in 50 ms
 * ticks: each Step updates actors, drains scheduled tasks, picks a cast or basic attack for each
 * actor, moves deliveries and resolves the hits queued during the tick. Two SHA-256 random streams
 * derived from the seed drive procs and variance, so the same inputs always replay the same
 * events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crow.Arena
{
    public static class ArenaClientDuel
    {
        public const string RulesVersion = "arena-client-duel-v1";
        public const string RulesVersionV2 = "arena-client-duel-v2";
        public const string RulesVersionV3 = "arena-client-duel-v3";
        public const string NormalizationSharedOpening = "shared-opening-v1";
        /// <summary>
        /// The calibration window is bounded to 1000–20000 ms. These two constants are also reused
        /// as the HP/MP regen interval, the skill id ceiling and the JSON node cap, so changing
        /// them changes those limits too.
        /// </summary>
        public const int CalibrationMsMin = 1000, CalibrationMsMax = 20000;
        public const string Mode = "dev-client-loadout";
        /// <summary>
        /// The duel runs in 50 ms ticks and ends at 45000 ms. More than 24000 emitted events aborts
        /// the battle.
        /// </summary>
        private const int Tick = 50, End = 45000, EventLimit = 24000;
        /// <summary>
        /// These are the only stat names a passive may target, and they are the keys of every
        /// PassiveState.Totals dictionary. "None" is a valid target that no code path reads.
        /// </summary>
        private static readonly string[] PassiveStats = { "None", "Attack_Up_Val", "Attack_Speed_Val", "Move_Speed_Val", "Basic_Attack_Count" };
        /// <summary>
        /// Exact rejects a stats object that has any field missing or any field beyond this set.
        /// </summary>
        private static readonly string[] StatFields = { "maxHp", "maxMp", "attack", "dynamicAttackMultiplier", "attackSpeed", "moveSpeed", "hpRecovery", "mpRecovery", "basicAttackBonusPercent", "globalActiveBonusPercent", "attributeDamageBonusPercent", "criticalChancePercent", "criticalDamageBonusPercent", "basicHitDelaySeconds", "basicAnimationSeconds", "criticalBasicCooldownCount", "damageVarianceMin", "damageVarianceMax", "basicAttackCount" };

        /// <summary>
        /// Returns the engine's replay unchanged for v1. For v2/v3 it stamps in the version and a
        /// copy of the rules, then recomputes the digest. The digest is first blanked so the hash
        /// covers the final content with an empty digest, the same way the engine produced its own
        /// digest.
        /// </summary>
        public static JObject Run(string battleId, string seed, JObject attacker, JObject defender,
            string rulesVersion = RulesVersion, JObject rules = null)
        {
            // The seed must be exactly 64 lowercase hex characters, because RandomStream parses
            // the hashed seeds byte by byte.
            if (!Key(battleId) || seed == null || !Regex.IsMatch(seed, "\\A[a-f0-9]{64}\\z")) Fail("INVALID_ARENA_ACCOUNT_BATTLE_ID");
            // v1 must come without a rules object, and v2 and v3 must come with one. Any other
            // pairing or version string fails.
            if ((rulesVersion != RulesVersion && rulesVersion != RulesVersionV2 &&
                 rulesVersion != RulesVersionV3) ||
                (rules != null) != (rulesVersion != RulesVersion)) Fail("INVALID_ARENA_RULES");
            // Only v3 calibrates. v2 carries rules but keeps each actor's own maxHp.
            int calibrationMs = rulesVersion == RulesVersionV3 ? CalibrationMs(rules) : 0;
            Source first = ParseActor(attacker), second = ParseActor(defender);
            if (first.Uid == second.Uid) Fail("ARENA_ACCOUNT_SELF_BATTLE");
            // A null array makes the Engine fall back to each source's floored maxHp.
            BigInteger[] maximums = calibrationMs <= 0 ? null :
                SharedOpeningMaxHp(battleId, seed, first, second, calibrationMs);
            JObject result = new Engine(battleId, seed, first, second, maximums).Run();
            if (rules == null) return result;
            result["rulesVersion"] = rulesVersion;
            result["rules"] = rules.DeepClone();
            // Assigning "" before hashing keeps the property in place, so the hashed text matches
            // what a verifier gets by blanking the digest of the returned object.
            result["digest"] = "";
            result["digest"] = Hash(result.ToString(Formatting.None));
            return result;
        }
        /// <summary>
        /// Requires the rules object to have exactly the fields hpMultiplier, normalization and
        /// calibrationMs. Only the last two are checked: normalization must be the shared-opening
        /// tag, and calibrationMs must be an integer in range.
        /// </summary>
        public static int CalibrationMs(JObject rules)
        {
            JObject hp = Exact(rules, "hpMultiplier", "normalization", "calibrationMs");
            if (String(hp["normalization"]) != NormalizationSharedOpening) Fail("INVALID_ARENA_RULES");
            int calibration = Int(hp["calibrationMs"], CalibrationMsMin, CalibrationMsMax);
            // Calibration must land on a tick boundary. For example, 5000 passes and 5025 fails.
            if (calibration % Tick != 0) Fail("INVALID_ARENA_RULES");
            return calibration;
        }
        /// <summary>
        /// Runs the opening calibrationMs of the duel with HP frozen, then scales both maxima by
        /// one shared ratio, so neither side's new maximum is below the damage it took plus one.
        /// </summary>
        private static BigInteger[] SharedOpeningMaxHp(string battleId, string seed,
            Source first, Source second, int calibrationMs)
        {
            BigInteger[] taken = new Engine(battleId, seed, first, second,
                calibrating: true).Calibrate(calibrationMs);
            BigInteger[] maximums =
            {
                Integer(first.Stats.MaxHp), Integer(second.Stats.MaxHp)
            };
            // Holds the largest ratio (taken+1)/maxHp seen so far, starting at 1/1, so HP is never
            // scaled down. It is kept as an integer fraction to avoid rounding.
            BigInteger numerator = 1, denominator = 1;
            for (int index = 0; index < 2; index++)
            {
                // Cross-multiplying compares actual/max against numerator/denominator exactly. For
                // maxima 1000 and 2000 with 2999 and 500 taken, side 0 gives 3000/1000 and side 1
                // gives 501/2000, so the ratio becomes 3000/1000.
                BigInteger actual = taken[index] + 1;
                if (actual * denominator > numerator * maximums[index])
                {
                    numerator = actual; denominator = maximums[index];
                }
            }
            // Ceiling division applies the ratio. Continuing the example, the new maxima are
            // 1000·3000/1000 = 3000 and 2000·3000/1000 = 6000.
            return maximums.Select(value => (value * numerator + denominator - 1) / denominator)
                .ToArray();
        }
        /// <summary>
        /// Per-definition runtime state, kept at the same index as its PassiveDefinition. All
        /// fields are value types, so MemberwiseClone yields an independent copy.
        /// </summary>
        private sealed class PassiveSkillState
        {
            public int DataId;
            public int StackCount;
            public double CurrentCool;
            public PassiveSkillState Clone() { return (PassiveSkillState)MemberwiseClone(); }
        }
        /// <summary>
        /// A passive snapshot. Mutators clone it, change the clone, validate it and only then
        /// assign it back to the actor, so a failing change never leaves half-updated state.
        /// Definitions is shared between clones and is never modified.
        /// </summary>
        private sealed class PassiveState
        {
            public List<PassiveDefinition> Definitions;
            public List<PassiveSkillState> Skills;
            public List<int> ActiveIds;
            public Dictionary<string, double> Totals;
            public double PendingCoefficient;
            public PassiveState(List<PassiveDefinition> definitions)
            {
                Definitions = definitions;
                // Skills[i] always belongs to Definitions[i]. Validate and RecordPassives rely on
                // this index pairing.
                Skills = definitions.Select(d => new PassiveSkillState { DataId = d.DataId }).ToList();
                ActiveIds = new List<int>();
                Totals = PassiveStats.ToDictionary(stat => stat, stat => 0.0);
            }
            public PassiveState Clone()
            {
                // The constructor builds fresh lists that the initializer then replaces with
                // copies of this instance's state.
                PassiveState copy = new PassiveState(Definitions)
                {
                    Skills = Skills.Select(s => s.Clone()).ToList(),
                    ActiveIds = new List<int>(ActiveIds), Totals = new Dictionary<string, double>(Totals),
                    PendingCoefficient = PendingCoefficient
                };
                return copy;
            }
            /// <summary>
            /// True when any active passive shares the given SkillId. Callers use it to allow only
            /// one active data id per skill group.
            /// </summary>
            public bool HasSkill(int skillId)
            {
                return ActiveIds.Any(id => Definitions.Find(d => d.DataId == id).SkillId == skillId);
            }
            /// <summary>
            /// Fails with an error code when a total or the pending coefficient is not finite, when
            /// two active ids share a SkillId, or when a stack count lies outside 0..MaxStacks. It
            /// also fails when a cooldown is negative after rounding to single precision.
            /// </summary>
            public void Validate()
            {
                Finite(PendingCoefficient);
                foreach (double total in Totals.Values) Finite(total);
                HashSet<int> skillIds = new HashSet<int>();
                foreach (int id in ActiveIds)
                    if (!skillIds.Add(Definitions.Find(d => d.DataId == id).SkillId))
                        Fail("INVALID_ARENA_ACTIVE_PASSIVE_ID");
                for (int index = 0; index < Skills.Count; index++)
                    if (Skills[index].StackCount < 0 || Skills[index].StackCount > Definitions[index].MaxStacks ||
                        F32(Skills[index].CurrentCool) < 0) Fail("INVALID_ARENA_PASSIVE_SKILL_STATE");
            }
        }
        /// <summary>
        /// Parsed stats. Percent fields stay as given (for example 20 means +20%) and are scaled by
        /// 0.01 where they are used. CriticalChance and CriticalBonus each hold exactly four tiers.
        /// </summary>
        private sealed class Stats
        {
            public double MaxHp, MaxMp, Attack, DynamicAttack, AttackSpeed, MoveSpeed, HpRecovery, MpRecovery, BasicBonus, GlobalBonus, BasicDelay, BasicAnimation, CriticalCooldownCount, VarianceMin, VarianceMax;
            public int BasicCount;
            public Dictionary<string, double> AttributeBonus;
            public double[] CriticalChance, CriticalBonus;
        }
        /// <summary>
        /// A skill as parsed from the actor. Geometry fields were checked against the content
        /// table; Coefficient, Mp, Range and the timing fields come from the client within the
        /// parsed bounds.
        /// </summary>
        private sealed class Skill
        {
            public int Id, HitCount;
            public string Attribute, Delivery;
            public double Coefficient, Mp, Range, CooldownMs, HitDurationMs, AnimationMs, NextReadyMs, DelayMs, LifeMs, ProjectileSpeed, BoxX, BoxZ, CenterX, CenterZ;
            public bool TargetCentered, Rotated;
        }
        /// <summary>
        /// A passive trigger: Condition1 names the event (basic or active attack), Condition2
        /// narrows it, Stat and Coefficient give the effect, Percent is the proc chance and
        /// CoolSeconds how long it stays active.
        /// </summary>
        private sealed class PassiveDefinition
        {
            public int DataId, SkillId, OwnedLevel, MaxStacks;
            public string Condition1, Condition2, Stat;
            public double Coefficient, Percent, CoolSeconds;
        }
        /// <summary>
        /// An actor's validated loadout. It is shared by reference between the calibration and the
        /// real engine and is never mutated.
        /// </summary>
        private sealed class Source { public string Uid, Name; public Stats Stats; public List<Skill> Skills; public List<PassiveDefinition> Passives; public int[] StarpawIds; }
        /// <summary>
        /// Deterministic uniform rolls in 0..9999. Each roll hashes a domain prefix, the 32 seed
        /// bytes and a 4-byte big-endian counter.
        /// </summary>
        private sealed class RandomStream
        {
            private readonly byte[] input;
            private ulong counter;
            public RandomStream(string seed)
            {
                // The trailing NUL is part of the prefix, so the hashed input is the prefix length
                // plus 36 bytes.
                byte[] domain = Encoding.ASCII.GetBytes("crow-arena-roll-v1\0");
                input = new byte[domain.Length + 32 + 4];
                Buffer.BlockCopy(domain, 0, input, 0, domain.Length);
                for (int index = 0; index < 32; index++)
                    input[domain.Length + index] = byte.Parse(seed.Substring(index * 2, 2),
                        NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            /// <summary>
            /// Rejection sampling: the first two hash bytes give 0..65535. Only values below 60000
            /// are accepted, and 60000 is an exact multiple of 10000, so the modulo is unbiased.
            /// </summary>
            public int Draw()
            {
                ulong scratch = counter;
                using (SHA256 sha = SHA256.Create()) for (int attempt = 0; attempt < 32; attempt++)
                {
                    // The counter must fit in the four bytes written below, so a stream allows at
                    // most about 2^32 hashes.
                    if (scratch > uint.MaxValue) Fail("ARENA_RANDOM_EXHAUSTED");
                    int offset = input.Length - 4;
                    input[offset] = (byte)(scratch >> 24); input[offset + 1] = (byte)(scratch >> 16);
                    input[offset + 2] = (byte)(scratch >> 8); input[offset + 3] = (byte)scratch;
                    byte[] bytes = sha.ComputeHash(input); scratch++;
                    int value = bytes[0] * 256 + bytes[1];
                    // Counter advances past every rejected attempt, so later draws never reuse a
                    // hashed input. For example, 61234 is rejected and the next counter is tried,
                    // while 12345 returns 2345.
                    if (value < 60000) { counter = scratch; return value % 10000; }
                }
                // Thirty-two rejections in a row end the battle with this error code instead of
                // looping further.
                Fail("ARENA_RANDOM_REJECTION_LIMIT");
                return 0;
            }
        }
        private class Position { public double X, Z; public Position() { } public Position(double x, double z) { X = x; Z = z; } }
        /// <summary>
        /// A timed move from From to To over [Start, End]. With OutCirc set, the eased curve fronts
        /// the motion, which is applied in UpdateActor.
        /// </summary>
        private sealed class Motion { public Position From, To; public double Start, End; public bool OutCirc; }
        /// <summary>
        /// Live combatant. HP is an integer BigInteger, while MP and stats stay binary64. Busy,
        /// SkillReady, BasicReady and the recovery timestamps are absolute milliseconds.
        /// </summary>
        private sealed class Actor : Position
        {
            public string Id;
            public Source Source;
            public BigInteger Hp, MaxHp;
            /// <summary>
            /// Remaining cooldown in ms per skill id. Every skill starts at 0, and Step only picks
            /// skills at or below 0.
            /// </summary>
            public Dictionary<int, double> Cooldowns = new Dictionary<int, double>();
            /// <summary>
            /// Absolute expiry time per active passive data id. It is filled by RecordPassives and
            /// checked in UpdateActor.
            /// </summary>
            public Dictionary<int, double> Expires = new Dictionary<int, double>();
            public double Mp, MaxMp, Attack, AttackSpeed, MoveSpeed, SkillReady, BasicReady, Busy, HpRecoveryAt, MpRecoveryAt;
            /// <summary>
            /// DelayedGeneration invalidates pending follow-up hits on this actor. CriticalCount
            /// counts critical basic hits toward the cooldown reduction in BasicPassives.
            /// </summary>
            public int Facing, BasicCount, DelayedGeneration, CriticalCount;
            /// <summary>
            /// Set by data id 59000. The next Cast then skips its MP cost and clears the flag.
            /// </summary>
            public bool MpFree;
            public PassiveState Passive;
            public Motion Motion;
        }
        /// <summary>
        /// Damage precomputed at cast time: Tiers[0] is the normal hit and Tiers[1..4] are the
        /// compounded critical tiers. Count and Duration spread follow-up hits.
        /// </summary>
        private sealed class Payload
        {
            public Actor Owner;
            public Skill Skill;
            public double[] Tiers;
            public int Count;
            public double Duration;
        }
        /// <summary>
        /// A hit queued for end-of-tick resolution. Order comes from the shared serial, so
        /// resolution follows queue order. First marks the hit that may schedule follow-ups.
        /// </summary>
        private sealed class PendingHit
        {
            public Actor Target;
            public Payload Payload;
            public bool First;
            public int Order;
        }
        /// <summary>
        /// A deferred action. Time is tick-aligned, and Order breaks ties in the order Schedule was
        /// called.
        /// </summary>
        private sealed class Scheduled { public double Time; public int Order; public Action Run; }
        /// <summary>
        /// A moving or stationary hit box: the box is 2·HalfX by 2·HalfZ, offset by CenterX/CenterZ
        /// in a frame rotated by Angle. Inside remembers last tick's contact so hits fire only on
        /// entry.
        /// </summary>
        private sealed class Delivery : Position
        {
            public int Id;
            public Actor Owner;
            public Payload Payload;
            public string Kind;
            public double Born, Start, End, Angle, Speed, HalfX, HalfZ, CenterX, CenterZ;
            public Position Origin, Direction, ReturnFrom;
            public bool Inside, Captured, Exploded;
        }
        /// <summary>
        /// A resolved hit: Amount is the floored damage, and Tier is 0 for normal or 1–4 for
        /// critical.
        /// </summary>
        private sealed class HitRecord { public PendingHit Hit; public BigInteger Amount; public int Tier; }
        /// <summary>
        /// One duel simulation. A calibrating engine records damage without lowering HP and may
        /// only call Calibrate. A normal engine may only call Run.
        /// </summary>
        private sealed class Engine
        {
            private int time, serial;
            private readonly string battleId;
            private readonly RandomStream random, choiceRandom;
            private readonly Actor[] actors;
            private List<Scheduled> scheduled = new List<Scheduled>();
            private List<Delivery> deliveries = new List<Delivery>();
            private readonly JArray events = new JArray(), initial;
            private readonly List<PendingHit> hits = new List<PendingHit>();
            private readonly bool calibrating;
            private readonly BigInteger[] damageTaken = new BigInteger[2];
            public Engine(string battleId, string seed, Source attacker, Source defender,
                BigInteger[] maxHp = null, bool calibrating = false)
            {
                this.battleId = battleId;
                this.calibrating = calibrating;
                // The two streams are independent: random serves critical and passive procs, and
                // choiceRandom serves damage variance and the cooldown pick for id 59000. Draws on
                // one never shift the other.
                random = new RandomStream(Hash(seed + ":proc"));
                choiceRandom = new RandomStream(Hash(seed + ":choice"));
                // When maxHp is given, index 0 overrides the attacker and index 1 the defender.
                actors = new[] { CreateActor("attacker", attacker,
                    maxHp == null ? (BigInteger?)null : maxHp[0]),
                    CreateActor("defender", defender, maxHp == null ? (BigInteger?)null : maxHp[1]) };
                // Captured before any tick, so the replay's actors field shows the starting state.
                initial = new JArray(actors.Select(Snapshot));
            }
            /// <summary>
            /// The attacker starts at x=-3 facing +x and the defender at x=3 facing -x, six units
            /// apart and so out of basic range until they walk closer.
            /// </summary>
            private Actor CreateActor(string id, Source source, BigInteger? maxHp)
            {
                var s = source.Stats;
                BigInteger actorMaximum = maxHp ?? Integer(s.MaxHp);
                Actor actor = new Actor
                {
                    Id = id, Source = source, Hp = actorMaximum, MaxHp = actorMaximum,
                    Mp = s.MaxMp, MaxMp = s.MaxMp, X = id == "attacker" ? -3 : 3, Z = 0,
                    Facing = id == "attacker" ? 1 : -1, Passive = new PassiveState(source.Passives), BasicCount = 1
                };
                // Every owned skill starts ready. Step indexes Cooldowns by skill id and expects
                // an entry for every skill.
                foreach (var skill in source.Skills) actor.Cooldowns[skill.Id] = 0;
                // Applies the all-zero passive totals so Attack, speeds and BasicCount are set and
                // range-checked before the first tick.
                Refresh(actor, actor.Passive);
                return actor;
            }
            /// <summary>
            /// Adds the truncated passive bonus to the base count. For example, 2 plus a total of
            /// 1.7 gives 3. A result of 0 is treated as 1, and a negative result is kept, which
            /// makes Basic's delayed hit skip.
            /// </summary>
            private int BasicTargetCount(Actor a, PassiveState state)
            {
                double raw = a.Source.Stats.BasicCount + Math.Truncate(state.Totals["Basic_Attack_Count"]);
                if (double.IsNaN(raw) || Double.IsInfinity(raw) || raw < int.MinValue || raw > int.MaxValue)
                    Fail("ARENA_ACCOUNT_BASIC_COUNT_RANGE");
                return raw == 0 ? 1 : (int)raw;
            }
            /// <summary>
            /// Derives live stats from base stats plus passive totals. Attack_Up_Val is scaled by
            /// DynamicAttack, and the speed bonuses by 0.001. For example, AttackSpeed 1 with a
            /// total of 200 gives about 1.2.
            /// </summary>
            private void Refresh(Actor a, PassiveState state)
            {
                Stats s = a.Source.Stats;
                a.Attack = s.Attack + state.Totals["Attack_Up_Val"] * s.DynamicAttack;
                a.AttackSpeed = s.AttackSpeed + state.Totals["Attack_Speed_Val"] * Q(0.001);
                a.MoveSpeed = s.MoveSpeed + state.Totals["Move_Speed_Val"] * Q(0.001);
                a.BasicCount = BasicTargetCount(a, state);
                if (Finite(a.Attack) < 0 || Finite(a.AttackSpeed) <= 0 || Finite(a.MoveSpeed) <= 0) Fail("ARENA_ACCOUNT_SPEED_RANGE");
            }
            /// <summary>
            /// HP and MP are written as floored integer strings. Position stays as raw doubles.
            /// </summary>
            private JObject Snapshot(Actor a)
            {
                return new JObject { ["id"] = a.Id, ["name"] = a.Source.Name, ["maxHp"] = Text(a.MaxHp), ["maxMp"] = Text(a.MaxMp), ["hp"] = Text(a.Hp), ["mp"] = Text(a.Mp), ["x"] = a.X, ["z"] = a.Z, ["skillIds"] = new JArray(a.Source.Skills.Select(s => s.Id)), ["starpawIds"] = new JArray(a.Source.StarpawIds) };
            }
            /// <summary>
            /// The value is floored to an integer string and fails if negative, so every caller
            /// passes a non-negative number.
            /// </summary>
            private void Emit(string type, Actor a, Actor target = null, int skillId = 0, double value = 0, string status = "")
            {
                EmitText(type, a, target, skillId, Text(value), status);
            }
            private void EmitText(string type, Actor a, Actor target, int skillId, string value, string status)
            {
                if (events.Count >= EventLimit) Fail("ARENA_ACCOUNT_EVENT_LIMIT");
                // Hit events report the target's position and resources. All other events report
                // the acting actor's.
                Actor position = type == "hit" && target != null ? target : a;
                events.Add(new JObject
                {
                    ["sequence"] = events.Count, ["timeMs"] = time, ["type"] = type,
                    ["actorId"] = a.Id, ["targetId"] = target == null ? a.Id : target.Id,
                    ["skillId"] = skillId, ["x"] = position.X, ["z"] = position.Z,
                    ["hp"] = Text(position.Hp), ["mp"] = Text(position.Mp),
                    ["value"] = value, ["status"] = status
                });
            }
            /// <summary>
            /// Actors are located by id, so only the ids "attacker" and "defender" map correctly.
            /// </summary>
            private Actor Enemy(Actor a) { return actors[a.Id == "attacker" ? 1 : 0]; }
            /// <summary>
            /// Rounds the due time up to the next tick and never earlier than now. Tasks due at or
            /// after 45000 ms are silently dropped. For example, time 1000 plus 120 ms runs at
            /// 1150.
            /// </summary>
            private void Schedule(double delayMs, Action run)
            {
                double at = Math.Max(time, TickAt(time + delayMs));
                if (at < End) scheduled.Add(new Scheduled { Time = at, Order = serial++, Run = run });
                // Over 4096 pending tasks aborts the battle.
                if (scheduled.Count > 4096) Fail("ARENA_ACCOUNT_SCHEDULE_LIMIT");
            }
            /// <summary>
            /// Computes damage once per cast. For a skill with Attack 1000, global bonus 20,
            /// coefficient 150 and attribute bonus 10, the result is about 1000·1.2·1.5·1.1 = 1980.
            /// Each percent is scaled by the single-precision value of 0.01.
            /// </summary>
            private Payload MakePayload(Actor a, Skill skill)
            {
                Stats s = a.Source.Stats;
                double scale = Q(0.01), baseDamage;
                if (skill != null)
                {
                    double global = F32(1 + F32(s.GlobalBonus) * scale), attribute = F32(1 + F32(s.AttributeBonus[skill.Attribute]) * scale);
                    double coefficient = Finite(skill.Coefficient * scale);
                    baseDamage = Finite(Finite(a.Attack * global) * coefficient);
                    baseDamage = Finite(baseDamage * attribute);
                }
                else baseDamage = Nonnegative(a.Attack * F32(1 + F32(s.BasicBonus) * scale));
                double[] tiers = new double[5];
                tiers[0] = baseDamage;
                // Each critical tier multiplies the previous one. For example, bonuses of 50 for
                // every tier turn 1000 into 1500, 2250, 3375 and 5062.5.
                for (int i = 0; i < 4; i++) tiers[i + 1] = Finite(tiers[i] * Finite(s.CriticalBonus[i] * scale + 1));
                return new Payload { Owner = a, Skill = skill, Tiers = tiers, Count = skill == null ? 1 : skill.HitCount, Duration = skill == null ? 0 : skill.HitDurationMs };
            }
            /// <summary>
            /// Only a living target gets a hit queued. The serial stamp fixes its place in
            /// ResolveHits.
            /// </summary>
            private void Hit(Actor target, Payload payload, bool first = true)
            {
                if (target.Hp > 0) hits.Add(new PendingHit { Target = target, Payload = payload, First = first, Order = serial++ });
            }
            private void Move(Actor a, Position to, double durationMs, bool outCirc = false)
            {
                // Clamps the destination to x in [-8,8] and z in [-4,4]. The duration is rounded
                // up to a tick and is at least 50 ms, so the interpolation never divides by zero.
                a.Motion = new Motion { From = Copy(a), To = new Position(Math.Max(-8, Math.Min(8, to.X)), Math.Max(-4, Math.Min(4, to.Z))), Start = time, End = time + Math.Max(50, TickAt(durationMs)), OutCirc = outCirc };
            }
            /// <summary>
            /// Creates a delivery aimed at the current enemy and emits a projectile event.
            /// </summary>
            private void Spawn(Actor a, Payload payload, string kind, Position origin, double delayMs = 0, double angleOffset = 0)
            {
                Skill skill = payload.Skill;
                Actor target = Enemy(a);
                Position towards = Direction(a, target);
                // Unrotated explosions and magnetic fields keep an axis-aligned box. Every other
                // delivery turns toward the enemy.
                double angle = (kind == "explosion" || kind == "magnetic") && !skill.Rotated
                    ? 0 : Math.Atan2(towards.Z, towards.X) + angleOffset;
                Delivery delivery = new Delivery
                {
                    Id = serial++, Owner = a, Payload = payload, Kind = kind, X = origin.X, Z = origin.Z, Origin = Copy(origin),
                    Direction = new Position(Math.Cos(angle), Math.Sin(angle)), Angle = angle, Born = time, Start = TickAt(time + delayMs),
                    End = TickAt(time + delayMs + skill.LifeMs), Speed = skill.ProjectileSpeed, HalfX = skill.BoxX / 2, HalfZ = skill.BoxZ / 2,
                    CenterX = skill.CenterX, CenterZ = skill.CenterZ
                };
                // A magnetic field exists from the cast onward, so it can capture the target
                // during its arming delay. It then lasts for delay plus life.
                if (kind == "magnetic") { delivery.Start = time; delivery.End = TickAt(time + skill.DelayMs + skill.LifeMs); }
                deliveries.Add(delivery);
                Emit("projectile", a, target, skill.Id, 0, kind);
            }
            /// <summary>
            /// Pays MP unless the mp-free status is set, sets Busy and SkillReady, triggers active
            /// passives, builds the payload and starts the delivery that the skill's Delivery
            /// names.
            /// </summary>
            private void Cast(Actor a, Skill skill)
            {
                Actor target = Enemy(a);
                bool free = a.MpFree;
                // Paying MP restarts the one-second MP regen wait. A free cast leaves the timer
                // alone.
                if (!free) { a.Mp = Math.Max(0, a.Mp - skill.Mp); a.MpRecoveryAt = time + CalibrationMsMin; }
                a.MpFree = false;
                if (free) Emit("statusEnd", a, null, 59000, 0, "mp-free");
                // SkillReady is counted from the end of the animation, so NextReadyMs is a gap
                // after the cast finishes.
                a.Busy = time + TickAt(skill.AnimationMs);
                a.SkillReady = a.Busy + TickAt(skill.NextReadyMs);
                // The cooldown starts only when the animation ends. Until then SkillReady blocks
                // recasting, and scheduled tasks run before action selection in the same tick, so
                // the cooldown is already set by the time the caster is free.
                Schedule(skill.AnimationMs, () => { if (a.Hp > 0) a.Cooldowns[skill.Id] = skill.CooldownMs; });
                // Passives run before MakePayload, so an Attack_Up_Val proc from this cast already
                // raises this cast's damage.
                Activate(a, skill);
                Payload payload = MakePayload(a, skill);
                Emit("cast", a, target, skill.Id, free ? 0 : skill.Mp, skill.Attribute);
                a.Facing = target.X >= a.X ? 1 : -1;
                // A melee hit lands immediately if the target is within 4 units. melee-shoot also
                // fires a projectile below.
                if (skill.Delivery == "melee" || skill.Delivery == "melee-shoot") { if (Distance(a, target) <= 4) Hit(target, payload); }
                // The return skips the remaining branches, so straight and melee-shoot never reach
                // them.
                if (skill.Delivery == "straight" || skill.Delivery == "melee-shoot") { Spawn(a, payload, "straight", Copy(a), skill.DelayMs); return; }
                if (skill.Delivery == "boomerang")
                {
                    // Four boomerangs spaced by a third of the animation. For an animation of 600
                    // ms they spawn at 200, 400, 600 and 800 ms, each from the caster's position
                    // at that time.
                    for (int i = 1; i <= 4; i++)
                    {
                        Schedule(i * TickAt(skill.AnimationMs / 3), () => { if (a.Hp > 0) Spawn(a, payload, "boomerang", Copy(a)); });
                    }
                }
                else if (skill.Delivery == "explosion" || skill.Delivery == "magnetic")
                    Spawn(a, payload, skill.Delivery, skill.TargetCentered ? Copy(target) : Copy(a), skill.DelayMs);
                else if (skill.Delivery == "dash")
                {
                    // Dashes 4 units toward the target over 400 ms. The dash delivery follows the
                    // caster in UpdateDeliveries.
                    Position towards = Direction(a, target);
                    Move(a, new Position(a.X + towards.X * 4, a.Z + towards.Z * 4), 400);
                    Spawn(a, payload, "dash", Copy(a));
                }
                else if (skill.Delivery == "target-move")
                {
                    // Hops to four points around where the target stood at cast time, mirrored by
                    // facing, then returns to the starting point. Each hop takes 45 ms per unit of
                    // distance, rounded up to a tick.
                    Position origin = Copy(a), targetOrigin = Copy(target);
                    int side = a.Facing;
                    Position[] offsets = { new Position(2 * side, 2), new Position(0, -2), new Position(-2 * side, 2), new Position(2 * side, -2) };
                    Action<int> next = null;
                    next = index =>
                    {
                        if (a.Hp <= 0) return;
                        Position goal = index < offsets.Length ? new Position(targetOrigin.X + offsets[index].X, targetOrigin.Z + offsets[index].Z) : origin;
                        // A hop of 2.83 units takes about 127 ms, which rounds up to 150 ms.
                        double duration = TickAt(Distance(a, goal) * 45);
                        Move(a, goal, duration);
                        if (index < offsets.Length) Schedule(Math.Max(50, duration), () => next(index + 1));
                    };
                    Spawn(a, payload, "dash", Copy(a));
                    next(0);
                }
            }
            /// <summary>
            /// Recomputes attack speed and target count from current passives, then sets Busy to
            /// the scaled animation and BasicReady to animation plus one attack interval.
            /// </summary>
            private void Basic(Actor a)
            {
                Stats s = a.Source.Stats;
                a.AttackSpeed = s.AttackSpeed + a.Passive.Totals["Attack_Speed_Val"] * Q(0.001);
                a.BasicCount = BasicTargetCount(a, a.Passive);
                double speed = F32(a.AttackSpeed), delay = F32(s.BasicDelay), animation = F32(s.BasicAnimation);
                if (!(speed > 0) || animation < 0) Fail("UNSCHEDULABLE_ARENA_ATTACK_INPUT");
                // With speed 2 and animation 0.5 s, Busy is 250 ms ahead and BasicReady 750 ms.
                // Single-precision rounding can add a tick: 1/1.25 rounds to slightly above 0.8,
                // so that interval becomes 850 ms.
                double animationMs = TickAt(F32(animation / speed) * 1000);
                a.BasicReady = time + animationMs + TickAt(F32(1 / speed) * 1000); a.Busy = time + animationMs;
                Payload payload = MakePayload(a, null);
                Emit("cast", a, Enemy(a), 0, 0, "basic");
                // A zero hit delay schedules no hit at all. Otherwise the hit lands after
                // delay/speed seconds, provided both actors are alive, they are within 2.5 units
                // and BasicCount is positive.
                if (delay > 0) Schedule(F32(delay / speed) * 1000, () =>
                {
                    Actor target = Enemy(a);
                    if (a.Hp > 0 && target.Hp > 0 && Distance(a, target) <= 2.5 && a.BasicCount > 0) Hit(target, payload);
                });
            }
            /// <summary>
            /// Per-tick upkeep for a living actor: cooldowns, passive expiry, regeneration and
            /// movement.
            /// </summary>
            private void UpdateActor(Actor a)
            {
                if (a.Hp <= 0) return;
                // Cooldowns tick down 0.05 s per tick in single-precision seconds, so 1000 ms
                // becomes about 950 rather than exactly 950.
                foreach (int id in a.Cooldowns.Keys.ToArray()) a.Cooldowns[id] = Math.Max(0, Q(Q(a.Cooldowns[id] / 1000) - Q(0.05)) * 1000);
                // Expiry uses a strict comparison, so a passive expiring at 3000 ms is removed on
                // the 3050 ms tick.
                foreach (KeyValuePair<int, double> pair in a.Expires.ToArray()) if (time > pair.Value) Expire(a, pair.Key);
                Stats s = a.Source.Stats;
                // HP regenerates floor(HpRecovery) per second, capped at the missing amount. Every
                // incoming hit pushes HpRecoveryAt back by 1000 ms, including zero-damage hits.
                if (a.Hp > 0 && a.Hp < a.MaxHp && s.HpRecovery > 0 && time >= a.HpRecoveryAt)
                {
                    BigInteger amount = Integer(s.HpRecovery), granted = BigInteger.Min(a.MaxHp - a.Hp, amount);
                    a.Hp += granted; a.HpRecoveryAt = time + CalibrationMsMin;
                    EmitText("heal", a, null, 0, Text(granted), "hp");
                }
                // MP regen follows the same one-second rhythm, and Cast resets it when MP is paid.
                if (a.Mp >= 0 && a.Mp < a.MaxMp && s.MpRecovery > 0 && time >= a.MpRecoveryAt)
                {
                    double amount = Math.Min(a.MaxMp - a.Mp, s.MpRecovery); a.Mp += amount; a.MpRecoveryAt = time + CalibrationMsMin; Emit("heal", a, null, 0, amount, "mp");
                }
                Position before = Copy(a);
                if (a.Motion != null)
                {
                    // p runs from 0 to 1 over the motion. Once time reaches End, the motion snaps
                    // to To and is cleared.
                    Motion m = a.Motion; double p = Math.Min(1, (time - m.Start) / (m.End - m.Start));
                    // Out-circ easing: sqrt(1-(p-1)²) reaches 0.866 at p=0.5.
                    double shaped = m.OutCirc ? Math.Sqrt(1 - (p - 1) * (p - 1)) : p;
                    a.X = m.From.X + (m.To.X - m.From.X) * shaped; a.Z = m.From.Z + (m.To.Z - m.From.Z) * shaped;
                    if (time >= m.End) a.Motion = null;
                }
                else if (time >= a.Busy)
                {
                    Actor target = Enemy(a); double distance = Distance(a, target);
                    // A free actor walks toward the enemy at MoveSpeed units per second, 0.05 s
                    // per tick, and stops 2.35 apart, inside the 2.5 basic range.
                    if (distance > 2.35) { Position towards = Direction(a, target); double move = Math.Min(distance - 2.35, a.MoveSpeed * .05); a.X += towards.X * move; a.Z += towards.Z * move; }
                }
                // Positions are rounded to single precision every tick, so the replay stays
                // reproducible across readers.
                a.X = Q(a.X); a.Z = Q(a.Z);
                if (Distance(a, before) > .000001) Emit("move", a, null, 0, 0, "");
            }
            /// <summary>
            /// Rotates the point into the box's local frame, subtracts the box offset and measures
            /// how far it lies outside the box. Contact is within 0.3, the actor footprint radius.
            /// For example, HalfX 1 and a local x of 1.2 give 0.2, which counts as contact.
            /// </summary>
            private static bool Touches(Delivery d, Position p)
            {
                double cos = Math.Cos(d.Angle), sin = Math.Sin(d.Angle), dx = p.X - d.X, dz = p.Z - d.Z;
                double localX = dx * cos + dz * sin - d.CenterX, localZ = -dx * sin + dz * cos - d.CenterZ;
                return Hypot(Math.Max(0, Math.Abs(localX) - d.HalfX), Math.Max(0, Math.Abs(localZ) - d.HalfZ)) <= .3;
            }
            /// <summary>
            /// Moves active deliveries, tests contact against the owner's enemy, queues hits, then
            /// prunes expired ones.
            /// </summary>
            private void UpdateDeliveries()
            {
                foreach (Delivery d in deliveries)
                {
                    // A delivery acts only in [Start, End). Before Start it waits in place.
                    if (time < d.Start || time >= d.End) continue;
                    Actor target = Enemy(d.Owner);
                    if (target.Hp <= 0) continue;
                    if (d.Kind == "straight") { d.X += d.Direction.X * d.Speed * .05; d.Z += d.Direction.Z * d.Speed * .05; }
                    else if (d.Kind == "boomerang")
                    {
                        double age = time - d.Start;
                        // A boomerang flies out for its first second, then flies back linearly
                        // over one second toward the owner's current position. It ends a tick
                        // after coming within 0.2 of the owner.
                        if (age < 1000) { d.X += d.Direction.X * d.Speed * .05; d.Z += d.Direction.Z * d.Speed * .05; }
                        else
                        {
                            if (d.ReturnFrom == null) d.ReturnFrom = Copy(d);
                            // The return fraction starts at 0.05 on the first return tick and
                            // reaches 1 after 20 ticks.
                            double p = Math.Min(1, (age - 1000 + 50) / 1000); d.X = d.ReturnFrom.X + (d.Owner.X - d.ReturnFrom.X) * p; d.Z = d.ReturnFrom.Z + (d.Owner.Z - d.ReturnFrom.Z) * p;
                            if (Distance(d, d.Owner) <= .2) d.End = time + Tick;
                        }
                    }
                    else if (d.Kind == "dash") { d.X = d.Owner.X; d.Z = d.Owner.Z; }
                    bool contact = Touches(d, target);
                    if (d.Kind == "magnetic")
                    {
                        // A magnetic field arms once its skill delay has passed since it was born.
                        bool armed = time >= d.Born + d.Payload.Skill.DelayMs;
                        if (!armed && contact) d.Captured = true;
                        bool exploded = false;
                        // On the first armed tick, a target captured during the delay takes one
                        // explosion hit. A new contact on that same tick does not hit again.
                        if (armed && !d.Exploded) { if (d.Captured) { Hit(target, d.Payload); exploded = true; } d.Exploded = true; d.Captured = false; }
                        // After arming, the field behaves like the other kinds: it hits on
                        // entering contact, not while the target stays inside.
                        if (armed && contact && !d.Inside && !exploded) Hit(target, d.Payload);
                    }
                    else if (contact && !d.Inside) Hit(target, d.Payload);
                    // Contact is edge-triggered, so a target must leave and re-enter to be hit
                    // again by the same delivery.
                    d.Inside = contact;
                }
                // A delivery is dropped once its End is one tick or less away.
                deliveries = deliveries.Where(d => d.End > time + Tick).ToList();
                if (deliveries.Count > 1024) Fail("ARENA_ACCOUNT_DELIVERY_LIMIT");
            }
            /// <summary>
            /// Resolves the tick's queued hits in order. It rolls the critical tier and variance,
            /// applies active bonuses or basic-attack passives, schedules multi-hit follow-ups,
            /// then applies damage and emits hit events.
            /// </summary>
            private void ResolveHits()
            {
                List<HitRecord> records = new List<HitRecord>();
                int totalBatches = 0;
                foreach (PendingHit hit in hits.OrderBy(h => h.Order))
                {
                    Actor target = hit.Target; Payload p = hit.Payload; Actor owner = p.Owner;
                    // HP is only lowered after this loop, so every hit queued this tick on a
                    // living target resolves, even if an earlier one will kill.
                    if (target.Hp <= 0) continue; int tier = CriticalTier(owner);
                    Stats s = owner.Source.Stats;
                    // Variance is linear in the draw: 0 gives VarianceMin and 9999 gives
                    // VarianceMax. For example, 0.9–1.1 with draw 4999 gives about 1.0.
                    double hitDamage = p.Tiers[tier] * Q(s.VarianceMin + choiceRandom.Draw() / 9999.0 * (s.VarianceMax - s.VarianceMin));
                    if (p.Skill != null)
                    {
                        // On a skill critical, a critical-trigger passive can add its coefficient
                        // as a percent. Any pending bonus from zero-cooldown passives is then used
                        // up.
                        if (tier > 0) hitDamage *= 1 + CriticalActiveHit(owner) * .01;
                        hitDamage *= ConsumeActiveBonus(owner);
                    }
                    else BasicPassives(owner, tier > 0);
                    BigInteger amount = Integer(hitDamage);
                    // More than 1024 non-zero hits in one tick aborts the battle.
                    if (amount > 0 && ++totalBatches > 1024) Fail("ARENA_BATCH_LIMIT");
                    records.Add(new HitRecord { Hit = hit, Amount = amount, Tier = tier });
                    // Only the first hit of a multi-hit payload schedules the rest. For example,
                    // Count 3 and Duration 500 give follow-ups at +250 and +500 ms.
                    if (hit.First && p.Count > 1)
                    {
                        // Bumping the target's generation cancels follow-ups still pending from
                        // any earlier multi-hit payload on that target.
                        int generation = ++target.DelayedGeneration;
                        double interval = TickAt(p.Duration / (p.Count - 1));
                        for (int extra = 1; extra < p.Count; extra++)
                            Schedule(interval * extra, () => { if (target.Hp > 0 && target.DelayedGeneration == generation) Hit(target, p, false); });
                    }
                }
                hits.Clear();
                // Damage is applied in order of the text "h"+Order, so "h10" sorts before "h9".
                // Amounts are non-negative and HP is clamped at zero, so the final HP does not
                // depend on this order.
                foreach (HitRecord record in records.Where(r => r.Amount > 0).OrderBy(r => "h" + r.Hit.Order, StringComparer.Ordinal))
                {
                    // While calibrating, HP never drops. Damage accumulates per side instead and
                    // feeds SharedOpeningMaxHp.
                    if (calibrating) damageTaken[record.Hit.Target.Id == "attacker" ? 0 : 1] += record.Amount;
                    else record.Hit.Target.Hp = BigInteger.Max(BigInteger.Zero, record.Hit.Target.Hp - record.Amount);
                }
                foreach (HitRecord record in records)
                {
                    // Hit events are emitted after all damage, so each event shows the target's HP
                    // at the end of the tick.
                    record.Hit.Target.HpRecoveryAt = time + CalibrationMsMin;
                    EmitText("hit", record.Hit.Payload.Owner, record.Hit.Target, record.Hit.Payload.Skill == null ? 0 : record.Hit.Payload.Skill.Id, Text(record.Amount), record.Tier > 0 ? "critical:" + record.Tier : "");
                }
            }
            /// <summary>
            /// Runs the opening ticks with no knockout check, because HP never changes in this
            /// mode. It returns a copy of the damage totals.
            /// </summary>
            public BigInteger[] Calibrate(int untilMs)
            {
                if (!calibrating) Fail("ARENA_CALIBRATION_STATE");
                Emit("start", actors[0]);
                for (time = 0; time < Math.Min(untilMs, End); time += Tick) Step();
                return (BigInteger[])damageTaken.Clone();
            }
            /// <summary>
            /// One tick. Actors update from the second tick on, then scheduled tasks, action
            /// choice, deliveries and finally hits.
            /// </summary>
            private void Step()
            {
                foreach (Actor a in actors) if (time > 0) UpdateActor(a);
                // Repeats until no due task remains, so a task that schedules a zero-delay task at
                // the current tick still runs this tick.
                do
                {
                    Scheduled[] ready = scheduled.Where(s => s.Time <= time).OrderBy(s => s.Time).ThenBy(s => s.Order).ToArray();
                    scheduled = scheduled.Where(s => s.Time > time).ToList(); foreach (Scheduled s in ready) s.Run();
                } while (scheduled.Any(s => s.Time <= time));
                foreach (Actor a in actors)
                {
                    // Dead, busy or moving actors take no action. The attacker always chooses
                    // before the defender within a tick.
                    if (a.Hp <= 0 || time < a.Busy || a.Motion != null) continue;
                    double distance = Distance(a, Enemy(a));
                    // Picks the first skill in the loadout's order that is off cooldown,
                    // affordable and within range capped at 4. If none qualifies, it uses a basic
                    // attack within 2.5 units.
                    Skill skill = time >= a.SkillReady ? a.Source.Skills.Find(s => a.Cooldowns[s.Id] <= 0 && a.Mp >= s.Mp && distance <= Math.Min(4, s.Range)) : null;
                    if (skill != null) Cast(a, skill); else if (time >= a.BasicReady && distance <= 2.5) Basic(a);
                }
                UpdateDeliveries();
                ResolveHits();
            }
            public JObject Run()
            {
                if (calibrating) Fail("ARENA_CALIBRATION_STATE");
                Emit("start", actors[0]);
                // Stops after the tick in which someone reaches 0 HP. Because damage lands
                // together at the end of a tick, both can die in the same tick.
                for (time = 0; time < End; time += Tick)
                {
                    Step();
                    if (actors.Any(a => a.Hp <= 0)) break;
                }
                time = Math.Min(time, End);
                string outcome, reason;
                // Both dead is a draw, one dead is a knockout, and otherwise the duel must have
                // reached 45000 ms.
                if (actors[0].Hp == 0 && actors[1].Hp == 0) { outcome = "draw"; reason = "SIMULTANEOUS_DEATH"; }
                else if (actors[0].Hp == 0 || actors[1].Hp == 0) { outcome = actors[0].Hp == 0 ? "loss" : "win"; reason = "KNOCKOUT"; }
                else
                {
                    if (time != End) Fail("ARENA_ACCOUNT_DUEL_DID_NOT_END");
                    // Compares remaining HP fractions by cross-multiplying. For example, 300/1000
                    // against 600/2000 gives 600000 on both sides, and a tie goes to the defender.
                    int comparison = (actors[0].Hp * actors[1].MaxHp).CompareTo(actors[1].Hp * actors[0].MaxHp);
                    outcome = comparison > 0 ? "win" : "loss"; reason = comparison == 0 ? "TIMEOUT_TIE_DEFENDER" : "TIMEOUT_HP";
                }
                foreach (Actor a in actors) if (a.Hp <= 0) Emit("death", a);
                Emit("end", actors[0]);
                JObject result = new JObject { ["outcome"] = outcome, ["reason"] = reason, ["durationMs"] = time, ["attackerHp"] = Text(actors[0].Hp), ["defenderHp"] = Text(actors[1].Hp) };
                // rulesVersion here is always v1. Run overwrites it for v2/v3 and recomputes the
                // digest.
                JObject raw = new JObject { ["schemaVersion"] = 1, ["rulesVersion"] = RulesVersion, ["battleId"] = battleId, ["mode"] = Mode, ["tickMs"] = Tick, ["durationMs"] = time, ["actors"] = initial, ["finalActors"] = new JArray(actors.Select(Snapshot)), ["events"] = events, ["winner"] = outcome == "win" ? "attacker" : outcome == "loss" ? "defender" : "draw", ["result"] = result, ["realAccounts"] = true, ["rewards"] = false, ["productionReady"] = false, ["sourceParityVerified"] = false };
                raw["coverage"] = new JObject { ["activeSkillIds"] = new JArray(actors.SelectMany(a => a.Source.Skills.Select(s => s.Id)).Distinct().OrderBy(id => id)), ["passiveIds"] = new JArray(actors.SelectMany(a => a.Source.Passives.Select(p => p.SkillId)).Distinct().OrderBy(id => id)), ["starpawIds"] = new JArray(actors.SelectMany(a => a.Source.StarpawIds).Distinct().OrderBy(id => id)), ["excludedSubeffects"] = new JArray("magneticDisplacement", "magneticControl", "Boss_Damage_Per", "Hp_Recover_Per_Monster_Kill", "Mp_Recover_Per_Monster_Kill"), ["numericContract"] = "50ms ticks; finite binary64 source damage floored once to BigInt HP; display MP floored, simulation MP binary64; SHA256 independent crit/proc and variance streams", ["geometryContract"] = "2D projected prefab boxes versus 0.3-unit QA actor footprint; discrete 50ms contacts; bounds x±8,z±4", ["unverified"] = new JArray("Unity physics/contact and animation parity", "IL2CPP/device numeric parity", "Dev saved growth history; server compiler authority is separate", "cloud cost/concurrency", "real rewards") };
                // The digest covers the compact JSON with the digest field blanked.
                raw["digest"] = ""; JObject final = raw; final["digest"] = Hash(final.ToString(Formatting.None)); return final;
            }
            /// <summary>
            /// Rolls 0..9999 and succeeds when the roll is at most percent·100. For example, 25
            /// succeeds on 0..2500, which is 2501 of 10000. Zero never consumes a draw.
            /// </summary>
            private bool Proc(double percent)
            {
                if (percent == 0) return false;
                int roll = random.Draw(); double value = F32(percent);
                return value != 0 && roll <= Q(value * 100);
            }
            /// <summary>
            /// Tries the highest tier first and returns the first that procs, as 1–4. Only tiers
            /// with non-zero chance consume a roll from the proc stream.
            /// </summary>
            private int CriticalTier(Actor a)
            {
                for (int tier = 3; tier >= 0; tier--)
                {
                    double chance = F32(a.Source.Stats.CriticalChance[tier]);
                    if (chance != 0 && Proc(chance)) return tier + 1;
                }
                return 0;
            }
            /// <summary>
            /// Emits status events for passives that became active or changed stacks or cooldown,
            /// setting their expiry when they have a cooldown. It emits statusEnd and clears the
            /// expiry for passives that left the active set.
            /// </summary>
            private void RecordPassives(Actor a, PassiveState previous)
            {
                for (int index = 0; index < a.Passive.Skills.Count; index++)
                {
                    PassiveSkillState s = a.Passive.Skills[index], p = previous.Skills[index];
                    // Unchanged passives are skipped. Changed but inactive ones fall through and
                    // emit nothing.
                    if (!(a.Passive.ActiveIds.Contains(s.DataId) && !previous.ActiveIds.Contains(s.DataId)) && s.StackCount == p.StackCount && s.CurrentCool == p.CurrentCool) continue;
                    PassiveDefinition d = a.Passive.Definitions[index];
                    if (a.Passive.ActiveIds.Contains(s.DataId))
                    {
                        if (d.CoolSeconds > 0) a.Expires[s.DataId] = time + d.CoolSeconds * 1000;
                        Emit("status", a, null, s.DataId, s.StackCount, "passive:" + s.DataId);
                    }
                }
                foreach (int id in previous.ActiveIds.Where(id => !a.Passive.ActiveIds.Contains(id)).ToArray())
                {
                    a.Expires.Remove(id); Emit("statusEnd", a, null, id, 0, "passive:" + id);
                }
            }
            /// <summary>
            /// Applies every Active_Skill passive whose attribute filter matches the cast, in
            /// definition order. Each proc stacks, adds to the stat total and may become active.
            /// </summary>
            private void Activate(Actor a, Skill skill)
            {
                PassiveState before = a.Passive, s = before.Clone();
                for (int index = 0; index < s.Definitions.Count; index++)
                {
                    PassiveDefinition d = s.Definitions[index];
                    PassiveSkillState state = s.Skills[index];
                    // The passive with data id 59000 does not proc again while it is active.
                    if (d.OwnedLevel <= 0 || d.Condition1 != "Active_Skill" || (d.Condition2 != "None" && d.Condition2 != skill.Attribute) || (d.DataId == 59000 && s.ActiveIds.Contains(59000))) continue;
                    // A stackable passive procs only below its cap, and a non-stacking one
                    // (MaxStacks 0) only while its count is 0. The roll happens only after the
                    // other conditions pass.
                    if (!((d.MaxStacks > 0 && state.StackCount < d.MaxStacks) || (state.StackCount == 0 && d.MaxStacks == 0)) || !Proc(d.Percent)) continue;
                    state.StackCount = d.MaxStacks == 0 ? 0 : state.StackCount + 1;
                    s.Totals[d.Stat] = Finite(s.Totals[d.Stat] + d.Coefficient);
                    // Zero-cooldown procs also accumulate a pending damage percent, which
                    // ConsumeActiveBonus spends on the next skill hit.
                    if (d.CoolSeconds == 0) s.PendingCoefficient = Finite(s.PendingCoefficient + d.Coefficient);
                    state.CurrentCool = d.CoolSeconds;
                    // Only one data id per skill group can be active. Later procs in the same
                    // group still add stats but are not tracked as active.
                    if (!s.HasSkill(d.SkillId)) s.ActiveIds.Add(d.DataId);
                    if (d.DataId == 59000)
                    {
                        List<Skill> cooled = a.Source.Skills.Where(s2 => a.Cooldowns[s2.Id] > 0).ToList();
                        // Resets one skill chosen uniformly among those cooling down. For example,
                        // a draw of 6667 with 3 candidates picks index 2.
                        if (cooled.Count > 0) a.Cooldowns[cooled[choiceRandom.Draw() * cooled.Count / 10000].Id] = 0;
                        a.MpFree = true; Emit("status", a, null, 59000, 0, "mp-free");
                    }
                    // Validating and refreshing after each proc stops at the first passive that
                    // pushes a stat out of range.
                    s.Validate(); Refresh(a, s);
                }
                s.Validate(); a.Passive = s; RecordPassives(a, before);
            }
            /// <summary>
            /// Applies Basic_Attack passives for one basic hit. A critical hit matches only
            /// Critical passives; a normal hit matches None or Normal.
            /// </summary>
            private void BasicPassives(Actor a, bool critical)
            {
                PassiveState before = a.Passive, s = before.Clone();
                bool changed = false;
                for (int index = 0; index < s.Definitions.Count; index++)
                {
                    PassiveDefinition d = s.Definitions[index];
                    PassiveSkillState state = s.Skills[index];
                    if (d.OwnedLevel <= 0 || d.Condition1 != "Basic_Attack" || (critical ? d.Condition2 != "Critical" : d.Condition2 != "None" && d.Condition2 != "Normal") || (d.MaxStacks > 0 && state.StackCount >= d.MaxStacks) || !Proc(d.Percent)) continue;
                    // A non-stacking passive keeps a stack count of 0. Each proc still adds its
                    // coefficient to the stat total.
                    state.StackCount = d.MaxStacks > 0 ? state.StackCount + 1 : 0; state.CurrentCool = d.CoolSeconds; s.Totals[d.Stat] += d.Coefficient;
                    if (!s.ActiveIds.Contains(d.DataId)) s.ActiveIds.Add(d.DataId);
                    changed = true;
                }
                // State is only replaced and refreshed when at least one passive procced, so a hit
                // with no procs emits no status events.
                if (changed) { s.Validate(); a.Passive = s; Refresh(a, s); RecordPassives(a, before); }
                if (critical)
                {
                    // Every CriticalCooldownCount critical basic hits cut all running cooldowns by
                    // one second. A fractional count such as 2.5 triggers on the third.
                    double count = a.Source.Stats.CriticalCooldownCount;
                    if (count > 0 && ++a.CriticalCount >= count)
                    {
                        a.CriticalCount = 0;
                        foreach (int id in a.Cooldowns.Keys.ToArray()) if (a.Cooldowns[id] > 0) a.Cooldowns[id] = Math.Max(0, Q(Q(a.Cooldowns[id] / 1000) - Q(1)) * 1000);
                    }
                    else if (count <= 0) a.CriticalCount = 0;
                }
            }
            /// <summary>
            /// Activates at most one eligible critical-trigger Active_Skill passive and returns its
            /// coefficient as a percent. It touches no stat totals or stacks.
            /// </summary>
            private double CriticalActiveHit(Actor a)
            {
                PassiveState before = a.Passive, s = before.Clone();
                double accepted = 0;
                for (int index = 0; index < s.Definitions.Count; index++)
                {
                    PassiveDefinition d = s.Definitions[index];
                    if (d.OwnedLevel <= 0 || d.Condition1 != "Active_Skill" || d.Condition2 != "Critical" || s.HasSkill(d.SkillId) || !Proc(d.Percent)) continue;
                    s.ActiveIds.Add(d.DataId); s.Skills[index].CurrentCool = d.CoolSeconds; accepted = d.Coefficient; break;
                }
                s.Validate(); a.Passive = s; RecordPassives(a, before); return accepted;
            }
            /// <summary>
            /// Spends the pending percent from zero-cooldown procs as a multiplier. For example, 30
            /// gives ×1.3. Those passives then leave the active set, while their stat totals stay.
            /// </summary>
            private double ConsumeActiveBonus(Actor a)
            {
                PassiveState before = a.Passive, s = before.Clone();
                double bonus = 1;
                if (s.PendingCoefficient > 0)
                {
                    s.ActiveIds = s.ActiveIds.Where(id => s.Definitions.Find(d => d.DataId == id).CoolSeconds != 0).ToList();
                    bonus = Finite(1 + s.PendingCoefficient * .01); s.PendingCoefficient = 0;
                }
                s.Validate(); a.Passive = s; RecordPassives(a, before); return bonus;
            }
            /// <summary>
            /// Removes an expired passive. It zeroes the stat total for its stat, which clears
            /// contributions from any other passive feeding that stat as well.
            /// </summary>
            private void Expire(Actor a, int id)
            {
                PassiveState before = a.Passive, s = before.Clone();
                int index = s.Definitions.FindIndex(d => d.DataId == id);
                if (index < 0) Fail("UNKNOWN_ARENA_PASSIVE_DATA_ID");
                s.Skills[index].StackCount = 0; s.Skills[index].CurrentCool = 0; s.Totals[s.Definitions[index].Stat] = 0; s.ActiveIds.Remove(id);
                s.Validate(); a.Passive = s; Refresh(a, s); RecordPassives(a, before);
            }
        }
        /// <summary>
        /// Every rule failure throws ArgumentException with the code as its message and aborts the
        /// whole battle.
        /// </summary>
        private static void Fail(string code) { throw new ArgumentException(code); }
        /// <summary>
        /// Ids are 1–128 characters of letters, digits, underscore or hyphen.
        /// </summary>
        private static bool Key(string value) { return value != null && Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{1,128}\\z"); }
        /// <summary>
        /// Normalizes -0 to 0 so the JSON text never contains a negative zero.
        /// </summary>
        private static double Finite(double value) { if (double.IsNaN(value) || double.IsInfinity(value)) Fail("INVALID_ARENA_NUMBER"); return value == 0 ? 0 : value; }
        /// <summary>
        /// Rounds to single precision. The double result carries float rounding into later math.
        /// </summary>
        private static double Q(double value) { return (float)value; }
        /// <summary>
        /// A finite double beyond the float range becomes infinity here and fails.
        /// </summary>
        private static double F32(double value) { return Finite(Q(Finite(value))); }
        private static double Nonnegative(double value) { value = Finite(value); if (value < 0) Fail("INVALID_ARENA_ACCOUNT_NUMBER"); return value; }
        /// <summary>
        /// Floors to an integer. Negative or non-finite values fail.
        /// </summary>
        private static BigInteger Integer(double value) { return new BigInteger(Math.Floor(Nonnegative(value))); }
        private static string Text(double value) { return Integer(value).ToString(CultureInfo.InvariantCulture); }
        private static string Text(BigInteger value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rounds up to a multiple of 50: 120 gives 150, 100 stays 100 and 0 stays 0.
        /// </summary>
        private static double TickAt(double value) { return Math.Ceiling(value / Tick) * Tick; }
        /// <summary>
        /// Scales by the larger component before squaring, so large coordinates cannot overflow.
        /// </summary>
        private static double Hypot(double x, double z)
        {
            x = Math.Abs(x); z = Math.Abs(z); double scale = Math.Max(x, z);
            if (scale == 0) return 0; x /= scale; z /= scale;
            return Math.Sqrt(x * x + z * z) * scale;
        }
        private static double Distance(Position a, Position b)
        {
            return Hypot(a.X - b.X, a.Z - b.Z);
        }
        private static Position Copy(Position a)
        {
            return new Position(a.X, a.Z);
        }
        /// <summary>
        /// Returns a unit vector from a to b. Coincident points use +x, so casts and movement
        /// always have a direction.
        /// </summary>
        private static Position Direction(Position a, Position b)
        {
            double distance = Distance(a, b);
            return distance == 0 ? new Position(1, 0) : new Position((b.X - a.X) / distance, (b.Z - a.Z) / distance);
        }
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text. It is used for digests and to derive the two
        /// random seeds.
        /// </summary>
        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Requires an object whose property count equals the field count and which contains every
        /// named field by exact case, so extra fields are rejected.
        /// </summary>
        private static JObject Exact(JToken token, params string[] fields)
        {
            JObject obj = token as JObject; if (obj == null || obj.Count != fields.Length || fields.Any(field => obj.Property(field, StringComparison.Ordinal) == null)) Fail("INVALID_ARENA_OBJECT_FIELDS"); return obj;
        }
        private static JArray Array(JToken token, int maximum) { JArray values = token as JArray; if (values == null || values.Count > maximum) Fail("INVALID_ARENA_ACCOUNT_ARRAY"); return values; }
        /// <summary>
        /// Accepts only JSON integer or float tokens. Numeric strings and booleans fail, and so do
        /// values outside the range.
        /// </summary>
        private static double Number(JToken value, double minimum = 0, double maximum = double.MaxValue)
        {
            if (value == null || (value.Type != JTokenType.Integer && value.Type != JTokenType.Float)) Fail("INVALID_ARENA_ACCOUNT_NUMBER");
            double number = Finite(value.Value<double>());
            if (number < minimum || number > maximum) Fail("INVALID_ARENA_ACCOUNT_NUMBER");
            return number;
        }
        /// <summary>
        /// Truncation must not change the value, so 3.0 passes and 3.5 fails.
        /// </summary>
        private static int Int(JToken value, int minimum = 0, int maximum = int.MaxValue)
        {
            double number = Number(value, minimum, maximum); if (Math.Truncate(number) != number) Fail("INVALID_ARENA_INTEGER"); return (int)number;
        }
        private static string String(JToken value) { if (value == null || value.Type != JTokenType.String) Fail("INVALID_ARENA_STRING"); return value.Value<string>(); }
        private static string Enum(JToken value, params string[] choices)
        {
            string text = String(value); if (!choices.Contains(text)) Fail("INVALID_ARENA_ENUM"); return text;
        }
        /// <summary>
        /// Walks the JSON iteratively, so deep nesting cannot overflow the stack. It caps the total
        /// token count at 20000 (the CalibrationMsMax value) and nesting at 20 levels. Each
        /// property counts as a token along with its value.
        /// </summary>
        private static void CheckInputSize(JToken token)
        {
            int values = 0;
            Stack<Tuple<JToken, int>> pending = new Stack<Tuple<JToken, int>>();
            pending.Push(Tuple.Create(token, 0));
            while (pending.Count > 0)
            {
                Tuple<JToken, int> entry = pending.Pop();
                if (entry.Item1 == null || ++values > CalibrationMsMax || entry.Item2 > 20) Fail("ARENA_CLIENT_ACTOR_SIZE");
                JContainer container = entry.Item1 as JContainer;
                if (container != null) foreach (JToken child in container.Children()) pending.Push(Tuple.Create(child, entry.Item2 + 1));
            }
            // The compact UTF-8 form must also fit in 1 MiB.
            if (Encoding.UTF8.GetByteCount(token.ToString(Formatting.None)) > 1024 * 1024) Fail("ARENA_CLIENT_ACTOR_SIZE");
        }
        /// <summary>
        /// Validates one actor object into a Source: identity, stats, up to six skills matched
        /// against the content table, up to 64 passives and up to 64 starpaws.
        /// </summary>
        private static Source ParseActor(JObject raw)
        {
            CheckInputSize(raw);
            JObject source = Exact(raw, "uid", "name", "stats", "skills", "passives", "starpaws");
            string uid = String(source["uid"]), name = String(source["name"]);
            if (!Key(uid) || string.IsNullOrWhiteSpace(name) || name.Length > 100) Fail("INVALID_ARENA_ACCOUNT_IDENTITY");
            JObject stats = Exact(source["stats"], StatFields);
            // Every scalar stat is first checked as a non-negative number. The three compound
            // fields are checked after this.
            foreach (string key in StatFields.Except(new[] { "attributeDamageBonusPercent", "criticalChancePercent", "criticalDamageBonusPercent" })) Number(stats[key], 0, double.MaxValue);
            // Attribute bonuses must cover exactly Battle, Spirit and Blast, the keys MakePayload
            // looks up.
            JObject attribute = Exact(stats["attributeDamageBonusPercent"], "Battle", "Spirit", "Blast");
            Stats parsed = new Stats
            {
                MaxHp = Number(stats["maxHp"], 1), MaxMp = Number(stats["maxMp"], 0, double.MaxValue), Attack = Number(stats["attack"], 0, double.MaxValue),
                DynamicAttack = Number(stats["dynamicAttackMultiplier"], 0, double.MaxValue), AttackSpeed = Number(stats["attackSpeed"], 0, double.MaxValue), MoveSpeed = Number(stats["moveSpeed"], 0, double.MaxValue),
                HpRecovery = Number(stats["hpRecovery"], 0, double.MaxValue), MpRecovery = Number(stats["mpRecovery"], 0, double.MaxValue), BasicBonus = Number(stats["basicAttackBonusPercent"], 0, double.MaxValue),
                GlobalBonus = Number(stats["globalActiveBonusPercent"], 0, double.MaxValue), BasicDelay = Number(stats["basicHitDelaySeconds"], 0, 60), BasicAnimation = Number(stats["basicAnimationSeconds"], 0, 60),
                CriticalCooldownCount = Number(stats["criticalBasicCooldownCount"], 0, double.MaxValue), VarianceMin = Number(stats["damageVarianceMin"], 0, double.MaxValue), VarianceMax = Number(stats["damageVarianceMax"], 0, double.MaxValue), BasicCount = Int(stats["basicAttackCount"], 0),
                AttributeBonus = attribute.Properties().ToDictionary(p => p.Name, p => Number(p.Value, 0, double.MaxValue)),
                CriticalChance = CriticalTuple(stats["criticalChancePercent"]), CriticalBonus = CriticalTuple(stats["criticalDamageBonusPercent"])
            };
            // Speeds must stay positive after float rounding. The variance bounds must be ordered
            // and already exactly representable in single precision.
            if (!(F32(parsed.AttackSpeed) > 0) || !(F32(parsed.MoveSpeed) > 0) || parsed.VarianceMin > parsed.VarianceMax || F32(parsed.VarianceMin) != parsed.VarianceMin || F32(parsed.VarianceMax) != parsed.VarianceMax) Fail("INVALID_ARENA_ACCOUNT_STAT_RANGE");
            HashSet<int> skillIds = new HashSet<int>(); List<Skill> skills = new List<Skill>();
            foreach (JToken rawSkill in Array(source["skills"], 6))
            {
                JObject item = rawSkill as JObject; if (item == null) Fail("INVALID_ARENA_SKILL");
                int id = Int(item["id"], 1, CalibrationMsMax);
                // The content entry's property names define the exact field set the client skill
                // must have.
                JObject trusted = ArenaClientDuelContent.Skill(id);
                JObject exact = Exact(rawSkill, trusted.Properties().Select(p => p.Name).ToArray());
                if (!skillIds.Add(id)) Fail("INVALID_ARENA_ACCOUNT_SKILL_ID");
                foreach (string geometryField in new[] { "attribute", "delivery", "delayMs", "lifeMs", "projectileSpeed", "boxX", "boxZ", "centerX", "centerZ", "targetCentered", "rotated" })
                {
                    JToken expected = trusted[geometryField], actual = exact[geometryField];
                    // Numeric geometry is compared by value, so 2 and 2.0 match. Other fields such
                    // as delivery or targetCentered must be deep-equal.
                    if (expected.Type == JTokenType.Integer || expected.Type == JTokenType.Float)
                    {
                        if (Number(actual, double.MinValue, double.MaxValue) != expected.Value<double>()) Fail("INVALID_ARENA_ACCOUNT_GEOMETRY");
                    }
                    else if (!JToken.DeepEquals(expected, actual)) Fail("INVALID_ARENA_ACCOUNT_GEOMETRY");
                }
                skills.Add(new Skill
                {
                    Id = id, Attribute = String(exact["attribute"]), Delivery = String(exact["delivery"]),
                    Coefficient = Number(exact["coefficient"], 0, double.MaxValue), Mp = Number(exact["mp"], 0, double.MaxValue),
                    Range = Number(exact["range"], 0, 100), CooldownMs = Number(exact["cooldownMs"], 0, 3600000), HitCount = Int(exact["hitCount"], 1, 64),
                    HitDurationMs = Number(exact["hitDurationMs"], 0, 3600000), AnimationMs = Number(exact["animationMs"], 0, 3600000), NextReadyMs = Number(exact["nextReadyMs"], 0, 3600000),
                    DelayMs = Number(exact["delayMs"]), LifeMs = Number(exact["lifeMs"]), ProjectileSpeed = Number(exact["projectileSpeed"]), BoxX = Number(exact["boxX"]), BoxZ = Number(exact["boxZ"]), CenterX = Number(exact["centerX"], double.MinValue, double.MaxValue), CenterZ = Number(exact["centerZ"], double.MinValue, double.MaxValue), TargetCentered = exact["targetCentered"].Value<bool>(), Rotated = exact["rotated"].Value<bool>()
                });
            }
            List<PassiveDefinition> passives = new List<PassiveDefinition>();
            HashSet<int> passiveIds = new HashSet<int>();
            // Passive data ids must be unique. SkillId may repeat, grouping passives that exclude
            // each other while active.
            foreach (JToken rawPassive in Array(source["passives"], 64))
            {
                JObject p = Exact(rawPassive, "dataId", "skillId", "ownedLevel", "condition1", "condition2", "stat", "coefficient", "percent", "coolSeconds", "maxStacks");
                PassiveDefinition passive = new PassiveDefinition
                {
                    DataId = Int(p["dataId"], 1), SkillId = Int(p["skillId"], 1), OwnedLevel = Int(p["ownedLevel"], int.MinValue), Condition1 = Enum(p["condition1"], "None", "Basic_Attack", "Active_Skill"),
                    Condition2 = Enum(p["condition2"], "None", "Normal", "Critical", "Battle", "Spirit", "Blast"), Stat = Enum(p["stat"], PassiveStats),
                    Coefficient = Number(p["coefficient"], double.MinValue, double.MaxValue), Percent = F32(Number(p["percent"], double.MinValue, double.MaxValue)), CoolSeconds = F32(Number(p["coolSeconds"])), MaxStacks = Int(p["maxStacks"])
                };
                // The duplicate check happens after parsing, so a malformed duplicate reports its
                // field error first.
                if (!passiveIds.Add(passive.DataId)) Fail("DUPLICATE_ARENA_PASSIVE_DATA_ID");
                passives.Add(passive);
            }
            HashSet<int> starpawIds = new HashSet<int>(); List<int> starpaws = new List<int>();
            // Only starpaw ids reach the Source. The stat name and value are validated and then
            // discarded.
            foreach (JToken rawStarpaw in Array(source["starpaws"], 64))
            {
                JObject p = Exact(rawStarpaw, "id", "stat", "value"); int id = Int(p["id"], 1); string stat = String(p["stat"]); Number(p["value"], double.MinValue, double.MaxValue);
                if (!starpawIds.Add(id) || !Regex.IsMatch(stat, "\\A[A-Za-z][A-Za-z0-9_]{0,127}\\z")) Fail("INVALID_ARENA_ACCOUNT_STARPAW"); starpaws.Add(id);
            }
            return new Source { Uid = uid, Name = name, Stats = parsed, Skills = skills, Passives = passives, StarpawIds = starpaws.ToArray() };
        }
        /// <summary>
        /// Exactly four tiers, each between 0 and 1e9.
        /// </summary>
        private static double[] CriticalTuple(JToken token)
        {
            JArray values = Array(token, 4); if (values.Count != 4) Fail("INVALID_ARENA_ACCOUNT_CRITICAL");
            return values.Select(v => Number(v, 0, 1000000000)).ToArray();
        }
    }
}
