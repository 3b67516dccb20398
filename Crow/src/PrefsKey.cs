/// <summary>
/// Gathers string key names as constants in one place; each value equals its constant's name,
/// except the two package keys, which end in a "_{0}" placeholder.
/// </summary>
public class PrefsKey
{
    /// <summary>
    /// BGM and EFFECT are separate strings from OPTION_BGM and OPTION_EFFECT, so the keys in each
    /// pair never collide.
    /// </summary>
    public const string BGM = "BGM";
    public const string EFFECT = "EFFECT";

    /// <summary>
    /// Because these are const, callers compile the string in directly, so changing a value changes
    /// the key every caller uses.
    /// </summary>
    public const string PLAYERDATA = "PLAYERDATA";
    public const string QUEST_DATA = "QUEST_DATA";
    public const string BUFF_DATA = "BUFF_DATA";
    public const string SEASON_DATA = "SEASON_DATA";

    public const string CONTROL = "CONTROL";
    public const string TUTORIAL = "TUTORIAL";
    public const string CHECK_QUEST = "CHECK_QUEST";
    public const string ALERT_QUEST = "ALERT_QUEST";
    public const string GMS_LOGIN_SKIP = "GMS_LOGIN_SKIP";
    public const string LOCALE = "LOCALE";

    public const string CHARACTER_RESCUE = "CHARACTER_RESCUE";
    public const string SCREEN_COLOR = "SCREEN_COLOR";
    public const string LAST_TOWN_ZOMBIE_SPAWN_TIME = "LAST_TOWN_ZOMBIE_SPAWN_TIME";
    public const string LAST_TOWN_ZOMBIE_COUNT = "LAST_TOWN_ZOMBIE_COUNT";
    public const string ERROR_LOG = "ERROR_LOG";

    /// <summary>
    /// The {0} placeholder makes this a format string: string.Format(PrefsKey.PACKAGE_START_TIME,
    /// 3) yields "PACKAGE_START_TIME_3", giving one key per substituted value.
    /// </summary>
    public const string PACKAGE_START_TIME = "PACKAGE_START_TIME_{0}";
    /// <summary>
    /// Same pattern: string.Format(PrefsKey.PACKAGE_SKIP, 3) yields "PACKAGE_SKIP_3".
    /// </summary>
    public const string PACKAGE_SKIP = "PACKAGE_SKIP_{0}";

    public const string GAME_SPEED = "GAME_SPEED";
    public const string AUTH_CODE = "AUTH_CODE";
    public const string PLAYER_ARENA_DATA = "PLAYER_ARENA_DATA";
    public const string PLAYER_DATA_INDATE = "PLAYER_DATA_INDATE";
    public const string CHART_LIST = "CHART_LIST";
    public const string AUTO_SKILL = "AUTO_SKILL";

    /// <summary>
    /// Not every OPTION_ key is in this group; OPTION_CAM_ZOOM and OPTION_HIDE_CHAT sit further
    /// down.
    /// </summary>
    public const string OPTION_BGM = "OPTION_BGM";
    public const string OPTION_EFFECT = "OPTION_EFFECT";
    public const string OPTION_LOW_SPEC = "OPTION_LOW_SPEC";
    public const string OPTION_CAM_SHAKE = "OPTION_CAM_SHAKE";
    public const string OPTION_SHOW_DAMAGE = "OPTION_SHOW_DAMAGE";
    public const string OPTION_SHOW_REWARD = "OPTION_SHOW_REWARD";

    public const string PUSH_DAY = "PUSH_DAY";
    public const string PUSH_NIGHT = "PUSH_NIGHT";
    public const string OPTION_CAM_ZOOM = "OPTION_CAM_ZOOM";
    public const string OPTION_HIDE_CHAT = "OPTION_HIDE_CHAT";
    public const string NOTICE_DONT = "NOTICE_DONT";
    public const string ADVERTISE_VIEW_TIME = "ADVERTISE_VIEW_TIME";
    /// <summary> 이용약관 동의 </summary>
    public const string ACCEPT_TERMS = "ACCEPT_TERMS";
    /// <summary> 개인정보 취급방침 동의 </summary>
    public const string ACCEPT_PRIVACY = "ACCEPT_PRIVACY";
    /// <summary> 광고 동의 완료 </summary>
    public const string AD_CONSENT_DECIDED = "AD_CONSENT_DECIDED";
    /// <summary> 광고 동의 선택 </summary>
    public const string AD_CONSENT_GRANTED = "AD_CONSENT_GRANTED";
    public const string DRAW_ACCOUNT_TIME = "DRAW_ACCOUNT_TIME";

    /// <summary>
    /// Values are upper-case strings and string comparison is case-sensitive, so "bgm" would not
    /// match BGM.
    /// </summary>
    public const string INTRO_VIEW = "INTRO_VIEW";
    public const string CHAT_BLOCKED = "CHAT_BLOCKED";
    public const string NEW_EQUIPMENT = "NEW_EQUIPMENT";
    public const string NEW_AVATAR = "NEW_AVATAR";
    public const string NEW_SKILL = "NEW_SKILL";
    public const string NEW_COSTUME = "NEW_COSTUME";

    /// <summary>
    /// A new key needs a string not already used here, since two constants with the same value
    /// would share one key.
    /// </summary>
    public const string NOTIFICATION_IDS = "NOTIFICATION_IDS";
    public const string AUTO_OPEN_ATTENDANCE_DATE = "AUTO_OPEN_ATTENDANCE_DATE";
    public const string OPEN_BUFF_FINISH = "OPEN_BUFF_FINISH";
    public const string IS_SIGN_OUT = "IS_SIGN_OUT";
    public const string PENDING_SAVE = "PENDING_SAVE";
    public const string AUTO_STAGE_MOVE = "AUTO_STAGE_MOVE";
    public const string RANDOM_FRIEND_REFRESH_TIME = "RANDOM_FRIEND_REFRESH_TIME";
    public const string RAID_INVITE = "RAID_INVITE";
    public const string PASS_RECOMMEND_DONT_SHOW_ACCESS = "PASS_RECOMMEND_DONT_SHOW_ACCESS";
    public const string PASS_RECOMMEND_DONT_SHOW_MONSTER = "PASS_RECOMMEND_DONT_SHOW_MONSTER";
    /// <summary>
    /// DEVIL_DONT_SHOW_DATE and DEVIL_SHOW_START_DATE are distinct strings, so the two keys never
    /// overlap.
    /// </summary>
    public const string DEVIL_DONT_SHOW_DATE = "DEVIL_DONT_SHOW_DATE";
    public const string DEVIL_SHOW_START_DATE = "DEVIL_SHOW_START_DATE";

}
