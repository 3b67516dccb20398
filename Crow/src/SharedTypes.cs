/// <summary>
/// Declares shared game enumerations and constants used across the program, including damage
/// states, chat error and success codes, locales, weather, UI layers and localization text keys;
/// most enums list explicit values so stored numbers stay stable when members change.
/// </summary>
public enum DamageState {
    Basic = 0,
    Critical = 1,
    UpgradeCritical = 2,
    Upgrade2Critical = 3,
    Enemy = 4,
}

/// <summary>
/// Codes run from 0 to 31 without gaps, with UNKNOWN_ERROR as the zero default.
/// </summary>
public enum ERROR_MESSAGE {
    UNKNOWN_ERROR = 0,
    DISABLED_CHANNEL = 1,
    NOT_JOIN_CHANNEL = 2,
    CHAT_BAN = 3,
    WHISPER_OFFLINE = 4,
    TOO_MANY_REPORT = 5,
    NOT_MY_REPORT = 6,
    LIMIT_REPORT_MESSAGE_DAYS = 7,
    INVALID_PARAMETER = 8,
    MESSAGE_TOO_LONG = 9,
    MESSAGE_TOO_SHORT = 10,
    MESSAGE_FILTERED = 11,
    MESSAGE_SPAM = 12,
    MESSAGE_COOLDOWN = 13,
    MESSAGE_DUPLICATE = 14,
    MESSAGE_FILTER_UNAVAILABLE = 15,
    MESSAGE_INVALID_CHARACTERS = 16,
    DUPLICATE_CHANNEL_GROUP = 17,
    CHANNEL_GROUP_TOO_LONG = 18,
    CHANNEL_GROUP_TOO_SHORT = 19,
    CHANNEL_GROUP_FILTERED = 20,
    DUPLICATE_CHANNEL_NAME = 21,
    CHANNEL_NAME_TOO_LONG = 22,
    CHANNEL_NAME_TOO_SHORT = 23,
    CHANNEL_NAME_FILTERED = 24,
    INVALID_PASSWORD = 25,
    PASSWORD_TOO_LONG = 26,
    DISABLED_SERVICE = 27,
    CHAT_SERVER_FULL = 28,
    ALREADY_JOIN_CHANNEL = 29,
    ALREADY_CREATED_CHANNEL = 30,
    CHANNEL_FULL = 31,
}

/// <summary>
/// Only None is declared, so every Grade value other than zero has no name.
/// </summary>
public enum Grade {
    None = 0,
}

/// <summary>
/// Internal, so it can be implemented only within this assembly; a setter and getter pair for a
/// text value.
/// </summary>
internal interface IBoard {
    void SetText(string str);
    string GetText();
}

/// <summary>
/// Returns a cost as a double for the given level, leaving the growth formula to each implementer.
/// </summary>
public interface IGrowthStepCost {
    double GetCostAtLevel(int atLevel);
}

/// <summary>
/// EN is zero and therefore the default for an unset field.
/// </summary>
public enum Locale {
    EN = 0,
    KOR = 1,
    JP = 2,
    TW = 3,
    PT = 4,
    NA = 5,
    EU = 6,
}

/// <summary>
/// Default and None are separate values, so an unset field reads as Default rather than None.
/// </summary>
public enum MapWeather {
    Default = 0,
    None = 1,
    Rain = 2,
    Snow = 3,
}

/// <summary>
/// Normal, not Light, is the zero default, so numeric order does not follow intensity.
/// </summary>
public enum MapWeatherIntensity {
    Normal = 0,
    Light = 1,
    Heavy = 2,
}

public enum MessageType {
    User = 0,
    System = 1,
}

public enum MultiplicationType {
    NONE = 0,
    OneHundredPercent_Up = 1,
    OneHundredPercent_Down = 2,
    OneHundredPercentDecrease = 3,
}

/// <summary>
/// Ids are spaced 100 apart from 2100 to 2500, and zero is not a member.
/// </summary>
public enum PassId {
    Access = 2100,
    Monster = 2200,
    Level = 2300,
    Stage = 2400,
    Jugement = 2500,
}

public enum SUCCESS_MESSAGE {
    UNKNOWN_SUCCESS = 0,
    REPORT = 1,
}

/// <summary>
/// Each constant's value equals its name; being const strings, they can be used in switch cases and
/// attribute arguments and are compiled into callers.
/// </summary>
public struct TextKey {
    public const string title = "title";
    public const string shop = "shop";
    public const string start = "start";
    public const string not_enough_coin = "not_enough_coin";
    public const string max_level = "max_level";
    public const string no_saved_data = "no_saved_data";
    public const string connection_failed = "connection_failed";
    public const string success_save_data = "success_save_data";
    public const string success_load_data = "success_load_data";
    public const string fail_save_data = "fail_save_data";
    public const string success_rewarded_advertise = "success_rewarded_advertise";
    public const string purchase = "purchase";
    public const string success_purchase = "success_purchase";
    public const string failed_purchase = "failed_purchase";
    public const string no_stage = "no_stage";
    public const string quit = "quit";
    public const string character_max_level = "character_max_level";
    public const string no_network = "no_network";
    public const string success_upgrade_character = "success_upgrade_character";
    public const string buy = "buy";
    public const string retry = "retry";
    public const string clear_bonus = "clear_bonus";
    public const string do_quest = "do_quest";
    public const string do_reward = "do_reward";
    public const string day = "day";
    public const string month = "month";
    public const string reward_daily_check_message = "reward_daily_check_message";
    public const string reward_message = "reward_message";
    public const string need_update = "need_update";
    public const string hour = "hour";
    public const string minute = "minute";
    public const string seconds = "seconds";
    public const string google_login = "google_login";
    public const string google_logout = "google_logout";
    public const string google_login_description = "google_login_description";
    public const string google_logout_description = "google_logout_description";
    public const string need_update_playstore = "need_update_playstore";
    public const string fail_advertise = "fail_advertise";
    public const string view_advertise = "view_advertise";
    public const string ask_buy_shop_item = "ask_buy_shop_item";
    public const string ask_shop_list_refresh = "ask_shop_list_refresh";
    public const string ask_skip_tutorial = "ask_skip_tutorial";
    public const string free = "free";
}

/// <summary>
/// POPUP is the zero default layer.
/// </summary>
public enum UILayer {
    POPUP = 0,
    MAIN = 1,
    BATTLE = 2,
}
