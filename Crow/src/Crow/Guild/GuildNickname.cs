/*
 * Shows player nicknames in Unity UI Text labels, with an optional bracketed guild-name prefix.
 * The static GuildNickname helpers find or add a GuildNicknameLabel component on a label and bind
 * it to a nickname and the uid or guild id it belongs to. The component draws the text at once
 * without a guild name and registers with GuildNicknameResolver while it is active. Render can be
 * called again with guild names to redraw the label. Clear or destruction unregisters the
 * component and restores any best-fit settings it changed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Crow.Guild {
	public static class GuildNickname {
		public static string Format(string nickname, string guildName) {
			// With no guild name, the nickname is returned alone. For guild "xyz" and nickname
			// "abc" the result is "[xyz]abc", and a null nickname becomes empty.
			return string.IsNullOrEmpty(guildName) ? nickname ?? string.Empty : "[" + guildName + "]" + (nickname ?? string.Empty);
		}
		/// <summary>
		/// When the label parses rich text, angle brackets become fullwidth look-alikes, so a name
		/// cannot open or close markup tags.
		/// </summary>
		internal static string SafeSegment(string value, bool richText) {
			return richText ? (value ?? string.Empty).Replace("<", "＜").Replace(">", "＞") : value ?? string.Empty;
		}
		public static void Bind(UnityEngine.UI.Text label, string uid, string nickname, Func<string, string> format = null) {
			if (label == null) return;
			(label.GetComponent<GuildNicknameLabel>() ?? label.gameObject.AddComponent<GuildNicknameLabel>()).Bind(label, uid, nickname, null, format);
		}
		public static void BindSelf(UnityEngine.UI.Text label, string nickname, Func<string, string> format = null) {
			// Binds to the signed-in user's id when the auth singleton exists, otherwise to no
			// uid.
			Bind(label, Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null, nickname, format);
		}
		public static void BindPair(UnityEngine.UI.Text label, string uid, string nickname, string secondUid, string secondNickname, Func<string, string, string> format) {
			if (label == null) return;
			(label.GetComponent<GuildNicknameLabel>() ?? label.gameObject.AddComponent<GuildNicknameLabel>()).BindPair(label, uid, nickname, secondUid, secondNickname, format);
		}
		public static void BindGuild(UnityEngine.UI.Text label, string nickname, string guildId, string guildName, Func<string, string> format = null) {
			if (label == null) return;
			(label.GetComponent<GuildNicknameLabel>() ?? label.gameObject.AddComponent<GuildNicknameLabel>()).Bind(label, null, nickname, guildId, format);
		}
		/// <summary>
		/// The component's own Clear leaves the text alone, so the text is blanked here.
		/// </summary>
		public static void Clear(Text label) {
			if (label == null) return;
			var bound = label.GetComponent<GuildNicknameLabel>();
			if (bound != null) bound.Clear();
			label.text = string.Empty;
		}
	}

	[DisallowMultipleComponent]
	public sealed class GuildNicknameLabel : MonoBehaviour {
		private Text label;
		private string nickname;
		private Func<string, string> format;
		private Func<string, string, string> pairFormat;
		private string secondNickname;
		private bool bound;
		private bool ownsFit, originalFit;
		private int originalMin, originalMax;
		internal string Uid { get; private set; }
		internal string SecondUid { get; private set; }
		internal string GuildId { get; private set; }
		private string lastName, lastSecondName, lastText;
		private bool rendered;
		/// <summary>
		/// RestoreFit runs before label is reassigned, so the old label gets its own settings back
		/// and saved values are never replaced by ones this component set.
		/// </summary>
		internal void Bind(Text target, string uid, string raw, string guildId, Func<string, string> decorate) {
			RestoreFit();
			label = target; Uid = uid; nickname = raw; GuildId = guildId; format = decorate; bound = true; rendered = false;
			SecondUid = null; secondNickname = null; pairFormat = null;
			// An undecorated label without best fit has it switched on, from the font size down to
			// at most 20: size 32 gives 20 to 32, while size 14 gives 14 to 14.
			if (decorate == null && !target.resizeTextForBestFit) {
				ownsFit = true; originalFit = target.resizeTextForBestFit; originalMin = target.resizeTextMinSize; originalMax = target.resizeTextMaxSize;
				target.resizeTextMinSize = Math.Min(20, target.fontSize); target.resizeTextMaxSize = target.fontSize; target.resizeTextForBestFit = true;
			}
			Render(null);
			// An inactive component registers later, from Start or OnEnable.
			if (isActiveAndEnabled) GuildNicknameResolver.Register(this);
		}
		internal void BindPair(Text target, string uid, string raw, string secondUid, string secondRaw, Func<string, string, string> decorate) {
			// A pair binding drops the single format and guild id and never changes best fit;
			// Render joins the two formatted names with pairFormat.
			RestoreFit(); label = target; Uid = uid; nickname = raw; GuildId = null; format = null; bound = true; rendered = false;
			SecondUid = secondUid; secondNickname = secondRaw; pairFormat = decorate;
			Render(null);
			if (isActiveAndEnabled) GuildNicknameResolver.Register(this);
		}
		internal void Render(string guildName, string secondGuildName = null) {
			if (!bound || label == null) return;
			// An undecorated render is skipped when both guild names match the last render and the
			// label text is unchanged since then. Decorated formats always run again.
			if (format == null && pairFormat == null && rendered && lastName == guildName && lastSecondName == secondGuildName && label.text == lastText) return;
			string first = GuildNickname.Format(GuildNickname.SafeSegment(nickname, label.supportRichText), GuildNickname.SafeSegment(guildName, label.supportRichText));
			string second = GuildNickname.Format(GuildNickname.SafeSegment(secondNickname, label.supportRichText), GuildNickname.SafeSegment(secondGuildName, label.supportRichText));
			string text = pairFormat != null ? pairFormat(first, second) : format == null ? first : format(first);
			if (label.text != text) label.text = text;
			rendered = true; lastName = guildName; lastSecondName = secondGuildName; lastText = text;
		}
		internal void Clear() {
			GuildNicknameResolver.Unregister(this); RestoreFit(); bound = false; Uid = null; SecondUid = null; GuildId = null; nickname = null; secondNickname = null; format = null; pairFormat = null; rendered = false; lastName = lastSecondName = lastText = null;
		}
		private void RestoreFit() {
			if (!ownsFit) return;
			ownsFit = false;
				// ownsFit is cleared before the null check, so the settings of a label that is
				// already gone are simply dropped.
				if (label == null) return;
			label.resizeTextForBestFit = originalFit; label.resizeTextMinSize = originalMin; label.resizeTextMaxSize = originalMax;
		}
		/// <summary>
		/// Starts the resolver and registers a component that was bound before it first became
		/// active.
		/// </summary>
		private void Start() {
			GuildNicknameResolver.EnsureRunning();
			if (bound) GuildNicknameResolver.Register(this);
		}
		private void OnEnable() { if (bound) { Render(null); GuildNicknameResolver.Register(this); } }
		/// <summary>
		/// While disabled, the label is drawn again without guild names.
		/// </summary>
		private void OnDisable() { GuildNicknameResolver.Unregister(this); Render(null); }
		private void OnDestroy() { GuildNicknameResolver.Unregister(this); RestoreFit(); }
	}
}
