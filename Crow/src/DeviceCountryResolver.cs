/*
 * Reads the device region from the native bridge and accepts it only as two uppercase ASCII
 * letters; an exception is logged and treated as having no code.
 */
using System;
using UnityEngine;

public static class DeviceCountryResolver
{
    public static bool TryGetCountryCode(out string countryCode)
    {
        countryCode = string.Empty;

        try
        {
            countryCode = DeviceCountryNativeBridge.GetCountryCode();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[DeviceCountryResolver] 기기 지역 조회 실패: {e.Message}");
            countryCode = string.Empty;
        }

        countryCode = Normalize(countryCode);
        return countryCode.Length == 2;
    }

    /// <summary>
    /// Trims and uppercases first, so " kr" becomes KR; any other shape returns empty, and so do
    /// the five listed codes.
    /// </summary>
    private static string Normalize(string countryCode)
    {
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            return string.Empty;
        }

        string trimmedCode = countryCode.Trim().ToUpperInvariant();
        if (trimmedCode.Length != 2)
        {
            return string.Empty;
        }

        for (int i = 0; i < trimmedCode.Length; i++)
        {
            if (trimmedCode[i] < 'A' || trimmedCode[i] > 'Z')
            {
                return string.Empty;
            }
        }

        if (trimmedCode == "EU" ||
            trimmedCode == "IV" ||
            trimmedCode == "UN" ||
            trimmedCode == "XX" ||
            trimmedCode == "ZZ")
        {
            return string.Empty;
        }

        return trimmedCode;
    }
}
