/*
 * Immutable pair of weather kind and intensity with value equality, so settings with the same
 * fields compare equal and hash alike. Default is the Default kind at Normal intensity.
 */
using System;

public readonly struct MapWeatherSetting : IEquatable<MapWeatherSetting>
{
    public static readonly MapWeatherSetting Default = new MapWeatherSetting(MapWeather.Default, MapWeatherIntensity.Normal);

    public readonly MapWeather Kind;
    public readonly MapWeatherIntensity Intensity;

    public MapWeatherSetting(MapWeather kind, MapWeatherIntensity intensity)
    {
        Kind = kind;
        Intensity = intensity;
    }

    public bool Equals(MapWeatherSetting other)
    {
        return Kind == other.Kind && Intensity == other.Intensity;
    }

    public override bool Equals(object obj)
    {
        return obj is MapWeatherSetting other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Kind is scaled by 397 before the XOR, so swapped kind and intensity values usually hash
        // differently.
        return ((int)Kind * 397) ^ (int)Intensity;
    }
}
