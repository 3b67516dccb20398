/*
 * Decides which community group and IDs chat and ranking requests use: the device language gives a
 * requested group, and a server assignment, once applied, overrides it. Assignments arrive either
 * as a bare legacy group, copied into all four slots, or as a legacy group plus three dynamic IDs
 * that are validated and stored together. ClearAssignment returns every Current value to the
 * device-derived group.
 */
using UnityEngine;

public static class CommunityServerRouter
{
    // 채팅·랭킹 요청에 함께 보내는 라우팅 계약 버전.
    // 필드 이름을 바꾸지 않고 제거/의미 변경할 때는 서버 계약 버전도 함께 올린다.
    public const int RoutingContractVersion = 2;

    /// <summary>
    /// These are the only three values IsValid accepts, compared ordinally and case-sensitively, so
    /// "KR" or null is rejected.
    /// </summary>
    public const string Korean = "kr";
    public const string Japanese = "jp";
    public const string Global = "global";

    // 서버가 확정한 배정.
    // group은 기존 접속 화면 호환 값이고, 나머지 ID가 채워지면 동적 라벨과 풀 ID의 기준이 된다.
    private static string assignedGroup = null;
    private static string assignedLogicalServerId = null;
    private static string assignedRankingPoolId = null;
    private static string assignedChatChannelId = null;

    /// <summary>
    /// Recomputed on each read from Application.systemLanguage: Japanese maps to "jp", Korean to
    /// "kr", and any other language to "global".
    /// </summary>
    public static string RequestedGroup => ResolveDeviceGroup(Application.systemLanguage);
    /// <summary>
    /// Each Current value falls back through CurrentGroup to RequestedGroup, so with no assignment
    /// a Korean device reports "kr" for all four.
    /// </summary>
    public static string CurrentGroup => assignedGroup ?? RequestedGroup;
    public static string CurrentLogicalServerId => assignedLogicalServerId ?? CurrentGroup;
    public static string CurrentRankingPoolId => assignedRankingPoolId ?? CurrentGroup;
    public static string CurrentChatChannelId => assignedChatChannelId ?? CurrentGroup;

    public static string ResolveDeviceGroup(SystemLanguage language)
    {
        switch (language)
        {
            case SystemLanguage.Japanese:
                return Japanese;
            case SystemLanguage.Korean:
                return Korean;
            default:
                return Global;
        }
    }

    // 서버가 배정한 그룹은 기기 언어로 요청한 그룹과 다를 수 있으므로
    // 이후 ranking/chat 요청은 서버가 확정한 그룹을 우선한다.
    public static bool TryApplyAssignedGroup(string group)
    {
        if (!IsValid(group))
            return false;

        assignedGroup = group;
        // A legacy-only assignment fills all three IDs with the group itself.
        assignedLogicalServerId = group;
        assignedRankingPoolId = group;
        assignedChatChannelId = group;
        return true;
    }

    public static bool TryApplyAssignment(
        string legacyGroup,
        string logicalServerId,
        string rankingPoolId,
        string chatChannelId)
    {
        if (!IsValid(legacyGroup))
            return false;

        bool hasLogicalServer = !string.IsNullOrEmpty(logicalServerId);
        bool hasRankingPool = !string.IsNullOrEmpty(rankingPoolId);
        bool hasChatChannel = !string.IsNullOrEmpty(chatChannelId);

        // All three IDs empty is the legacy form; with only one or two present the method returns
        // false and keeps the earlier assignment, e.g. ("kr", "kr-1", "", "c1") changes nothing.
        if (!hasLogicalServer && !hasRankingPool && !hasChatChannel)
            return TryApplyAssignedGroup(legacyGroup);

        // 배정 전 기존 서버 경로를 부분 상태로 덮어쓰지 않도록 전체를 한 번에 검증/적용한다.
        if (!hasLogicalServer || !hasRankingPool || !hasChatChannel)
            return false;
        // Only the three dynamic IDs go through IsValidDynamicId; the legacy group is checked by
        // IsValid alone.
        if (!IsValidDynamicId(logicalServerId) || !IsValidDynamicId(rankingPoolId) || !IsValidDynamicId(chatChannelId))
            return false;

        assignedGroup = legacyGroup;
        assignedLogicalServerId = logicalServerId;
        assignedRankingPoolId = rankingPoolId;
        assignedChatChannelId = chatChannelId;
        return true;
    }

    public static void ClearAssignment()
    {
        assignedGroup = null;
        assignedLogicalServerId = null;
        assignedRankingPoolId = null;
        assignedChatChannelId = null;
    }

    public static bool IsValid(string group)
    {
        return string.Equals(group, Korean, System.StringComparison.Ordinal) ||
               string.Equals(group, Japanese, System.StringComparison.Ordinal) ||
               string.Equals(group, Global, System.StringComparison.Ordinal);
    }

    public static bool IsValidDynamicId(string value)
    {
        // Accepts 1 to 32 ASCII characters, starting with a lowercase letter and continuing with
        // lowercase letters, digits, '-' or '_'; e.g. "kr-pool_01" passes, while "1kr" and "Kr"
        // fail.
        if (string.IsNullOrEmpty(value) || value.Length > 32)
            return false;
        if (value[0] < 'a' || value[0] > 'z')
            return false;

        for (int i = 1; i < value.Length; i++)
        {
            char c = value[i];
            bool lowercase = c >= 'a' && c <= 'z';
            bool digit = c >= '0' && c <= '9';
            bool separator = c == '-' || c == '_';
            if (!lowercase && !digit && !separator)
                return false;
        }

        return true;
    }
}
