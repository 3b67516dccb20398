/*
 * Checks a server JSON report of each guild member's damage for the current week and turns it into
 * read-only snapshot objects. GuildMemberContributionSnapshot.Parse checks the outer envelope, the
 * week window and every ranked row, and calls GuildMemberContributionAppearance.Parse for each
 * row's optional appearance block. Any failed check or thrown exception makes the snapshot parse
 * return null, so callers get either a fully consistent ranking or nothing.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Newtonsoft.Json.Linq;

namespace Crow.Guild {
	/// <summary>
	/// One ranked row, filled only by code in this assembly through the internal setters;
	/// DamageUnits keeps the wire text, and Appearance is null when the row has none.
	/// </summary>
	public sealed class GuildMemberContributionEntry {
		public int Rank { get; internal set; }
		public string Nickname { get; internal set; }
		public string DamageUnits { get; internal set; }
		public bool IsMe { get; internal set; }
		public GuildMemberContributionAppearance Appearance { get; internal set; }
	}

	public sealed class GuildMemberContributionAppearance {
		public int WeaponId { get; private set; }
		public int AvatarId { get; private set; }
		public int AvatarLimit { get; private set; }
		public int CostumeWeaponId { get; private set; }
		public int CostumeHeadId { get; private set; }
		public int CostumeBodyId { get; private set; }

		/// <summary>
		/// An absent or JSON-null token gives null, but any other malformed block throws
		/// ArgumentException, which the snapshot parser catches to reject the whole snapshot.
		/// </summary>
		internal static GuildMemberContributionAppearance Parse(JToken token) {
			if (token == null || token.Type == JTokenType.Null) return null;
			JObject data = token as JObject;
			if (data == null || data.Count != 7 || GuildRankingWire.Number(data["schemaVersion"], 1, 1) != 1) {
				throw new ArgumentException();
			}
			return new GuildMemberContributionAppearance {
				WeaponId = (int)GuildRankingWire.Number(data["weaponId"], int.MaxValue, 0),
				AvatarId = (int)GuildRankingWire.Number(data["avatarId"], int.MaxValue, 0),
				AvatarLimit = (int)GuildRankingWire.Number(data["avatarLimit"], int.MaxValue, 0),
				CostumeWeaponId = (int)GuildRankingWire.Number(data["costumeWeaponId"], int.MaxValue, 0),
				CostumeHeadId = (int)GuildRankingWire.Number(data["costumeHeadId"], int.MaxValue, 0),
				CostumeBodyId = (int)GuildRankingWire.Number(data["costumeBodyId"], int.MaxValue, 0)
			};
		}
		public GuildChatProfile ToProfile() {
			return GuildChatProfile.FromAppearance(WeaponId, AvatarId, AvatarLimit, CostumeWeaponId, CostumeHeadId, CostumeBodyId);
		}
	}

	public sealed class GuildMemberContributionSnapshot {
		public long ServerNow { get; private set; }
		public string ServerWeek { get; private set; }
		public string WeekId { get; private set; }
		public long StartsAt { get; private set; }
		public long EndsAt { get; private set; }
		public string GuildId { get; private set; }
		public long MembershipEpoch { get; private set; }
		public IReadOnlyList<GuildMemberContributionEntry> Entries { get; private set; }
		public GuildMemberContributionEntry OwnEntry { get; private set; }

		public static GuildMemberContributionSnapshot Parse(JObject data) {
			try {
				// A payload with storageGeneration or ready is treated as scoped and must have 12
				// top-level properties instead of 10. Its serialized text must stay within 32768
				// characters, contractVersion must be 1 and ok must be true.
				bool scoped = data?.Property("storageGeneration") != null || data?.Property("ready") != null;
				if (data == null || data.Count != (scoped ? 12 : 10) || data.ToString().Length > 32768 || GuildRankingWire.Number(data["contractVersion"], 1, 1) != 1 || !GuildBossWire.Bool(data["ok"])) return null;
				string generation;
				// Scoped payloads need a readable, non-null storage generation and ready set to
				// the boolean true.
				if (scoped && (!GuildStorageScope.TryReadGeneration(data, out generation) || generation == null || data["ready"]?.Type != JTokenType.Boolean || !(bool)data["ready"])) return null;
				var snapshot = new GuildMemberContributionSnapshot {
					ServerNow = GuildRankingWire.Number(data["serverNow"], 9007199254740991L, 1),
					ServerWeek = GuildBossWire.Week(data["serverWeek"]),
					WeekId = GuildBossWire.Week(data["weekId"]),
					StartsAt = GuildRankingWire.Number(data["startsAt"], 9007199254740991L, 1),
					EndsAt = GuildRankingWire.Number(data["endsAt"], 9007199254740991L, 1),
					GuildId = GuildBossWire.Text(data["guildId"], 128),
					MembershipEpoch = GuildRankingWire.Number(data["membershipEpoch"], 9007199254740991L, 1)
				};
				// Finds the Monday of the server's UTC week: ((int)DayOfWeek + 6) % 7 counts the
				// days since Monday, so Wednesday (3) steps back 2 days and Sunday (0) steps back
				// 6.
				DateTime now = DateTimeOffset.FromUnixTimeMilliseconds(snapshot.ServerNow).UtcDateTime.Date;
				string expectedWeek = now.AddDays(-(((int)now.DayOfWeek + 6) % 7)).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
				long weekStart = new DateTimeOffset(DateTime.ParseExact(snapshot.WeekId, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal)).ToUnixTimeMilliseconds();
				// WeekId must equal serverWeek and that Monday, and the window must run from that
				// Monday's UTC midnight to exactly seven days (604800000 ms) later.
				if (snapshot.WeekId != snapshot.ServerWeek || snapshot.WeekId != expectedWeek || snapshot.StartsAt != weekStart || snapshot.EndsAt != weekStart + 604800000L) return null;
				var rows = data["entries"] as JArray;
				if (rows == null || rows.Count < 1 || rows.Count > 30) return null;
				var entries = new GuildMemberContributionEntry[rows.Count];
				var previous = new BigInteger(-1);
				int previousRank = 0, ownCount = 0;
				for (int i = 0; i < entries.Length; i++) {
					var row = rows[i] as JObject;
					// A row has four fields, or five when the fifth is appearance.
					if (row == null || (row.Count != 4 && row.Count != 5) || (row.Count == 5 && row.Property("appearance") == null)) return null;
					var entry = new GuildMemberContributionEntry {
						Rank = (int)GuildRankingWire.Number(row["rank"], 30, 0),
						Nickname = GuildBossWire.Text(row["nickname"], 100),
						DamageUnits = GuildBossWire.Units(row["damageUnits"], false),
						IsMe = GuildBossWire.Bool(row["isMe"]),
						Appearance = GuildMemberContributionAppearance.Parse(row["appearance"])
					};
					var value = BigInteger.Parse(entry.DamageUnits, System.Globalization.CultureInfo.InvariantCulture);
					// Damage must not rise from one row to the next; BigInteger compares digit
					// strings of any length.
					if (i > 0 && value > previous) return null;
					// Ties share the earlier rank, the next distinct value takes position i + 1,
					// and zero damage ranks 0. For damage 50, 50, 20, 0 the expected ranks are 1,
					// 1, 3, 0.
					int expectedRank = value == 0 ? 0 : (i > 0 && value == previous ? previousRank : i + 1);
					if (entry.Rank != expectedRank) return null;
					if (entry.IsMe) { ++ownCount; snapshot.OwnEntry = entry; }
					entries[i] = entry; previous = value; previousRank = entry.Rank;
				}
				// Exactly one row must be flagged as the caller's, and OwnEntry points at it.
				if (ownCount != 1) return null;
				snapshot.Entries = Array.AsReadOnly(entries);
				return snapshot;
			} catch (Exception) { return null; }
		}
	}
}
