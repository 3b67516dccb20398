using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LitJson;
using Spine;
using Spine.Unity;
using UnityEngine;
using User;

/// <summary>
/// Shared helpers: the plain copies saved user data is compared with, number and date texts,
/// reset times, stat multipliers and character skins.
///
/// Saved dates use two text forms, both in invariant culture: ToDate gives "yyyy-MM-dd" and
/// ToAll gives "yyyy-MM-dd HH:mm:ss". ToTick counts whole seconds since 1970-01-01 without
/// looking at DateTime.Kind. Days start at 00:00 and weeks on Monday 00:00 of the time given
/// (callers pass ACManager's UTC time).
/// </summary>
public static class ExtensionMethods
{
    public enum CurrencyType
    {
        Default,
    }

    /// <summary>
    /// Seconds before each ranking reset in which the idle ranking stage is closed. The stage
    /// stays closed for as long again after the reset while the results settle.
    /// </summary>
    public const int rankingResetPrepareDuration = 600;

    private const long UnixEpochTicks = 621355968000000000L;
    private const long TicksPerSecond = 10000000L;
    private const int SecondsPerDay = 24 * 3600;
    private const int SecondsPerWeek = 7 * SecondsPerDay;
    private const string ParamSeparator = ",";
    private static readonly string[] SavedDateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "MM/dd/yyyy H:mm:ss" };

    #region Plain values
    // Saved fields are registered and compared as deep copies, so a later change to the live
    // field never alters the registered value (JSON.parse(JSON.stringify(x)) in effect).

    public static T[] ToPlainValues<T>(this T[] values)
    {
        return values == null ? null : (T[])values.Clone();
    }

    public static int[][] ToPlainValues(this int[][] values)
    {
        return values?.Select(x => x == null ? null : (int[])x.Clone()).ToArray();
    }

    public static RewardBuffDecrypted[] ToPlainValues(this RewardBuff[] values)
    {
        return values?.Select(x => x == null ? null : new RewardBuffDecrypted(x)).ToArray();
    }

    public static SkillBonusDecrypted[] ToPlainValues(this SkillBonus[] values)
    {
        return values?.Select(x => x == null ? null : new SkillBonusDecrypted(x)).ToArray();
    }

    public static List<T> ToPlainValues<T>(this List<T> values)
    {
        return values == null ? null : new List<T>(values);
    }

    public static Dictionary<TKey, TValue> ToPlainValues<TKey, TValue>(this Dictionary<TKey, TValue> values)
    {
        return values == null ? null : new Dictionary<TKey, TValue>(values);
    }

    public static Dictionary<TKey, List<TValue>> ToPlainValues<TKey, TValue>(this Dictionary<TKey, List<TValue>> values)
    {
        return values?.ToDictionary(x => x.Key, x => x.Value == null ? null : new List<TValue>(x.Value));
    }

    public static Dictionary<TKey, TValue[]> ToPlainValues<TKey, TValue>(this Dictionary<TKey, TValue[]> values)
    {
        return values?.ToDictionary(x => x.Key, x => x.Value == null ? null : (TValue[])x.Value.Clone());
    }

    /// <summary>
    /// A copy whose entries are new objects, so the registered copy does not change with the
    /// equipped slots. Empty slots become blank entries.
    /// </summary>
    public static PlayerData.EquipmentData[] CheckData(this PlayerData.EquipmentData[] values)
    {
        return values?.Select(x => x == null
            ? new PlayerData.EquipmentData()
            : new PlayerData.EquipmentData { id = x.id, level = x.level, limit = x.limit }).ToArray();
    }

    public static OptionData[] CheckData(this OptionData[] values)
    {
        return values?.Select(x => x == null
            ? new OptionData()
            : new OptionData { id = x.id, grade = x.grade, value = x.value, isLock = x.isLock }).ToArray();
    }

    #endregion

    #region Arrays

    public static int[] CreateInitializedIntArray(this int count, int value = 0)
    {
        return Enumerable.Repeat(value, Math.Max(0, count)).ToArray();
    }

    public static double[] CreateInitializedDoubleArray(this int count, double value = 0)
    {
        return Enumerable.Repeat(value, Math.Max(0, count)).ToArray();
    }

    public static bool[] CreateInitializedBoolArray(this int count, bool value = false)
    {
        return Enumerable.Repeat(value, Math.Max(0, count)).ToArray();
    }

    // Callers size the arrays first; an index outside the array throws as an indexer would.

    public static void SetIntArrayValue(this int[] values, int index, int value)
    {
        values[index] = value;
    }

    public static void SetDoubleArrayValue(this double[] values, int index, double value)
    {
        values[index] = value;
    }

    public static void SetBoolArrayValue(this bool[] values, int index, bool value)
    {
        values[index] = value;
    }

    /// <summary>
    /// "Cost,Gem" gives [Cost, Gem]; null or empty text gives an empty array.
    /// </summary>
    public static T[] ToEnumArray<T>(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return new T[0];
        return text.Split(',').Select(x => Util.EnumParse<T>(x.Trim())).ToArray();
    }

    public static int ToInt(this ChatChannel channel)
    {
        return (int)channel;
    }

    #endregion

    #region Rewards and log params

    /// <summary>
    /// Merges rewards of the same kind into one entry with the summed amount, keeping the order in
    /// which kinds first appear. The entries are copies; the list passed in is left unchanged.
    /// </summary>
    public static List<CostItem.Data> Summary(this List<CostItem.Data> datas)
    {
        var result = new List<CostItem.Data>();
        if (datas == null)
            return result;

        foreach (var data in datas)
        {
            if (data == null)
                continue;
            var same = result.FirstOrDefault(x => x.type == data.type && x.costType == data.costType &&
                x.typeId == data.typeId && x.duration == data.duration && x.percent == data.percent);
            if (same != null)
            {
                same.amount += data.amount;
                continue;
            }
            result.Add(new CostItem.Data
            {
                type = data.type,
                costType = data.costType,
                typeId = data.typeId,
                amount = data.amount,
                percent = data.percent,
                duration = data.duration,
            });
        }
        return result;
    }

    /// <summary>
    /// Appends a value to a comma-separated log parameter: "".AddParam("1") gives "1", then
    /// "1,2".
    /// </summary>
    public static string AddParam(this string param, string value)
    {
        return string.IsNullOrEmpty(param) ? value : param + ParamSeparator + value;
    }

    /// <summary>
    /// Each value once, in first-seen order: "1,1,2,1" gives "1,2".
    /// </summary>
    public static string Summary(this string param)
    {
        if (string.IsNullOrEmpty(param))
            return param;
        return string.Join(ParamSeparator, param.Split(ParamSeparator[0]).Distinct());
    }

    /// <summary>
    /// Adds one knight part type's potentials as two fields: "PotentialIds&lt;type&gt;" with the part
    /// ids, and "Potential&lt;type&gt;" with each part's option list in the same order. AddJsonData
    /// reads them back.
    /// </summary>
    public static Param AddParam(this Param param, string partType, int[] ids, KnightPartsPotenList.Data[][] potentials)
    {
        param.Add("PotentialIds" + partType, ids);
        param.Add("Potential" + partType, potentials.Select(list => list == null
            ? new OptionData[0]
            : list.Select(x => new OptionData(x)).ToArray()).ToArray());
        return param;
    }

    /// <summary>
    /// Reads the two potential fields AddParam writes for one part type into dic, keyed by part
    /// id. Options are objects with id (Stat number), grade, value and isLock.
    /// </summary>
    public static Dictionary<int, OptionData[]> AddJsonData(Dictionary<int, OptionData[]> dic, string partType, JsonData json)
    {
        JsonData ids = Util.JList(Util.JField(json, "PotentialIds" + partType));
        JsonData potentials = Util.JList(Util.JField(json, "Potential" + partType));
        if (ids == null || potentials == null)
            return dic;

        for (int i = 0; i < ids.Count && i < potentials.Count; i++)
        {
            JsonData list = Util.JList(potentials[i]);
            var options = new OptionData[list.Count];
            for (int j = 0; j < list.Count; j++)
            {
                JsonData option = Util.JMap(list[j]);
                options[j] = new OptionData
                {
                    id = (Chart.Stat)Util.JInt(Util.JField(option, "id")),
                    grade = Util.JInt(Util.JField(option, "grade")),
                    value = Util.JDouble(Util.JField(option, "value")),
                    isLock = Util.JBool(Util.JField(option, "isLock")),
                };
            }
            dic[Util.JInt(ids[i])] = options;
        }
        return dic;
    }

    #endregion

    #region Number texts

    /// <summary>
    /// Amounts below 1000 are shown as they are, with up to digits decimals ("300", "1.5").
    /// Larger amounts get a letter unit per power of 1000: A = thousand, B = million, ... Z, then
    /// AA, AB, ... ZZ, with the leading part cut (not rounded) to digits decimals: 1234 gives
    /// "1.23A" and 5,670,000 gives "5.67B". Trailing zeros are dropped.
    /// </summary>
    public static string ToCurrencyString(this double value, int digits = 2, CurrencyType type = CurrencyType.Default)
    {
        if (double.IsNaN(value))
            return "0";
        if (double.IsInfinity(value))
            return value > 0 ? "∞" : "-∞";

        digits = Mathf.Clamp(digits, 0, 10);
        string sign = value < 0 ? "-" : string.Empty;
        double amount = Math.Abs(value);
        if (amount < 1000)
            return sign + CutDecimals(amount, digits).ToString(DecimalFormat(digits), CultureInfo.InvariantCulture);

        int unit = (int)Math.Floor(Math.Log10(amount) / 3);
        double lead = amount / Math.Pow(1000, unit);
        // Log10 can land one step off near exact powers of 1000.
        if (lead >= 1000) { lead /= 1000; unit++; }
        else if (lead < 1) { lead *= 1000; unit--; }
        return sign + CutDecimals(lead, digits).ToString(DecimalFormat(digits), CultureInfo.InvariantCulture) + UnitName(unit);
    }

    /// <summary>
    /// Formats a stat value the way its PossesionList row says: percent stats with the row's
    /// decimals and a "%" (e.g. "1,234.50%"), others with up to that many decimals ("1.5").
    /// </summary>
    public static string ToStatString(this double value, Chart.Stat stat)
    {
        Chart.PossesionListInfo info = Singleton<DataManager>.HasInstance
            ? Singleton<DataManager>.Instance.GetPossesionInfo(stat) : null;
        int round = Mathf.Clamp(info?.Data_Round ?? 0, 0, 15);
        bool percent = info != null && info.Mark_Percent;
        string format = percent ? "N" + round : DecimalFormat(round);
        return Math.Round(value, round).ToString(format, CultureInfo.InvariantCulture) + (percent ? "%" : string.Empty);
    }

    public static string ToStatString(this float value, Chart.Stat stat)
    {
        return ((double)value).ToStatString(stat);
    }

    public static string ToLevelString(this int level)
    {
        return "Lv." + level.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 1 gives "I", 4 "IV", 14 "XIV". Zero and negative numbers stay in digits.
    /// </summary>
    public static string ToRoman(this int number)
    {
        if (number <= 0)
            return number.ToString(CultureInfo.InvariantCulture);

        int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        var sb = new StringBuilder();
        for (int i = 0; i < values.Length; i++)
        {
            while (number >= values[i])
            {
                sb.Append(numerals[i]);
                number -= values[i];
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Seconds as "mm:ss"; 75 gives "01:15". Negative times show as "00:00".
    /// </summary>
    public static string ToTimeText(this int seconds)
    {
        return Util.GetTimeString(Math.Max(0, seconds));
    }

    /// <summary>
    /// Seconds with at most one decimal: 1.5 gives "1.5", 3 gives "3".
    /// </summary>
    public static string ToCoolTimeText(this float seconds)
    {
        return Math.Max(0f, seconds).ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The skill property's name; None has no name and gives "".
    /// </summary>
    public static string ToText(this Chart.SkillAttribute attribute)
    {
        if (attribute == Chart.SkillAttribute.None || attribute == Chart.SkillAttribute.Max)
            return string.Empty;
        return TextManager.Get("Skill/Property/" + attribute);
    }

    private static double CutDecimals(double value, int digits)
    {
        double scale = Math.Pow(10, digits);
        // The small bias keeps 1.15 from being cut to 1.14 by binary rounding.
        return Math.Floor(value * scale + 1e-9) / scale;
    }

    private static string DecimalFormat(int digits)
    {
        return digits > 0 ? "0." + new string('#', digits) : "0";
    }

    private static string UnitName(int unit)
    {
        if (unit <= 26)
            return ((char)('A' + unit - 1)).ToString();
        int index = unit - 27;
        return new string(new[] { (char)('A' + index / 26 % 26), (char)('A' + index % 26) });
    }

    #endregion

    #region Percent multipliers

    /// <summary>
    /// Turns a percent stat into a factor. OneHundredPercent_Down: +p% gives 1 + p/100 (50 gives
    /// 1.5). OneHundredPercentDecrease: -p% gives 1 - p/100, never below 0 (30 gives 0.7).
    /// OneHundredPercent_Up: the factor in percent points, 100 + p. NONE returns the value itself.
    /// </summary>
    public static double GetApplyPercentMultiplication(this double percent, MultiplicationType type)
    {
        switch (type)
        {
            case MultiplicationType.OneHundredPercent_Down:
                return 1d + percent / 100d;
            case MultiplicationType.OneHundredPercentDecrease:
                return Math.Max(0d, 1d - percent / 100d);
            case MultiplicationType.OneHundredPercent_Up:
                return 100d + percent;
            default:
                return percent;
        }
    }

    public static float GetApplyPercentMultiplication(this float percent, MultiplicationType type)
    {
        return (float)GetApplyPercentMultiplication((double)percent, type);
    }

    #endregion

    #region Dates

    public static string ToDate(this DateTime dateTime)
    {
        return dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static string ToAll(this DateTime dateTime)
    {
        return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public static string ToTime(this DateTime dateTime)
    {
        return dateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    public static long ToTick(this DateTime dateTime)
    {
        return (dateTime.Ticks - UnixEpochTicks) / TicksPerSecond;
    }

    public static DateTime LongToDateTime(this long seconds)
    {
        long maxSeconds = (DateTime.MaxValue.Ticks - UnixEpochTicks) / TicksPerSecond;
        long minSeconds = -UnixEpochTicks / TicksPerSecond;
        return new DateTime(UnixEpochTicks + Math.Max(minSeconds, Math.Min(maxSeconds, seconds)) * TicksPerSecond);
    }

    /// <summary>
    /// Reads the saved forms (ToAll, ToDate, the chart's "MM/dd/yyyy H:mm:ss") and any other
    /// invariant date text such as ISO 8601; a "Z" or offset keeps its UTC meaning. Null, empty
    /// or unreadable text gives DateTime.MinValue.
    /// </summary>
    public static DateTime ToDateTime(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return DateTime.MinValue;
        text = text.Trim();
        if (DateTime.TryParseExact(text, SavedDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exact))
            return exact;
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
            return parsed;
        if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
            return parsed;
        return DateTime.MinValue;
    }

    /// <summary>
    /// True once now is on a later calendar day than the saved date, i.e. a daily reset is due.
    /// </summary>
    public static bool IsFutureDate(this string date, DateTime now)
    {
        return now.Date > date.ToDateTime().Date;
    }

    public static bool IsSameWeek(this DateTime dateTime, DateTime other)
    {
        return StartOfWeek(dateTime) == StartOfWeek(other);
    }

    public static bool IsSameMonth(this DateTime dateTime, DateTime other)
    {
        return dateTime.Year == other.Year && dateTime.Month == other.Month;
    }

    /// <summary>Seconds until the next 00:00, 1 to 86400.</summary>
    public static int GetRemainTimeNextDayUtc(this DateTime now)
    {
        return (int)Math.Ceiling((now.Date.AddDays(1) - now).TotalSeconds);
    }

    /// <summary>Seconds until the next Monday 00:00.</summary>
    public static int GetRemainTimeNextWeekUtc(this DateTime now)
    {
        return (int)Math.Ceiling((StartOfWeek(now).AddDays(7) - now).TotalSeconds);
    }

    /// <summary>
    /// The ranking resets weekly on the live server and daily elsewhere. The reset window runs
    /// from rankingResetPrepareDuration seconds before the reset to as long after it.
    /// </summary>
    public static bool IsRankingResetTime(this DateTime now)
    {
        GetRankingReset(now, out int remain, out int period);
        return remain <= rankingResetPrepareDuration || remain > period - rankingResetPrepareDuration;
    }

    /// <summary>
    /// Inside the reset window: seconds until the ranking stage opens again. Outside it: seconds
    /// until the window starts.
    /// </summary>
    public static int GetRemainTimeNextRankingBattle(this DateTime now)
    {
        GetRankingReset(now, out int remain, out int period);
        if (remain <= rankingResetPrepareDuration)
            return remain + rankingResetPrepareDuration;
        if (remain > period - rankingResetPrepareDuration)
            return remain - (period - rankingResetPrepareDuration);
        return remain - rankingResetPrepareDuration;
    }

    /// <summary>
    /// A week time is "&lt;day&gt; &lt;time&gt;", e.g. "Monday 12:00", "Sat 21:30:00" or "6 21:30" (0 =
    /// Sunday). It is placed in the Monday-to-Sunday week that holds now. Unreadable text gives
    /// DateTime.MinValue.
    /// </summary>
    public static DateTime ToDateTimeFromWeekTime(this string weekTime, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(weekTime))
            return DateTime.MinValue;
        string[] parts = weekTime.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !TryParseDay(parts[0], out DayOfWeek day) ||
            !TimeSpan.TryParse(parts[1], CultureInfo.InvariantCulture, out TimeSpan time) ||
            time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
        {
            return DateTime.MinValue;
        }
        return StartOfWeek(now).AddDays(((int)day + 6) % 7).Add(time);
    }

    /// <summary>
    /// Whether now lies in [start, end) of its week; an end before the start wraps over the week's
    /// turn.
    /// </summary>
    public static bool IsContainsTime(this DateTime now, string start, string end)
    {
        DateTime from = start.ToDateTimeFromWeekTime(now);
        DateTime to = end.ToDateTimeFromWeekTime(now);
        if (from == DateTime.MinValue || to == DateTime.MinValue)
            return false;
        return from <= to ? (now >= from && now < to) : (now >= from || now < to);
    }

    private static DateTime StartOfWeek(DateTime dateTime)
    {
        return dateTime.Date.AddDays(-(((int)dateTime.DayOfWeek + 6) % 7));
    }

    private static void GetRankingReset(DateTime now, out int remain, out int period)
    {
        bool daily = Singleton<GameManager>.HasInstance &&
            Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live;
        remain = daily ? now.GetRemainTimeNextDayUtc() : now.GetRemainTimeNextWeekUtc();
        period = daily ? SecondsPerDay : SecondsPerWeek;
    }

    private static bool TryParseDay(string text, out DayOfWeek day)
    {
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number >= 0 && number <= 6)
        {
            day = (DayOfWeek)number;
            return true;
        }
        for (int i = 0; i < 7; i++)
        {
            string name = ((DayOfWeek)i).ToString();
            if (string.Equals(text, name, StringComparison.OrdinalIgnoreCase) ||
                (text.Length == 3 && name.StartsWith(text, StringComparison.OrdinalIgnoreCase)))
            {
                day = (DayOfWeek)i;
                return true;
            }
        }
        day = DayOfWeek.Sunday;
        return false;
    }

    #endregion

    #region Geometry

    /// <summary>
    /// Angle in degrees (0 = +x, 90 = +y) and distance to a plane offset.
    /// </summary>
    public static Vector2 AngleToPosition(float angle, float distance)
    {
        float radian = angle * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(radian) * distance, Mathf.Sin(radian) * distance);
    }

    /// <summary>
    /// Whether angle lies within range degrees of center, either way round the circle.
    /// </summary>
    public static bool IsCombine(this float angle, float center, float range)
    {
        return Mathf.Abs(Mathf.DeltaAngle(center, angle)) <= range;
    }

    /// <summary>
    /// The part of the battle plane the camera sees, as a box around it. The four viewport corners
    /// are projected onto the plane through the origin (as CameraController does); the height
    /// axis is left open so any height counts as inside.
    /// </summary>
    public static Bounds OrthographicBounds(this Camera camera)
    {
        var plane = BattlePlane.UseXZPlane
            ? new Plane(Vector3.up, Vector3.zero)
            : new Plane(Vector3.forward, Vector3.zero);
        Vector2 min = BattlePlane.ToPlane(camera.transform.position);
        Vector2 max = min;
        for (int i = 0; i < 4; i++)
        {
            var ray = camera.ViewportPointToRay(new Vector3(i / 2, i % 2, 0f));
            if (!plane.Raycast(ray, out float distance))
                continue;
            Vector2 point = BattlePlane.ToPlane(ray.GetPoint(distance));
            min = Vector2.Min(min, point);
            max = Vector2.Max(max, point);
        }

        const float openHeight = 100000f;
        Vector3 center = BattlePlane.ToWorldPosition((min + max) * 0.5f);
        Vector3 size = BattlePlane.ToWorldPosition(max - min, openHeight);
        return new Bounds(center, size);
    }

    #endregion

    #region Skins

    /// <summary>
    /// "&lt;slot&gt;/&lt;slot&gt;_&lt;avatarId&gt;_&lt;avatarLimit&gt;": head, 3, 2 gives "head/head_3_2".
    /// </summary>
    public static string ToSpineSlotName(this CharacterPlayer.SpineSlot slot, int avatarId, int avatarLimit)
    {
        return slot + "/" + slot + "_" + avatarId + "_" + avatarLimit;
    }

    /// <summary>
    /// Sets the named skin; an unknown name leaves the skeleton as it was and returns false.
    /// </summary>
    public static bool TrySetSkin(this Skeleton skeleton, string skinName)
    {
        Skin skin = string.IsNullOrEmpty(skinName) ? null : skeleton?.Data?.FindSkin(skinName);
        if (skin == null)
            return false;
        skeleton.SetSkin(skin);
        return true;
    }

    /// <summary>The local player's current look.</summary>
    public static void SetSkin(this SkeletonGraphic skeleton)
    {
        skeleton.SetSkin(GetLocalPlayerData());
    }

    public static void SetSkin(this SkeletonAnimation skeleton)
    {
        skeleton.SetSkin(GetLocalPlayerData());
    }

    /// <summary>A player's look: the weapon in equipment slot 0, avatar and worn costume sets.</summary>
    public static void SetSkin(this SkeletonGraphic skeleton, PlayerData playerData)
    {
        GetSkinIds(playerData, out int weapon, out int avatar, out int limit, out int costumeWeapon, out int costumeHead, out int costumeBody);
        skeleton.SetSkin(weapon, avatar, limit, costumeWeapon, costumeHead, costumeBody);
    }

    public static void SetSkin(this SkeletonAnimation skeleton, PlayerData playerData)
    {
        GetSkinIds(playerData, out int weapon, out int avatar, out int limit, out int costumeWeapon, out int costumeHead, out int costumeBody);
        skeleton.SetSkin(weapon, avatar, limit, costumeWeapon, costumeHead, costumeBody);
    }

    public static void SetSkin(this SkeletonGraphic skeleton, int weaponId, int avatarId, int avatarLimit,
        int costumeWeaponId = 0, int costumeHeadId = 0, int costumeBodyId = 0)
    {
        if (skeleton == null)
            return;
        ApplySkin(skeleton.Skeleton, weaponId, avatarId, avatarLimit, costumeWeaponId, costumeHeadId, costumeBodyId);
    }

    public static void SetSkin(this SkeletonAnimation skeleton, int weaponId, int avatarId, int avatarLimit,
        int costumeWeaponId = 0, int costumeHeadId = 0, int costumeBodyId = 0)
    {
        if (skeleton == null)
            return;
        ApplySkin(skeleton.Skeleton, weaponId, avatarId, avatarLimit, costumeWeaponId, costumeHeadId, costumeBodyId);
    }

    /// <summary>
    /// Builds the skin as CostumeSetter does: a costume set replaces its part (a head costume
    /// also replaces the horn), otherwise the weapon and the avatar's head, horn and body are
    /// used. Names missing from the skeleton leave that part empty.
    /// </summary>
    private static void ApplySkin(Skeleton skeleton, int weaponId, int avatarId, int avatarLimit,
        int costumeWeaponId, int costumeHeadId, int costumeBodyId)
    {
        if (skeleton == null || skeleton.Data == null)
            return;

        var skin = new Skin("battle");
        if (costumeWeaponId > 0)
            AddSkin(skeleton, skin, "weapon_cos/w_cos_" + costumeWeaponId.ToString("0000", CultureInfo.InvariantCulture));
        else if (weaponId > 0)
            AddSkin(skeleton, skin, "weapon/" + weaponId.ToString(CultureInfo.InvariantCulture));

        if (costumeHeadId > 0)
        {
            AddSkin(skeleton, skin, "head_cos/head_cos_" + costumeHeadId.ToString("0000", CultureInfo.InvariantCulture));
        }
        else
        {
            AddSkin(skeleton, skin, CharacterPlayer.SpineSlot.head.ToSpineSlotName(avatarId, avatarLimit));
            AddSkin(skeleton, skin, CharacterPlayer.SpineSlot.horn.ToSpineSlotName(avatarId, avatarLimit));
        }

        if (costumeBodyId > 0)
            AddSkin(skeleton, skin, "body_cos/body_cos_" + costumeBodyId.ToString("0000", CultureInfo.InvariantCulture));
        else
            AddSkin(skeleton, skin, CharacterPlayer.SpineSlot.body.ToSpineSlotName(avatarId, avatarLimit));

        skeleton.SetSkin(skin);
        skeleton.SetSlotsToSetupPose();
    }

    private static void AddSkin(Skeleton skeleton, Skin skin, string name)
    {
        Skin part = skeleton.Data.FindSkin(name);
        if (part != null)
            skin.CopySkin(part);
    }

    private static PlayerData GetLocalPlayerData()
    {
        return Singleton<DataManager>.HasInstance
            ? Singleton<DataManager>.Instance.GetTable<PlayerData>("PlayerData") : null;
    }

    /// <summary>
    /// Costume ids become their set ids, which name the costume skins; a costume without chart
    /// data counts as none. No player data gives the bare skin.
    /// </summary>
    private static void GetSkinIds(PlayerData playerData, out int weaponId, out int avatarId, out int avatarLimit,
        out int costumeWeaponSetId, out int costumeHeadSetId, out int costumeBodySetId)
    {
        weaponId = avatarId = avatarLimit = costumeWeaponSetId = costumeHeadSetId = costumeBodySetId = 0;
        if (playerData == null)
            return;

        if (playerData.Equipments != null && playerData.Equipments.Length > 0 && playerData.Equipments[0] != null)
            weaponId = playerData.Equipments[0].id;
        avatarId = playerData.AvatarIdx;
        avatarLimit = playerData.AvatarLimit;
        costumeWeaponSetId = GetCostumeSetId(playerData.GetEquipCostumeId(Chart.CostumeParts.Weapon));
        costumeHeadSetId = GetCostumeSetId(playerData.GetEquipCostumeId(Chart.CostumeParts.Head));
        costumeBodySetId = GetCostumeSetId(playerData.GetEquipCostumeId(Chart.CostumeParts.Body));
    }

    private static int GetCostumeSetId(int costumeId)
    {
        if (costumeId <= 0 || !Singleton<DataManager>.HasInstance)
            return 0;
        var costume = Singleton<DataManager>.Instance.GetCostumeData(costumeId);
        return costume?.info != null ? costume.info.Set_Id : 0;
    }

    #endregion
}
