using System;
using Crow.Guild;
using UnityEngine;

/// <summary>
/// 플레이어의 선호 채팅 채널과 현재 유효 채널을 추상화합니다. 저장값이
/// 길드이나 단일 가입이 무효화되면 세계로 남겨두어 외부 전송이 없게 합니다.
/// </summary>
public enum ChatChannel {
    World = 0,
    Guild = 1,
}

public static class ChatChannelPreference {
    private const string PrefKey = "ChatChannel";

    /// <summary>선호 채널이 바뀌면 발사됩니다.</summary>
    public static event Action Changed;

    /// <summary>사용자가 독립적으로 선택한 채널입니다.</summary>
    public static ChatChannel Selected {
        get {
            // Any stored value other than Guild's, including a missing key, reads as World.
            int raw = PlayerPrefs.GetInt(PrefKey, ChatChannel.World.ToInt());
            return raw == ChatChannel.Guild.ToInt() ? ChatChannel.Guild : ChatChannel.World;
        }
        set {
            // Unchanged values skip the write, the save and the Changed event.
            if (Selected == value) return;
            PlayerPrefs.SetInt(PrefKey, value.ToInt());
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }

    /// <summary>길드 기능이 활성화되고 현재 단일 길드에 가입했는지입니다.</summary>
    public static bool IsGuildAvailable {
        get {
            // Checked first, so a GuildManager with no instance counts as unavailable instead of
            // having Instance read.
            if (!Singleton<GuildManager>.HasInstance) return false;
            GuildMyState state = Singleton<GuildManager>.Instance.State;
            return state != null && state.Enabled && state.InGuild;
        }
    }

    /// <summary>전송과 표시에 쓰일 실제 채널입니다 (가입 유효성 반영).</summary>
    public static ChatChannel Effective =>
        Selected == ChatChannel.Guild && IsGuildAvailable ? ChatChannel.Guild : ChatChannel.World;
}
