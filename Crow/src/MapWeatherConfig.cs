/*
 * Holds the per-map weather settings sent by the server and turns them into snow or rain overlay
 * parameters. Apply passes a JSON object of map key to code string through Parse and TryParse. It
 * replaces the static dictionary only when the parsed result differs from the current one, and
 * then raises Changed. Get looks a map up by key, which can be derived from an object name with
 * MapKeyFromObjectName, and falls back to MapWeatherSetting.Default. ScaleSnow and ScaleRain first
 * copy the authored settings through CopySnow or CopyRain, then override fields for the chosen
 * intensity.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

// Server-authored weather overlay per map.
// A map absent from the config gets MapWeatherSetting.Default.
public static class MapWeatherConfig
{
    public const string ConfigKey = "mapWeather";

    // mapKey -> setting. Absent = MapWeatherSetting.Default.
    private static readonly Dictionary<string, MapWeatherSetting> weather =
        new Dictionary<string, MapWeatherSetting>(StringComparer.Ordinal);

    /// <summary>
    /// Raised after Apply has replaced the dictionary, and only when the content differs; an
    /// identical config raises nothing.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// The dictionary uses the ordinal comparer, so keys match case-sensitively: "Map_01" and
    /// "map_01" are different maps.
    /// </summary>
    public static MapWeatherSetting Get(string mapKey)
    {
        // Null or empty keys, such as MapKeyFromObjectName's result for an empty name, return the
        // default without a lookup, since TryGetValue throws on a null key.
        if (string.IsNullOrEmpty(mapKey)) return MapWeatherSetting.Default;
        MapWeatherSetting setting;
        return weather.TryGetValue(mapKey, out setting) ? setting : MapWeatherSetting.Default;
    }

    // Applies one server config value. The node holds an "effect_intensity" string
    // per map, e.g. {"map_01":"rain_light"}. Malformed/unknown entries are skipped
    // rather than failing the whole config.
    public static void Apply(JToken node)
    {
        // Parsing into a separate dictionary first means a config that yields the same settings
        // leaves the live state and the listeners untouched.
        var next = Parse(node);
        if (SameAs(next)) return;
        // Clear then refill, so maps dropped from the new config revert to Default instead of
        // keeping stale weather.
        weather.Clear();
        foreach (KeyValuePair<string, MapWeatherSetting> pair in next)
            weather[pair.Key] = pair.Value;
        // Copying the event to a local before the null check means the delegate invoked is the one
        // that was checked.
        var changed = Changed;
        if (changed != null) changed();
    }

    // Pure parser: reads the wire format without touching the live dictionary.
    public static Dictionary<string, MapWeatherSetting> Parse(JToken node)
    {
        var result = new Dictionary<string, MapWeatherSetting>(StringComparer.Ordinal);
        var obj = node as JObject;
        // A non-object node yields an empty result, which Apply then treats as no map having
        // weather, clearing any existing entries.
        if (obj == null) return result;
        foreach (JProperty prop in obj.Properties())
        {
            // Non-string values, such as numbers or nested objects, are skipped, so that map falls
            // back to Default.
            if (prop.Value.Type != JTokenType.String) continue;
            MapWeatherSetting parsed;
            // Only codes that TryParse accepts are stored, so an unknown code leaves that one map
            // absent rather than failing the whole object.
            if (TryParse(prop.Value.Value<string>(), out parsed))
                result[prop.Name] = parsed;
        }
        return result;
    }

    // Wire codes:
    //   "none" | "rain" | "snow" | "rain_light" | "rain_heavy" | "snow_light" | "snow_heavy".
    // Bare effect = Normal.
    public static bool TryParse(string raw, out MapWeatherSetting value)
    {
        // The out value must be assigned on every path; callers should use it only when true is
        // returned.
        value = MapWeatherSetting.Default;
        if (string.IsNullOrEmpty(raw)) return false;

        // "none" is checked before the underscore split and stores an explicit None setting,
        // unlike an unknown code, which leaves the map at whatever Default is.
        if (raw == "none")
        {
            value = new MapWeatherSetting(MapWeather.None, MapWeatherIntensity.Normal);
            return true;
        }

        var effectText = raw;
        var intensity = MapWeatherIntensity.Normal;
        var split = raw.IndexOf('_');
        // A split of 0 means a leading underscore: "_light" keeps effectText "_light" and fails
        // the effect switch below. Only the first underscore counts, so "rain_light_x" has suffix
        // "light_x" and is rejected.
        if (split > 0)
        {
            effectText = raw.Substring(0, split);
            switch (raw.Substring(split + 1))
            {
                case "light": intensity = MapWeatherIntensity.Light; break;
                case "heavy": intensity = MapWeatherIntensity.Heavy; break;
                // Any other suffix, including the empty one in "rain_", rejects the whole code
                // rather than falling back to Normal.
                default: return false;
            }
        }

        // Case-sensitive matching: "Rain" fails. "none_heavy" reaches here with effect "none" and
        // is rejected, because none is only accepted bare.
        switch (effectText)
        {
            case "rain":
                value = new MapWeatherSetting(MapWeather.Rain, intensity);
                return true;
            case "snow":
                value = new MapWeatherSetting(MapWeather.Snow, intensity);
                return true;
            default:
                return false;
        }
    }

    // Strips the Unity "(Clone)" instance suffix so the object name matches the map key.
    public static string MapKeyFromObjectName(string objectName)
    {
        if (string.IsNullOrEmpty(objectName)) return string.Empty;
        const string cloneSuffix = "(Clone)";
        // Example: "map_01(Clone)" gives "map_01", and "map_01 (Clone)" also gives "map_01"
        // because Trim removes the space left before the suffix. Only one trailing suffix is
        // removed.
        return objectName.EndsWith(cloneSuffix, StringComparison.Ordinal)
            ? objectName.Substring(0, objectName.Length - cloneSuffix.Length).Trim()
            : objectName.Trim();
    }

    // Starts from the authored settings and scales them by intensity.
    public static void ScaleSnow(SnowOverlay.Settings target, SnowOverlay.Settings authored, MapWeatherIntensity intensity)
    {
        // Copying first means fields not set below, such as enabled and fallSpeed, keep their
        // authored values.
        CopySnow(target, authored);
        // These overrides apply at every intensity, so authored wind, gust, sway, streak,
        // whiteout, opacity and softness never reach the result.
        target.opacity = 1f;
        target.whiteout = 0f;
        target.windSpeed = 0f;
        target.gust = 0f;
        target.sway = 0f;
        target.streak = 0f;
        target.softness = 0.08f;
        switch (intensity)
        {
            case MapWeatherIntensity.Light:
                // Example: authored size 1.0 and density 100 give size 0.4 and density 30, with at
                // most two layers.
                target.size = authored.size * 0.4f;
                target.density = authored.density * 0.3f;
                target.layers = Math.Min(authored.layers, 2);
                target.accumulate = true;
                target.groundLandingChance = 0.1f;
                target.groundMarkLife = 1f;
                // Light never builds ground cover; groundCoverSeconds keeps the authored value
                // copied above.
                target.groundCoverOpacity = 0f;
                break;
            case MapWeatherIntensity.Heavy:
                target.size = authored.size * 0.5f;
                target.density = authored.density * 0.75f;
                // Heavy and Normal force three layers whatever the authored count is, while Light
                // caps the authored count at two.
                target.layers = 3;
                target.accumulate = true;
                target.groundLandingChance = 0.6f;
                target.groundMarkLife = 5f;
                target.groundCoverOpacity = 0.75f;
                target.groundCoverSeconds = 20f;
                break;
            default: // Normal
                target.size = authored.size * 0.5f;
                target.density = authored.density * 0.6f;
                target.layers = 3;
                target.accumulate = true;
                target.groundLandingChance = 0.225f;
                target.groundMarkLife = 3f;
                target.groundCoverOpacity = 0.45f;
                target.groundCoverSeconds = 30f;
                break;
        }
    }

    public static void ScaleRain(RainOverlay.Settings target, RainOverlay.Settings authored, MapWeatherIntensity intensity)
    {
        // Normal intensity leaves the target as an exact copy of authored.
        CopyRain(target, authored);
        switch (intensity)
        {
            case MapWeatherIntensity.Light:
                // Example: authored density 50, opacity 0.8 and overcast 0.5 give 20, 0.48 and
                // 0.15. Speed, angle and splash appearance stay as authored.
                target.density = authored.density * 0.4f;
                target.opacity = authored.opacity * 0.6f;
                target.overcast = authored.overcast * 0.3f;
                target.splashChance = authored.splashChance * 0.4f;
                target.layers = Math.Min(authored.layers, 2);
                break;
            case MapWeatherIntensity.Heavy:
                // Heavy clamps opacity and splashChance at 1 and overcast at 0.6. For example,
                // authored opacity 0.9 gives min(1, 1.125) = 1 and overcast 0.5 gives min(0.6,
                // 0.9) = 0.6. Density and speed are not clamped, and layers stay as authored.
                target.density = authored.density * 1.6f;
                target.opacity = Math.Min(1f, authored.opacity * 1.25f);
                target.overcast = Math.Min(0.6f, authored.overcast * 1.8f);
                target.speed = authored.speed * 1.15f;
                target.splashChance = Math.Min(1f, authored.splashChance * 1.4f);
                break;
            default:
                break; // Normal = faithful overlay.
        }
    }

    // Copies every snow field.
    public static void CopySnow(SnowOverlay.Settings target, SnowOverlay.Settings source)
    {
        target.enabled = source.enabled;
        target.opacity = source.opacity;
        target.density = source.density;
        target.fallSpeed = source.fallSpeed;
        target.windSpeed = source.windSpeed;
        target.gust = source.gust;
        target.layers = source.layers;
        target.whiteout = source.whiteout;
        target.size = source.size;
        target.streak = source.streak;
        target.sway = source.sway;
        target.softness = source.softness;
        target.accumulate = source.accumulate;
        target.groundMarkLife = source.groundMarkLife;
        target.groundCoverOpacity = source.groundCoverOpacity;
        target.groundCoverSeconds = source.groundCoverSeconds;
        target.groundLandingChance = source.groundLandingChance;
    }

    /// <summary>
    /// A rain field not listed here keeps the target's previous value after a copy or scale.
    /// </summary>
    public static void CopyRain(RainOverlay.Settings target, RainOverlay.Settings source)
    {
        target.enabled = source.enabled;
        target.opacity = source.opacity;
        target.angle = source.angle;
        target.speed = source.speed;
        target.density = source.density;
        target.layers = source.layers;
        target.overcast = source.overcast;
        target.splash = source.splash;
        target.splashOpacity = source.splashOpacity;
        target.splashChance = source.splashChance;
        target.splashSize = source.splashSize;
    }

    private static bool SameAs(Dictionary<string, MapWeatherSetting> next)
    {
        // Equal counts plus every new key present with an equal value mean both dictionaries hold
        // the same pairs. The count check covers keys that exist only in the old dictionary.
        if (next.Count != weather.Count) return false;
        foreach (KeyValuePair<string, MapWeatherSetting> pair in next)
        {
            MapWeatherSetting existing;
            if (!weather.TryGetValue(pair.Key, out existing) || !existing.Equals(pair.Value))
                return false;
        }
        return true;
    }
}
