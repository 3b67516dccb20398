/*
 * Static helpers for angle and random-position math on the battle plane, coroutines that animate
 * UI text, conversions of second counts and ticks into display strings, a symmetric text cipher
 * that outputs Base64, and readers that turn LitJson trees into typed lists, arrays and
 * dictionaries. The JSON readers share one path: JField looks up a key and re-parses JSON text
 * when needed, JMap and JList remove the M and L wrapper objects, and JN, JS and JBool read the N,
 * S and BOOL leaves. GrantRewardWithLog reads holdings, charges rewards through DataManager and
 * reads them again, so one log holds before, after and amount values. The only shared state is the
 * cipher key string and a per-enum name cache that is filled once on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Firebase;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public static class Util
{
    /// <summary>
    /// Separators used by the time formatters: a colon between clock fields, a space after the
    /// localized day text, and a dot before milliseconds.
    /// </summary>
    const char TimeSplitChar = ':';
    const char SpaceChar = ' ';
    const char DotChar = '.';

    /// <summary>
    /// Projects both points onto the battle plane, then uses the Vector2 overload, so the result is
    /// in degrees from the plane's +x axis and lies in [-180, 180].
    /// </summary>
    public static float GetAngle(Vector3 vStart, Vector3 vEnd)
    {
        return GetAngle(BattlePlane.ToPlane(vStart), BattlePlane.ToPlane(vEnd));
    }

    /// <summary>
    /// Shuffles the list in place with Fisher–Yates, drawing indices from a cryptographic
    /// generator. Lists with zero or one element are left unchanged.
    /// </summary>
    public static void Shuffle<T>(this IList<T> list)
    {
        // A single provider serves every draw of this call.
        RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider();
        int n = list.Count;
        // n counts the unshuffled prefix. Each pass moves one randomly chosen element from that
        // prefix to its last slot, which then stays fixed.
        while (n > 1)
        {
            byte[] box = new byte[4];
            uint roll;
            do
            {
                provider.GetBytes(box);
                roll = BitConverter.ToUInt32(box, 0);
            }
            while (!(roll < (uint)n * (uint.MaxValue / (uint)n)));
            // k is uniform over [0, n), including the slot about to be fixed, so an element can
            // stay where it is.
            int k = (int)(roll % (uint)n);
            // Decrementing first makes list[n] the last unfixed slot for the swap below.
            n--;
            T value = list[k];
            list[k] = list[n];
            list[n] = value;
        }
    }

    /// <summary>
    /// Coroutine that reveals target one line per step, waiting delay between lines. Each line is
    /// appended with its own newline, so the label always ends with a trailing newline. An empty
    /// target gives one step that writes a single newline.
    /// </summary>
    public static IEnumerator TextLineAni(Text label, float delay, string target)
    {
        char lineChanger = '\n';
        // Splitting on '\n' alone leaves any '\r' from CRLF text at the end of each piece.
        string[] texts = target.Split(lineChanger);
        label.text = "";
        for (int i = 0; i < texts.Length; i++)
        {
            label.text += texts[i] + lineChanger;
            yield return Yielders.Get(delay);
        }
        yield return null;
    }

    /// <summary>
    /// Coroutine that counts the label up from zero in fixed steps, one every delay seconds, until
    /// duration has elapsed. A positive delay is needed for time to advance. A non-positive
    /// duration leaves the label unchanged.
    /// </summary>
    public static IEnumerator TextNumberAni(Text label, float duration, float delay, int target)
    {
        float time = 0;
        int current = 0;
        // The step is floor(target * delay / duration). For target 1000, duration 3 and delay 1 it
        // is 333, so three steps end at 999 rather than 1000, because the floor drops the
        // remainder.
        int increaseAmount = Mathf.FloorToInt(target * (delay / duration));
        // A step of zero or less, from a small or negative target or a very short delay compared
        // with duration, takes the branch that flashes random digits instead of counting.
        if (increaseAmount > 0)
        {
            while (time < duration)
            {
                yield return Yielders.Get(delay);
                current += increaseAmount;
                // "n0" adds the current culture's group separators and no decimals, so 12345 is
                // shown as 12,345 in English cultures.
                label.text = string.Format("{0:n0}", current);
                time += delay;
            }
        }
        else
        {
            while (time < duration)
            {
                yield return Yielders.Get(delay);
                // The int overload of Range excludes its maximum, so one digit from 0 to 9 is
                // shown. The target value is never written on this branch.
                label.text = string.Format("{0:n0}", UnityEngine.Random.Range(0, 10));
                time += delay;
            }
        }
        yield return Yielders.EndOfFrame;
    }

    /// <summary>
    /// Casts a 2D ray against the layers in mask and returns the first hit. drawGizmo only adds a
    /// debug line in the editor and does not affect the hit.
    /// </summary>
    public static RaycastHit2D RayCast(Vector2 rayOriginPoint, Vector2 rayDirection, float rayDistance, LayerMask mask, Color color, bool drawGizmo = false)
    {
        // The drawn length is rayDirection * rayDistance, so it matches the cast range only when
        // the direction has unit length.
        if (drawGizmo)
            Debug.DrawRay(rayOriginPoint, rayDirection * rayDistance, color);

        return Physics2D.Raycast(rayOriginPoint, rayDirection, rayDistance, mask);
    }

    /// <summary>
    /// Picks a uniform point in the box centered on position with half-extents range. Position (10,
    /// 5) with range (2, 1) gives x in [8, 12] and y in [4, 6].
    /// </summary>
    public static Vector2 GetRandomPosition(Vector2 position, Vector2 range)
    {
        return new Vector2(UnityEngine.Random.Range(position.x - range.x, position.x + range.x), UnityEngine.Random.Range(position.y - range.y, position.y + range.y));
    }

    /// <summary>
    /// Picks a uniform point inside rect, with both float bounds inclusive.
    /// </summary>
    public static Vector2 GetRandomPosition(Rect rect)
    {
        return new Vector2(UnityEngine.Random.Range(rect.xMin, rect.xMax), UnityEngine.Random.Range(rect.yMin, rect.yMax));
    }

    /// <summary>
    /// Tests a world position against rect after projecting it onto the battle plane. All four
    /// bounds are inclusive, so a point exactly on an edge counts as inside.
    /// </summary>
    public static bool IsPosition(Rect rect, Vector3 position)
    {
        Vector2 pos = BattlePlane.ToPlane(position);
        if (rect.xMax < pos.x)
            return false;
        if (rect.xMin > pos.x)
            return false;
        if (rect.yMin > pos.y)
            return false;
        if (rect.yMax < pos.y)
            return false;
        return true;
    }

    /// <summary>
    /// Chooses one of the four edges with equal chance, then a uniform point along it. Short and
    /// long edges are equally likely, so points are not spread evenly over the perimeter.
    /// </summary>
    public static Vector2 GetRandomSidePosition(Rect rect)
    {
        // Edge numbering here is 0 top, 1 bottom, 2 left, 3 right. This differs from
        // GetSidePosition(rect, side), where 1 is left and 3 is bottom.
        int sideIndex = UnityEngine.Random.Range(0, 4);

        Vector2 outputPosition = Vector2.zero;
        if (sideIndex == 0)
            outputPosition = new Vector2(UnityEngine.Random.Range(rect.xMin, rect.xMax), rect.yMax);
        else if (sideIndex == 1)
            outputPosition = new Vector2(UnityEngine.Random.Range(rect.xMin, rect.xMax), rect.yMin);
        else if (sideIndex == 2)
            outputPosition = new Vector2(rect.xMin, UnityEngine.Random.Range(rect.yMin, rect.yMax));
        else if (sideIndex == 3)
            outputPosition = new Vector2(rect.xMax, UnityEngine.Random.Range(rect.yMin, rect.yMax));

        return outputPosition;
    }

    /// <summary>
    /// Picks one of the enabled edges with equal chance and returns a random point on it. The r-th
    /// enabled edge, in the order top, left, right, bottom, is chosen for a random r.
    /// </summary>
    public static Vector2 GetSidePosition(Rect rect, bool top, bool left, bool right, bool bottom)
    {
        // Number of enabled sides, 0 to 4. It bounds the random draw below.
        int arabandot = 0;
        arabandot += top ? 1 : 0;
        arabandot += left ? 1 : 0;
        arabandot += right ? 1 : 0;
        arabandot += bottom ? 1 : 0;

        // With no side enabled the range is empty and Unity returns the minimum, 0. The chain
        // below then falls through to bottom.
        int randomNumber = UnityEngine.Random.Range(0, arabandot);
        Vector2 outputPosition = Vector2.zero;
        // r = 0 takes the first enabled side in order. For example, left and right enabled with r
        // = 0 gives left.
        if (randomNumber == 0)
        {
            if (top)
                outputPosition = GetSidePosition(rect, 0);
            else if (left)
                outputPosition = GetSidePosition(rect, 1);
            else if (right)
                outputPosition = GetSidePosition(rect, 2);
            else
                outputPosition = GetSidePosition(rect, 3);
        }
        else if (randomNumber == 1)
        {
            // r = 1 is the second enabled side. It is left only when top and left are both on. It
            // is right when right is on and one earlier side is on. Otherwise it is bottom. With
            // top, right and bottom enabled, r = 1 gives right.
            if (top && left)
                outputPosition = GetSidePosition(rect, 1);
            else if (right && (top || left))
                outputPosition = GetSidePosition(rect, 2);
            else
                outputPosition = GetSidePosition(rect, 3);
        }
        else if (randomNumber == 2)
        {
            // r = 2 is right only when the first three sides are all on. Otherwise the third
            // enabled side must be bottom. r = 3 can only occur with all four enabled, and it
            // gives bottom.
            if (top && left && right)
                outputPosition = GetSidePosition(rect, 2);
            else
                outputPosition = GetSidePosition(rect, 3);
        }
        else if (randomNumber == 3)
            outputPosition = GetSidePosition(rect, 3);

        return outputPosition;
    }

    /// <summary>
    /// Returns a random point on the numbered edge. Side values outside 0–3 return Vector2.zero.
    /// </summary>
    public static Vector2 GetSidePosition(Rect rect, int side)
    {
        Vector2 position = Vector2.zero;
        if (side == 0) //top
            position = new Vector2(UnityEngine.Random.Range(rect.xMin, rect.xMax), rect.yMax);
        else if (side == 1) //left
            position = new Vector2(rect.xMin, UnityEngine.Random.Range(rect.yMin, rect.yMax));
        else if (side == 2) //right
            position = new Vector2(rect.xMax, UnityEngine.Random.Range(rect.yMin, rect.yMax));
        else if (side == 3) //bottom
            position = new Vector2(UnityEngine.Random.Range(rect.xMin, rect.xMax), rect.yMin);
        return position;
    }

    /// <summary>
    /// Signed angle in degrees from the +x axis to the direction from 'from' to 'to'.
    /// </summary>
    public static float GetAngle(Vector2 from, Vector2 to)
    {
        // Vector2.Angle is unsigned in [0, 180]. Negating it when the target lies below gives a
        // signed result, so from (0,0) to (0,-1) gives -90 and a point straight to the left gives
        // 180.
        return Vector2.Angle(Vector2.right, to - from) * (to.y < from.y ? -1 : 1);
    }

    /// <summary>
    /// Rotates an angle by 90 degrees, counterclockwise when left is true and clockwise otherwise,
    /// and wraps the result back into [-180, 180]. The input is expected to be in that range
    /// already, because only one wrap is applied.
    /// </summary>
    public static float GetPerpendicularAngle(float angle, bool left)
    {
        float outputAngle = 0;

        if (left)
        {
            outputAngle = angle + 90f;
            // Left from 120 gives 210, which wraps to -180 + 30 = -150. A result of exactly 180 is
            // kept as it is.
            if (outputAngle > 180)
                outputAngle = -180 + (outputAngle - 180);
        }
        else
        {
            outputAngle = angle - 90f;
            // Right from -120 gives -210, which wraps to 180 + (-30) = 150.
            if (outputAngle < -180)
                outputAngle = 180 + (outputAngle + 180);
        }

        return outputAngle;
    }

    /// <summary>
    /// Formats whole seconds as mm:ss. Minutes are not capped at 59, so 3725 gives "62:05". D2 pads
    /// each field to at least two digits.
    /// </summary>
    public static string GetTimeString(int time)
    {
        int minute = time / 60;
        int second = time % 60;

        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("{0:D2}", minute);
        sb.Append(TimeSplitChar);
        sb.AppendFormat("{0:D2}", second);

        return sb.ToString();
    }

    /// <summary>
    /// Formats whole seconds as hh:mm:ss. Hours are not capped, so 3725 gives "01:02:05" and 90000
    /// gives "25:00:00".
    /// </summary>
    public static string GetTimeHourString(int time)
    {
        int hour = time / 3600;
        int minute = (time % 3600) / 60;
        int second = time % 60;

        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("{0:D2}", hour);
        sb.Append(TimeSplitChar);
        sb.AppendFormat("{0:D2}", minute);
        sb.Append(TimeSplitChar);
        sb.AppendFormat("{0:D2}", second);

        return sb.ToString();
    }

    /// <summary>
    /// Formats whole seconds as hh:mm:ss, with the localized day text placed in front once the
    /// value reaches a full day.
    /// </summary>
    public static string GetTimeDayString(int time)
    {
        int days = time / (24 * 3600);
        // Removes whole days so the clock part stays below 24 hours. 90061 seconds becomes 1 day
        // plus 3661 seconds, which is shown as the day text, a space, and "01:01:01".
        if (days > 0)   time = time % (24 * 3600);

        int hour = time / 3600;
        int minute = (time % 3600) / 60;
        int second = time % 60;

        var sb = new StringBuilder();
        if (days > 0) {
            // The localized entry is used as a composite format string, with the day count filled
            // into placeholder {0}.
            sb.AppendFormat(TextManager.Get("Mission/Desc/Reset/Days"), days);
            sb.Append(SpaceChar);
            sb.AppendFormat("{0:D2}", hour);
            sb.Append(TimeSplitChar);
            sb.AppendFormat("{0:D2}", minute);
            sb.Append(TimeSplitChar);
            sb.AppendFormat("{0:D2}", second);
        }
        else {
            sb.AppendFormat("{0:D2}", hour);
            sb.Append(TimeSplitChar);
            sb.AppendFormat("{0:D2}", minute);
            sb.Append(TimeSplitChar);
            sb.AppendFormat("{0:D2}", second);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Builds the same layout as GetTimeDayString: the day text and hh:mm:ss from one full day on,
    /// and hh:mm:ss alone below that.
    /// </summary>
    public static string GetTimeDaySecString(int time)
    {
        int days = time / (24 * 3600);
        if (days > 0)   time = time % (24 * 3600);

        int hour = time / 3600;
        int minute = (time % 3600) / 60;
        int second = time % 60;

        var sb = new StringBuilder();
        if (days > 0)
        {
            sb.AppendFormat(TextManager.Get("Mission/Desc/Reset/Days"), days);
            sb.Append(SpaceChar);
            sb.AppendFormat("{0:D2}", hour);
            sb.Append(TimeSplitChar);
            sb.AppendFormat("{0:D2}", minute);
            sb.Append(TimeSplitChar);
            sb.AppendFormat("{0:D2}", second);
        }
        else
        {
            sb.AppendFormat("{0:D2}", hour);
            sb.Append(TimeSplitChar);
            sb.AppendFormat("{0:D2}", minute);
            sb.Append(TimeSplitChar);
            sb.AppendFormat("{0:D2}", second);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Formats fractional seconds as mm:ss.fff. Minutes are floored, while seconds and milliseconds
    /// are each rounded up from their own remainder. 65.25 gives minute 1, second ceil(5.25) = 6
    /// and milliseconds 250, which is "01:06.250".
    /// </summary>
    public static string GetTimeString(float time)
    {
        int minute = Mathf.FloorToInt(time / 60);
        int second = Mathf.CeilToInt(time % 60);
        // The millisecond part is written without zero-padding, so it can have fewer than three
        // digits.
        int millSec = Mathf.CeilToInt((time % 1) * 1000);

        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("{0:D2}", minute);
        sb.Append(TimeSplitChar);
        sb.AppendFormat("{0:D2}", second);
        sb.Append(DotChar);
        // The digit string is passed as a format string. This works because plain digits contain
        // no braces.
        sb.AppendFormat(millSec.ToString());

        return sb.ToString();
    }

    /// <summary>
    /// Both Encrypt and Decrypt use the UTF-8 bytes of this string as the TripleDES key. Its
    /// encoded length must be one TripleDES accepts (16 or 24 bytes). Changing it makes earlier
    /// ciphertexts unreadable.
    /// </summary>
    static string encryptionKey = "REPLACE_WITH_24BYTE_KEY!";

    /// <summary>
    /// Ticks (100-nanosecond units) of the local wall clock.
    /// </summary>
    public static long CurrentTime()
    {
        return DateTime.Now.Ticks;
    }

    /// <summary>
    /// Returns the same local-clock ticks as CurrentTime, not a UTC value.
    /// </summary>
    public static long CurrentStandardTime()
    {
        return DateTime.Now.Ticks;
    }

    /// <summary>
    /// Local wall-clock DateTime. Its Kind is Local.
    /// </summary>
    public static DateTime CurrentStandardDateTime()
    {
        return System.DateTime.Now;
    }

    /// <summary>
    /// Converts a DateTime to whole seconds since the Unix epoch. It subtracts the epoch's tick
    /// count and divides by 10^7. Kind is ignored, so a local time gives local-based seconds, and
    /// sub-second ticks are truncated.
    /// </summary>
    public static long GetTimeTick(DateTime time)
    {
        return (time.Ticks - 621355968000000000) / 10000000;
    }

    /// <summary>
    /// Converts raw ticks to seconds with no epoch shift. For the same moment its result differs
    /// from GetTimeTick(DateTime) by the epoch's seconds.
    /// </summary>
    public static long GetTimeTick(long tick)
    {
        return tick / 10000000;
    }

    /// <summary>
    /// Converts seconds since the Unix epoch back to a DateTime, the inverse of
    /// GetTimeTick(DateTime). A value with no kind bits set gives Kind Unspecified, and the round
    /// trip loses the sub-second part.
    /// </summary>
    public static DateTime GetDateTime(long tick)
    {
        return System.DateTime.FromBinary(tick * 10000000 + 621355968000000000);
    }

    /// <summary>
    /// Local date in the "year_dayOfYear" form produced by GetDayString.
    /// </summary>
    public static string GetToday()
    {
        return GetDayString(CurrentStandardDateTime());
    }

    /// <summary>
    /// Joins the year and the day of the year with an underscore. The day is not padded, so the
    /// fifth day of a year ends in "_5".
    /// </summary>
    public static string GetDayString(DateTime date)
    {
        return date.Year.ToString() + "_" + date.DayOfYear.ToString();
    }

    /// <summary>
    /// Parses the "year_dayOfYear" form back to midnight of that day. Null, empty or
    /// underscore-less input falls back to the local DateTime.Today. Parts beyond the second are
    /// ignored.
    /// </summary>
    public static DateTime GetDateTime(string dayString)
    {
        if (string.IsNullOrEmpty(dayString))
        {
            return DateTime.Today;
        } 

        string[] dates = dayString.Split('_');
        if (dates.Length < 2)
        {
            return DateTime.Today;
        }

        int year = int.Parse(dates[0], CultureInfo.InvariantCulture);
        int day = int.Parse(dates[1], CultureInfo.InvariantCulture);

        // Adds the day of the year minus one to January 1, so a day part of 32 gives February 1.
        // Non-numeric parts make int.Parse throw FormatException.
        return new DateTime(year, 1, 1).AddDays(day - 1);
    }

    /// <summary>
    /// Coroutine that reads the current time from the HTTP Date header of a remote time host.
    /// </summary>
    public static IEnumerator GetNetworkTime()
    {
        UnityWebRequest www = UnityWebRequest.Get("http://time.google.com");
        // Timeout is in seconds. A slow reply ends as a failed result and takes the popup branch.
        www.timeout = 5;
        yield return www.SendWebRequest();

        // Any non-success result (connection, protocol or data error) shows the localized
        // connection-failure popup. Its callback does nothing.
        if (www.result != UnityWebRequest.Result.Success)
        {
            Singleton<PopupManager>.Instance.Message(TextManager.Get("connection_failed"), (confirm) =>
            {
            });
        }
        else
        {
            // GetResponseHeader looks up the header name without regard to case.
            string date = www.GetResponseHeader("date");
            // The Date header uses the fixed RFC 1123 layout in English, so parsing uses the
            // invariant culture, and AssumeUniversal treats the value as UTC. A missing header or
            // a different layout makes ParseExact throw.
            DateTime dateTime = System.DateTime.ParseExact(date, "ddd, dd MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, System.Globalization.DateTimeStyles.AssumeUniversal);
        }
    }


    public static Vector2 CalculatePosition(Vector2 pos)
    {
        return Vector2.zero;
    }


    /// <summary>
    /// Describes a duration using only its largest whole unit, through the localized "day", "hour"
    /// or "minute" format. 86399 seconds gives 23 hours, 7200 gives 2 hours, and 119 gives 1
    /// minute.
    /// </summary>
    public static string GetTimeAmount(int time)
    {
        int day = time / (24 * 3600);
        if (day > 0)
        {
            return string.Format(TextManager.Get("day"), day);
        }

        int hour = time / 3600;
        if (hour > 0)
        {
            return string.Format(TextManager.Get("hour"), hour);
        }

        // Under one hour, minutes are truncated, so anything below 60 seconds prints 0 minutes.
        return string.Format(TextManager.Get("minute"), time / 60);
    }

    /// <summary>
    /// Reverses the byte order of the low 32 bits and ignores higher bits. 0x11223344 becomes
    /// 0x44332211.
    /// </summary>
    private static uint SwapEndianness(ulong x)
    {
        return (uint)(((x & 0x000000ff) << 24) +
                       ((x & 0x0000ff00) << 8) +
                       ((x & 0x00ff0000) >> 8) +
                       ((x & 0xff000000) >> 24));
    }

    /// <summary>
    /// Encrypts the UTF-8 bytes of the text with TripleDES in ECB mode with PKCS7 padding and
    /// returns Base64. The same input always gives the same output. Null input throws.
    /// </summary>
    public static string Encrypt(string textToEncrypt)
    {
        var keyArray = UTF8Encoding.UTF8.GetBytes(encryptionKey);
        var toEncryptArray = UTF8Encoding.UTF8.GetBytes(textToEncrypt);
        // PKCS7 pads up to the next multiple of the 8-byte block and always adds at least one
        // byte. A 5-byte input becomes 8 bytes, and an 8-byte input becomes 16.
        var tdes = new TripleDESCryptoServiceProvider
        {
            Key = keyArray,
            Mode = CipherMode.ECB,
            Padding = PaddingMode.PKCS7
        };
        var cTransform = tdes.CreateEncryptor();
        var resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
        // Base64 turns every 3 bytes into 4 characters, so 8 cipher bytes become 12 characters and
        // 16 become 24.
        return Convert.ToBase64String(resultArray, 0, resultArray.Length);
    }

    /// <summary>
    /// Reverses Encrypt. Input must be Base64 produced with the same key, mode and padding.
    /// </summary>
    public static string Decrypt(string input)
    {
        var keyArray = UTF8Encoding.UTF8.GetBytes(encryptionKey);
        TripleDESCryptoServiceProvider tripDES = new TripleDESCryptoServiceProvider
        {
            Key = keyArray,
            Mode = CipherMode.ECB,
            Padding = PaddingMode.PKCS7
        };
        // Input that is not valid Base64 throws FormatException here, before any decryption.
        var toEncryptArray = Convert.FromBase64String(input);
        var cryptoTransform = tripDES.CreateDecryptor();
        var resultArray = cryptoTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
        return UTF8Encoding.UTF8.GetString(resultArray);
    }

    /// <summary>
    /// Joins debugName and the ToString of each argument with newlines into a local string. A null
    /// argument throws NullReferenceException.
    /// </summary>
    public static void DebugLog(string debugName, params object[] args)
    {
        string str = debugName;
        foreach (var obj in args)
        {
            str += "\n" + obj.ToString();
        }
    }

    /// <summary>
    /// Counts decimal digits, ignoring the sign. Zero is handled separately because Log10(0) is
    /// negative infinity.
    /// </summary>
    public static int NumLength(long number)
    {
        if (number == 0)
            return 1;

        // For -12345, Log10(12345) is about 4.09, which truncates to 4, so the result is 5.
        return (int)Math.Log10((number > 0) ? number : -number) + 1;
    }

    /// <summary>
    /// Reads each group of 4 bytes as one Int32 in the platform's byte order, the inverse of
    /// IntArrayToByteArray.
    /// </summary>
    public static int[] ByteArrayToIntArray(byte[] inputElements)
    {
        int[] ouputInts = new int[inputElements.Length / 4];

        // The input length must be a multiple of 4. A partial group at the end is counted out of
        // the result size, but it is still read here and makes ToInt32 throw.
        for (int i = 0; i < inputElements.Length; i += 4)
        {
            ouputInts[i / 4] = BitConverter.ToInt32(inputElements, i);
        }
        return ouputInts;
    }

    /// <summary>
    /// Writes each int as 4 bytes in the platform's byte order, so n ints give 4n bytes.
    /// </summary>
    public static byte[] IntArrayToByteArray(int[] inputElements)
    {
        byte[] ouputInts = new byte[inputElements.Length * 4];

        for (int i = 0; i < inputElements.Length; i++)
        {
            // Each value goes to offset i * 4. On little-endian platforms, 1 is stored as 01 00 00
            // 00.
            Array.Copy(BitConverter.GetBytes(inputElements[i]), 0, ouputInts, i * 4, 4);
        }
        return ouputInts;
    }

    /// <summary>
    /// Joins the byte values as decimal numbers separated by single spaces, so {1, 20, 255} becomes
    /// "1 20 255". StringToByteArray reverses this.
    /// </summary>
    public static string ByteArrayToString(byte[] input)
    {
        // The array must be non-empty, because the first element is read without a length check.
        string result = input[0].ToString();

        for (int i = 1; i < input.Length; i++)
        {
            result += " " + input[i].ToString();
        }

        return result;
    }

    /// <summary>
    /// Parses the space-separated form from ByteArrayToString. Empty input or doubled spaces give
    /// empty pieces, which fail to parse.
    /// </summary>
    public static byte[] StringToByteArray(string input)
    {
        string[] temp = input.Split(' ');
        byte[] result = new byte[temp.Length];

        for (int i = 0; i < temp.Length; i++)
        {
            // byte.Parse uses the current culture and throws OverflowException for values above
            // 255.
            result[i] = byte.Parse(temp[i]);
        }

        return result;
    }

    /// <summary>
    /// Joins the int values with single spaces, so {3, -1} becomes "3 -1". The array must be
    /// non-empty, for the same reason as ByteArrayToString.
    /// </summary>
    public static string IntArrayToString(int[] input)
    {
        string result = input[0].ToString();

        for (int i=1; i<input.Length; i++)
        {
            result += " " + input[i].ToString();
        }

        return result;
    }

    /// <summary>
    /// Parses the space-separated form from IntArrayToString with the invariant culture. Any piece
    /// that is not a number throws.
    /// </summary>
    public static int[] StringToIntArray(string input)
    {
        string[] temp = input.Split(' ');
        int[] result = new int[temp.Length];
        for (int i=0; i<temp.Length; i++)
        {
            result[i] = int.Parse(temp[i], CultureInfo.InvariantCulture);
        }

        return result;
    }

    /// <summary>
    /// Reads a number node as text. A wrapper object with an N key gives its inner value. Any other
    /// node gives its own ToString, and null gives an empty string. JInt, JDouble and the numeric
    /// readers below all use this.
    /// </summary>
    public static string JN(this LitJson.JsonData f)
    {
        if (f != null)
        {
            if (f.ContainsKey("N"))
            {
                return f["N"].ToString();
            }
            return f.ToString();
        }
        return string.Empty;
    }

    /// <summary>
    /// Same unwrapping as JN, but for the S string wrapper. It backs the string and JSON-text
    /// readers.
    /// </summary>
    public static string JS(this LitJson.JsonData f)
    {
        if (f != null)
        {
            if (f.ContainsKey("S"))
            {
                return f["S"].ToString();
            }
            return f.ToString();
        }
        return string.Empty;
    }

    /// <summary>
    /// Reads a boolean from a BOOL wrapper or from the node itself. Anything bool.TryParse does not
    /// read as true gives false: null, empty text, "1" and "yes" all give false, while "True" and
    /// "true" give true.
    /// </summary>
    public static bool JBool(this LitJson.JsonData f)
    {
        string str = (f == null) ? string.Empty : (f.ContainsKey("BOOL") ? f["BOOL"].ToString() : f.ToString());
        bool ret;
        return bool.TryParse(str, out ret) && ret;
    }

    /// <summary>
    /// Removes the L list wrapper if present, or returns the node itself. Null stays null, and
    /// callers that index the result need it to be non-null.
    /// </summary>
    public static LitJson.JsonData JList(this LitJson.JsonData f)
    {
        if (f == null)
        {
            return null;
        }
        return f.ContainsKey("L") ? f["L"] : f;
    }

    /// <summary>
    /// Removes the M map wrapper if present, or returns the node itself. Null stays null.
    /// </summary>
    public static LitJson.JsonData JMap(this LitJson.JsonData f)
    {
        if (f == null)
        {
            return null;
        }
        return f.ContainsKey("M") ? f["M"] : f;
    }

    /// <summary>
    /// Parses the JN text as an integer with the invariant culture and returns defaultValue when
    /// parsing fails. For example, "12.5" returns the default, while " 42 " parses because
    /// surrounding whitespace is allowed.
    /// </summary>
    public static int JInt(this LitJson.JsonData f, int defaultValue = 0)
    {
        int result;
        return int.TryParse(JN(f), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
    }

    /// <summary>
    /// Parses the JN text with NumberStyles.Float, which accepts a sign, a decimal point and an
    /// exponent but no thousands separators, so "1e3" gives 1000 while "1,000" returns
    /// defaultValue.
    /// </summary>
    public static double JDouble(this LitJson.JsonData f, double defaultValue = 0)
    {
        double result;
        return double.TryParse(JN(f), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
    }

    /// <summary>
    /// Looks up key in json, which must not be null, and returns null when the key is absent. Every
    /// AddJsonData reader starts here, so a missing key leaves its target unchanged.
    /// </summary>
    public static LitJson.JsonData JField(this LitJson.JsonData json, string key)
    {
        if (!json.ContainsKey(key))
        {
            return null;
        }
        var field = json[key];
        // A field with none of the five wrapper keys may hold an object or array saved as JSON
        // text. That text is re-parsed so that JMap and JList can walk it.
        if (!field.ContainsKey("N") && !field.ContainsKey("S") && !field.ContainsKey("M") && !field.ContainsKey("L") && !field.ContainsKey("BOOL"))
        {
            string raw = field.ToString();
            // Only text starting with '{' or '[' is re-parsed. A field holding the string "[1,2]"
            // comes back as a parsed array with Count 2.
            if (raw.Length > 0 && (raw[0] == '{' || raw[0] == '['))
            {
                try
                {
                    return LitJson.JsonMapper.ToObject(raw);
                }
                catch { }
            }
        }
        // Wrapped fields, plain scalars and text that fails to parse are returned unchanged,
        // because parse errors are swallowed above.
        return field;
    }

    /// <summary>
    /// Replaces the list with the integers under key when the key exists. Otherwise it returns the
    /// incoming list, which may be null. Callers must use the return value, because only the local
    /// parameter is reassigned.
    /// </summary>
    public static List<int> AddJsonData(List<int> list, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner != null)
        {
            // A new list is built, so the caller's original list is never changed.
            list = new List<int>();
            LitJson.JsonData jsonList = JList(inner);
            for (int index = 0, count = jsonList.Count; index < count; ++index)
            {
                // Unlike JInt, int.Parse throws on a non-integer element instead of using a
                // default.
                list.Add(int.Parse(JN(jsonList[index]), CultureInfo.InvariantCulture));
            }
        }
        return list;
    }

    /// <summary>
    /// Same flow as the int list version. Each element goes through double.Parse with the invariant
    /// culture, so a bad element throws.
    /// </summary>
    public static List<double> AddJsonData(List<double> list, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner != null)
        {
            list = new List<double>();
            LitJson.JsonData jsonList = JList(inner);
            for (int index = 0, count = jsonList.Count; index < count; ++index)
            {
                list.Add(double.Parse(JN(jsonList[index]), CultureInfo.InvariantCulture));
            }
        }
        return list;
    }

    /// <summary>
    /// Same flow as the int list version, but elements go through JBool, so unreadable entries
    /// become false instead of throwing.
    /// </summary>
    public static List<bool> AddJsonData(List<bool> list, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner != null)
        {
            list = new List<bool>();
            LitJson.JsonData jsonList = JList(inner);
            for (int index = 0, count = jsonList.Count; index < count; ++index)
            {
                list.Add(JBool(jsonList[index]));
            }
        }
        return list;
    }

    /// <summary>
    /// Unlike the other list readers, this always returns a new list, which is empty when key is
    /// absent, and it ignores the incoming list.
    /// </summary>
    public static List<string> AddJsonData(List<string> list, LitJson.JsonData json, string key)
    {
        // The fresh list is created before the key check, so a missing key still gives an empty
        // list rather than null.
        list = new List<string>();
        if (json.ContainsKey(key))
        {
            var inner = JField(json, key);
            LitJson.JsonData jsonList = JList(inner);
            for (int index = 0, count = jsonList.Count; index < count; ++index)
            {
                list.Add(JS(jsonList[index]));
            }
        }
        return list;
    }

    /// <summary>
    /// Replaces the array with one sized to the JSON list when key exists, and otherwise returns
    /// the incoming array. The caller must assign the result.
    /// </summary>
    public static int[] AddJsonData(this int[] list, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner != null)
        {
            LitJson.JsonData jsonList = JList(inner);
            // The array gets its length from the JSON list, and each parsed value is stored at its
            // index through SetIntArrayValue.
            list = jsonList.Count.CreateInitializedIntArray(0);
            for (int index = 0, count = jsonList.Count; index < count; ++index)
            {
                list.SetIntArrayValue(index, int.Parse(JN(jsonList[index]), CultureInfo.InvariantCulture));
            }
        }
        return list;
    }

    /// <summary>
    /// Same flow as the int array version, with double.Parse using the invariant culture.
    /// </summary>
    public static double[] AddJsonData(this double[] list, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner != null)
        {
            LitJson.JsonData jsonList = JList(inner);
            list = jsonList.Count.CreateInitializedDoubleArray(0);
            for (int index = 0, count = jsonList.Count; index < count; ++index)
            {
                list.SetDoubleArrayValue(index, double.Parse(JN(jsonList[index]), CultureInfo.InvariantCulture));
            }
        }
        return list;
    }

    /// <summary>
    /// Same flow as the int array version, with elements read by JBool, so bad entries become
    /// false.
    /// </summary>
    public static bool[] AddJsonData(bool[] list, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner != null)
        {
            LitJson.JsonData jsonList = JList(inner);
            list = jsonList.Count.CreateInitializedBoolArray(false);
            for (int index = 0, count = jsonList.Count; index < count; ++index)
            {
                list.SetBoolArrayValue(index, JBool(jsonList[index]));
            }
        }
        return list;
    }

    /// <summary>
    /// Merges a map of integer-string keys to integer lists into dic. Values are appended to
    /// existing lists, so loading the same data twice duplicates them. A key whose JSON list is
    /// empty adds no entry.
    /// </summary>
    public static void AddJsonData(this Dictionary<int, List<int>> dic, LitJson.JsonData json, string key)
    {

        var inner = JField(json, key);
        if(inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            LitJson.JsonData jsonList = JList(jsonDic[mapKey]);
            for (int index = 0, count = jsonList.Count; index < count; ++index)
            {
                int dicValue = int.Parse(JN(jsonList[index]), CultureInfo.InvariantCulture);
                // Merge example: {"3": [1, 2]} applied to a dic holding 3 -> [9] gives 3 -> [9, 1,
                // 2].
                if (dic.ContainsKey(dicKey))
                {
                    dic[dicKey].Add(dicValue);
                }
                else
                {
                    dic.Add(dicKey, new List<int> { dicValue });
                }
            }
        }
    }

    /// <summary>
    /// Merges numeric keys, cast to CostType, with integer values. An existing key is overwritten,
    /// so the JSON wins over prior entries.
    /// </summary>
    public static void AddJsonData(Dictionary<GameData.CostType, int> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            int dicValue = int.Parse(JN(jsonDic[mapKey]), CultureInfo.InvariantCulture);
            // The cast does not check whether the number is a defined CostType member.
            if (dic.ContainsKey((GameData.CostType)dicKey))
            {
                dic[(GameData.CostType)dicKey] = dicValue;
            }
            else
            {
                dic.Add((GameData.CostType)dicKey, dicValue);
            }
        }
    }
    /// <summary>
    /// Like the CostType reader, but map keys are enum names resolved by EnumParse.
    /// </summary>
    public static void AddJsonData(this Dictionary<BattleManager.Type, int> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            // An unknown name is logged and becomes default(T), so several unknown names share one
            // key, and the last one read wins.
            BattleManager.Type dicKey = Util.EnumParse<BattleManager.Type>(mapKey);
            int dicValue = int.Parse(JN(jsonDic[mapKey]), CultureInfo.InvariantCulture);
            if (dic.ContainsKey(dicKey))
            {
                dic[dicKey] = dicValue;
            }
            else
            {
                dic.Add(dicKey, dicValue);
            }
        }
    }

    /// <summary>
    /// Same overwrite merge as the CostType/int reader, with double values parsed using the
    /// invariant culture.
    /// </summary>
    public static void AddJsonData(Dictionary<GameData.CostType, double> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            double dicValue = double.Parse(JN(jsonDic[mapKey]), CultureInfo.InvariantCulture);
            if (dic.ContainsKey((GameData.CostType)dicKey))
            {
                dic[(GameData.CostType)dicKey] = dicValue;
            }
            else
            {
                dic.Add((GameData.CostType)dicKey, dicValue);
            }
        }
    }

    /// <summary>
    /// Overwrite merge of integer keys to integer values. Keys already present are replaced, and
    /// others are added.
    /// </summary>
    public static void AddJsonData(this Dictionary<int, int> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            int dicValue = int.Parse(JN(jsonDic[mapKey]), CultureInfo.InvariantCulture);
            if (dic.ContainsKey(dicKey))
            {
                dic[dicKey] = dicValue;
            }
            else
            {
                dic.Add(dicKey, dicValue);
            }
        }
    }

    /// <summary>
    /// Fills dic with one MissionProgressType array per integer key. Each element may be the enum's
    /// number or its name.
    /// </summary>
    public static void AddJsonData(Dictionary<int, User.MissionProgressType[]> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            LitJson.JsonData jsonList = JList(jsonDic[mapKey]);
            // Add throws ArgumentException if dic already holds this key, so this reader expects
            // keys that are not already present.
            dic.Add(dicKey, new User.MissionProgressType[jsonList.Count]);
            for (int index = 0, count = jsonList.Count; index < count; ++index)
            {
                string enumStr = JN(jsonList[index]);
                int enumIdx;
                // Numeric text is cast directly and is not checked against defined values. Any
                // other text goes through EnumParse, which turns unknown names into default(T).
                if(int.TryParse(enumStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out enumIdx) == true)
                {
                    dic[dicKey][index] = (User.MissionProgressType)enumIdx;
                }
                else
                {
                    dic[dicKey][index] = Util.EnumParse<User.MissionProgressType>(enumStr);
                }     
            }
        }
    }

    /// <summary>
    /// Appends OptionData entries per integer key. Each list element must be a map with id, isLock,
    /// grade and value fields.
    /// </summary>
    public static void AddJsonData(Dictionary<int, List<User.OptionData>> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            LitJson.JsonData jsonList = JList(jsonDic[mapKey]);
            for (int index = 0, count = jsonList.Count; index < count; ++index)
            {
                // JMap lets each option be either a plain object or an M-wrapped one.
                LitJson.JsonData obj = JMap(jsonList[index]);
                User.OptionData option = new User.OptionData();
                option.id = (Chart.Stat)int.Parse(JN(obj["id"]), CultureInfo.InvariantCulture);
                option.isLock = JBool(obj["isLock"]);
                option.grade = int.Parse(JN(obj["grade"]), CultureInfo.InvariantCulture);
                option.value = double.Parse(JN(obj["value"]), CultureInfo.InvariantCulture);
                if (dic.ContainsKey(dicKey))
                {
                    dic[dicKey].Add(option);
                }
                else
                {
                    dic.Add(dicKey, new List<User.OptionData>() { option });
                }
            }
        }
    }

    /// <summary>
    /// Overwrite merge of integer keys to double values.
    /// </summary>
    public static void AddJsonData(Dictionary<int, double> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            double dicValue = double.Parse(JN(jsonDic[mapKey]), CultureInfo.InvariantCulture);
            if (dic.ContainsKey(dicKey))
            {
                dic[dicKey] = dicValue;
            }
            else
            {
                dic.Add(dicKey, dicValue);
            }
        }
    }

    /// <summary>
    /// Overwrite merge of integer keys to long values. long.Parse throws when a value does not fit
    /// in 64 bits.
    /// </summary>
    public static void AddJsonData(Dictionary<int, long> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            long dicValue = long.Parse(JN(jsonDic[mapKey]), CultureInfo.InvariantCulture);
            if (dic.ContainsKey(dicKey))
            {
                dic[dicKey] = dicValue;
            }
            else
            {
                dic.Add(dicKey, dicValue);
            }
        }
    }

    /// <summary>
    /// Merges two levels of integer-keyed maps. Inner values are overwritten and other inner keys
    /// are kept.
    /// </summary>
    public static void AddJsonData(Dictionary<int, Dictionary<int, int>> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            LitJson.JsonData jsonInnerDic = JMap(jsonDic[mapKey]);
            foreach (string innerKey in jsonInnerDic.Keys)
            {
                int innerDicKey = int.Parse(innerKey, CultureInfo.InvariantCulture);
                int innerDicValue = int.Parse(JN(jsonInnerDic[innerKey]), CultureInfo.InvariantCulture);
                // Example: existing {1: {2: 5}} with JSON {"1": {"2": 7, "4": 1}} becomes {1: {2:
                // 7, 4: 1}}.
                if (dic.ContainsKey(dicKey))
                {
                    if (dic[dicKey].ContainsKey(innerDicKey))
                    {
                        dic[dicKey][innerDicKey] = innerDicValue;
                    }
                    else
                    {
                        dic[dicKey].Add(innerDicKey, innerDicValue);
                    }
                }
                else
                {
                    dic.Add(dicKey, new Dictionary<int, int>() { { innerDicKey, innerDicValue } });
                }
            }
        }
    }

    /// <summary>
    /// Same two-level merge as the int/int version, with inner keys cast to UpgradeAbility.
    /// </summary>
    public static void AddJsonData(Dictionary<int, Dictionary<GameData.UpgradeAbility, int>> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            LitJson.JsonData jsonInnerDic = JMap(jsonDic[mapKey]);
            foreach (string innerKey in jsonInnerDic.Keys)
            {
                // This inner key is parsed with the current culture rather than the invariant one
                // used elsewhere.
                GameData.UpgradeAbility innerDicKey = (GameData.UpgradeAbility)int.Parse(innerKey);
                int innerDicValue = int.Parse(JN(jsonInnerDic[innerKey]), CultureInfo.InvariantCulture);
                if (dic.ContainsKey(dicKey))
                {
                    if (dic[dicKey].ContainsKey(innerDicKey))
                    {
                        dic[dicKey][innerDicKey] = innerDicValue;
                    }
                    else
                    {
                        dic[dicKey].Add(innerDicKey, innerDicValue);
                    }
                }
                else
                {
                    dic.Add(dicKey, new Dictionary<GameData.UpgradeAbility, int>() { { innerDicKey, innerDicValue } });
                }
            }
        }
    }

    /// <summary>
    /// Two-level merge whose leaves are lists of RankupOption. Options are appended, never
    /// replaced.
    /// </summary>
    public static void AddJsonData(Dictionary<int, Dictionary<int, List<RankupOption>>> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            LitJson.JsonData jsonInnerDic = JMap(jsonDic[mapKey]);
            foreach (string innerKey in jsonInnerDic.Keys)
            {
                int innerDicKey = int.Parse(innerKey, CultureInfo.InvariantCulture);
                LitJson.JsonData jsonInnerDicList = JList(jsonInnerDic[innerKey]);
                for (int index = 0, count = jsonInnerDicList.Count; index < count; ++index)
                {
                    // Each list element is a string holding JSON, read with JS and deserialized by
                    // Newtonsoft into one RankupOption.
                    RankupOption option = Newtonsoft.Json.JsonConvert.DeserializeObject<RankupOption>(JS(jsonInnerDicList[index]));
                    if (dic.ContainsKey(dicKey))
                    {
                        if (dic[dicKey].ContainsKey(innerDicKey))
                        {
                            dic[dicKey][innerDicKey].Add(option);
                        }
                        else
                        {
                            dic[dicKey].Add(innerDicKey, new List<RankupOption>() { option });
                        }
                    }
                    else
                    {
                        dic.Add(dicKey, new Dictionary<int, List<RankupOption>>() { { innerDicKey, new List<RankupOption>() { option } } });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Three-level merge: integer, then integer, then UpgradeAbility keys to integer values.
    /// Missing levels are created, and existing leaf values are overwritten.
    /// </summary>
    public static void AddJsonData(Dictionary<int, Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            LitJson.JsonData jsonInnerDic = JMap(jsonDic[mapKey]);
            foreach (string innerKey in jsonInnerDic.Keys)
            {
                int innerDicKey = int.Parse(innerKey, CultureInfo.InvariantCulture);
                LitJson.JsonData jsonInnerDicMap = JMap(jsonInnerDic[innerKey]);
                foreach (string innerInnerKey in jsonInnerDicMap.Keys)
                {
                    GameData.UpgradeAbility innerInnerDicKey = (GameData.UpgradeAbility)int.Parse(innerInnerKey, CultureInfo.InvariantCulture);
                    int innerInnerDicValue = int.Parse(JN(jsonInnerDicMap[innerInnerKey]), CultureInfo.InvariantCulture);
                    if (dic.ContainsKey(dicKey))
                    {
                        if (dic[dicKey].ContainsKey(innerDicKey))
                        {
                            if (dic[dicKey][innerDicKey].ContainsKey(innerInnerDicKey))
                            {
                                dic[dicKey][innerDicKey][innerInnerDicKey] = innerInnerDicValue;
                            }
                            else
                            {
                                dic[dicKey][innerDicKey].Add(innerInnerDicKey, innerInnerDicValue);
                            }
                        }
                        else
                        {
                            dic[dicKey].Add(innerDicKey, new Dictionary<GameData.UpgradeAbility, int>() { { innerInnerDicKey, innerInnerDicValue } });
                        }
                    }
                    else
                    {
                        dic.Add(dicKey, new Dictionary<int, Dictionary<GameData.UpgradeAbility, int>>() { 
                            { innerDicKey, new Dictionary<GameData.UpgradeAbility, int>() { { innerInnerDicKey, innerInnerDicValue } } }
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Overwrite merge with numeric keys cast to EquipmentType. The cast is not checked against
    /// defined members.
    /// </summary>
    public static void AddJsonData(Dictionary<GameData.EquipmentType, int> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            GameData.EquipmentType dicKey = (GameData.EquipmentType)int.Parse(mapKey, CultureInfo.InvariantCulture);
            int dicValue = int.Parse(JN(jsonDic[mapKey]), CultureInfo.InvariantCulture);
            if (dic.ContainsKey(dicKey))
            {
                dic[dicKey] = dicValue;
            }
            else
            {
                dic.Add(dicKey, dicValue);
            }
        }
    }

    /// <summary>
    /// Overwrite merge with numeric keys cast to SummonType. The cast is not checked against
    /// defined members.
    /// </summary>
    public static void AddJsonData(Dictionary<GameData.SummonType, int> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            GameData.SummonType dicKey = (GameData.SummonType)int.Parse(mapKey, CultureInfo.InvariantCulture);
            int dicValue = int.Parse(JN(jsonDic[mapKey]), CultureInfo.InvariantCulture);
            if (dic.ContainsKey(dicKey))
            {
                dic[dicKey] = dicValue;
            }
            else
            {
                dic.Add(dicKey, dicValue);
            }
        }
    }

    /// <summary>
    /// Flattens a list of lists per integer key into one EquipmentOption list, appending to any
    /// existing list.
    /// </summary>
    public static void AddJsonData(Dictionary<int, List<EquipmentOption>> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            LitJson.JsonData jsonOut = jsonDic[mapKey];
            // The value is indexed directly without JList, so it must be a plain nested array, not
            // an L-wrapped one.
            for (int jsonOutCount = 0; jsonOutCount < jsonOut.Count; ++jsonOutCount)
            {
                for (int jsonInCount = 0; jsonInCount < jsonOut[jsonOutCount].Count; ++jsonInCount)
                {
                    // Each innermost element is a JSON string deserialized by Newtonsoft into an
                    // EquipmentOption.
                    EquipmentOption option = Newtonsoft.Json.JsonConvert.DeserializeObject<EquipmentOption>(JS(jsonOut[jsonOutCount][jsonInCount]));
                    if (dic.ContainsKey(dicKey))
                    {
                        dic[dicKey].Add(option);
                    }
                    else
                    {
                        dic.Add(dicKey, new List<EquipmentOption>() { option });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends the string elements under each integer key to dic's lists, creating a list for a new
    /// key.
    /// </summary>
    public static void AddJsonData(Dictionary<int, List<string>> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            LitJson.JsonData jsonList = JList(jsonDic[mapKey]);
            for (int index = 0, count = jsonList.Count; index < count; ++index)
            {
                if (dic.ContainsKey(dicKey))
                {
                    dic[dicKey].Add(JS(jsonList[index]));
                }
                else
                {
                    dic.Add(dicKey, new List<string>() { JS(jsonList[index]) });
                }
            }
        }
    }

    /// <summary>
    /// Adds one string per integer key.
    /// </summary>
    public static void AddJsonData(Dictionary<int, string> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            int dicKey = int.Parse(mapKey, CultureInfo.InvariantCulture);
            // Add throws ArgumentException if the key is already in dic, so this reader expects a
            // dictionary that does not yet hold these keys.
            dic.Add(dicKey, JS(jsonDic[mapKey]));
        }
    }

    /// <summary>
    /// Adds one string per GachaType name. Unknown names become default(T) through EnumParse, and
    /// Add throws on a duplicate key.
    /// </summary>
    public static void AddJsonData(Dictionary<Chart.GachaType, string> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            Chart.GachaType dicKey = Util.EnumParse<Chart.GachaType>(mapKey);
            dic.Add(dicKey, JS(jsonDic[mapKey]));
        }
    }

    /// <summary>
    /// Builds one PassReward per PassType name from a map holding free, ads and purchase flag lists
    /// and an optional purchase2 list.
    /// </summary>
    public static void AddJsonData(Dictionary<Chart.PassType, User.PassReward> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            Chart.PassType dicKey = Util.EnumParse<Chart.PassType>(mapKey);
            LitJson.JsonData jsonObj = JMap(jsonDic[mapKey]);
            LitJson.JsonData jsonObjList = JList(jsonObj["free"]);
            LitJson.JsonData jsonObjList2 = JList(jsonObj["ads"]);
            LitJson.JsonData jsonObjList3 = JList(jsonObj["purchase"]);
            // purchase2 may be missing. In that case those flags are never set here.
            LitJson.JsonData jsonObjList4 = jsonObj.ContainsKey("purchase2") ? JList(jsonObj["purchase2"]) : null;

            // The reward is sized from free's count, so ads, purchase and purchase2 must have at
            // least as many entries, because they are read at the same indices.
            User.PassReward passReward = new User.PassReward(jsonObjList.Count);
            for (int index = 0, count = jsonObjList.Count; index < count; ++index)
            {
                passReward.free.SetBoolArrayValue(index, JBool(jsonObjList[index]));
                // Each flag is read with JBool, so an unreadable entry becomes false.
                passReward.ads.SetBoolArrayValue(index, JBool(jsonObjList2[index]));
                passReward.purchase.SetBoolArrayValue(index, JBool(jsonObjList3[index]));

                if (jsonObjList4 != null)
                {
                    passReward.purchase2.SetBoolArrayValue(index, JBool(jsonObjList4[index]));
                }
            }

            dic.Add(dicKey, passReward);
        }
    }

    /// <summary>
    /// Adds one integer per PassType name. Add throws on a duplicate key.
    /// </summary>
    public static void AddJsonData(Dictionary<Chart.PassType, int> dic, LitJson.JsonData json, string key)
    {
        var inner = JField(json, key);
        if (inner == null)
        {
            return;
        }
        LitJson.JsonData jsonDic = JMap(inner);
        foreach (string mapKey in jsonDic.Keys)
        {
            Chart.PassType dicKey = Util.EnumParse<Chart.PassType>(mapKey);
            dic.Add(dicKey, int.Parse(JN(jsonDic[mapKey]), CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Returns the signed-in user's account creation time as UTC text in "yyyy-MM-dd HH:mm:ss"
    /// form, or an empty string when no user is signed in.
    /// </summary>
    public static string GetInDate()
    {
        FirebaseUser user = FirebaseAuth.DefaultInstance.CurrentUser;
        if (user == null)
        {
            return "";
        }

        // CreationTimestamp is milliseconds since the Unix epoch. It is converted through
        // DateTimeOffset so the formatted value is UTC.
        DateTime dateTimeVar = System.DateTimeOffset.FromUnixTimeMilliseconds((long)user.Metadata.CreationTimestamp).UtcDateTime;
        return dateTimeVar.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// Turns text into a T value and never throws. Failures are logged and return default(T), which
    /// for an enum is the value 0.
    /// </summary>
    public static T EnumParse<T>(string s)
    {
        try
        {
            var dict = EnumNameCache<T>.Map;
            // Exact, case-sensitive name hits are served from the per-type cache without
            // reflection.
            if (dict != null && s != null && dict.TryGetValue(s, out var cached))
                return cached;
            // The fallback also accepts numeric text and comma-joined flag names. "3" gives the
            // value 3 even when no member is defined for it.
            return (T)System.Enum.Parse(typeof(T), s);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.Log("EnumParse Exception : " + s + " | " + e + " T : " + typeof(T).ToString());
            // Any failure ends here, including a null s, an unknown name or a non-enum T, and all
            // of them return default(T).
            return default(T);
        }
    }

    /// <summary>
    /// Holds one name-to-value table per closed T. The static initializer builds it once, on first
    /// use of Map for that T.
    /// </summary>
    static class EnumNameCache<T>
    {
        static Dictionary<string, T> Build()
        {
            var type = typeof(T);
            if (!type.IsEnum) return null;
            var names = System.Enum.GetNames(type);
            // Ordinal comparison keeps lookups case-sensitive, matching what Enum.Parse does by
            // default.
            var d = new Dictionary<string, T>(names.Length, System.StringComparer.Ordinal);
            foreach (var n in names)
                d[n] = (T)System.Enum.Parse(type, n);
            return d;
        }
        /// <summary>
        /// Map is null for a non-enum T, so EnumParse then falls through to Enum.Parse.
        /// </summary>
        public static readonly Dictionary<string, T> Map = Build();
    }


    /// <summary>
    /// Scales a passive base value by item level, capping the level at passiveMaxLevel. Levels 0
    /// and 1 return the base value. Calculation types not handled here return 0.
    /// </summary>
    public static double GetPassiveValue(Chart.CalculateType calType, double passiveValue, float rateValue, int itemLevel, int passiveMaxLevel)
    {
        double finalValue = 0;
        switch(calType)
        {
            case Chart.CalculateType.Plus:
                // Linear growth: base + rate * (level - 1). With base 10, rate 2 and max 3, level
                // 5 is capped to 3, giving 10 + 2 * 2 = 14.
                finalValue = (itemLevel == 0 || itemLevel == 1) ? passiveValue : ((itemLevel <= passiveMaxLevel) ? passiveValue + (rateValue * (itemLevel - 1)) : passiveValue + (rateValue * (passiveMaxLevel - 1)));
                break;
            case Chart.CalculateType.Multiply:
                // Geometric growth: base * rate^(level - 1). With base 10 and rate 1.5, level 3
                // gives 10 * 2.25 = 22.5. Mathf.Pow works in float precision.
                finalValue = (itemLevel == 0 || itemLevel == 1) ? passiveValue : ((itemLevel <= passiveMaxLevel) ? passiveValue * Mathf.Pow(rateValue, itemLevel - 1) : passiveValue * Mathf.Pow(rateValue, passiveMaxLevel - 1));
                break;
        }

        return finalValue;
    }

    /// <summary>
    /// Grants a reward list and returns a log of the type, amount, and before and after holdings
    /// for each item. Holdings are read once, then all rewards are charged, then holdings are read
    /// again.
    /// </summary>
    public static FirebaseManager.RewardLog GrantRewardWithLog(List<CostItem.Data> reward, Action afterBeforeSnapshot = null)
    {
        FirebaseManager.RewardLog rewardLog = new FirebaseManager.RewardLog();

        // First pass: records each item's current holding and its type identifier before anything
        // is charged.
        for (int index = 0; index < reward.Count; ++index)
        {
            if (reward[index].type == CostItem.Type.COST)
            {
                if (reward[index].costType == Chart.CostType.Exp)
                {
                    // Experience is read from the PlayerData table rather than through
                    // GetCurrentCost.
                    User.PlayerData player = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");
                    rewardLog.before = rewardLog.before.AddParam(player.Exp.ToString());
                }
                else
                {
                    rewardLog.before = rewardLog.before.AddParam(Singleton<DataManager>.Instance.GetCurrentCost(reward[index].costType).ToString());
                }
                rewardLog.types = rewardLog.types.AddParam(Singleton<DataManager>.Instance.GetCostIdx(reward[index].costType).ToString());
            }
            else if (reward[index].type == CostItem.Type.EQUIPMENT)
            {
                rewardLog.types = rewardLog.types.AddParam(reward[index].typeId.ToString());
                // Equipment types other than Weapon, Core and Ring add a type entry but no before
                // entry.
                EquipmentList.Type equipType = Singleton<DataManager>.Instance.GetEquipmentType(reward[index].typeId);

                switch (equipType)
                {
                    case EquipmentList.Type.Weapon:
                        {
                            User.EquipmentData equipData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("WeaponData");
                            rewardLog.before = rewardLog.before.AddParam(equipData.GetCount(reward[index].typeId).ToString());
                        }
                        break;
                    case EquipmentList.Type.Core:
                        {
                            User.EquipmentData equipData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("CoreData");
                            rewardLog.before = rewardLog.before.AddParam(equipData.GetCount(reward[index].typeId).ToString());
                        }
                        break;
                    case EquipmentList.Type.Ring:
                        {
                            User.EquipmentData equipData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("RingData");
                            rewardLog.before = rewardLog.before.AddParam(equipData.GetCount(reward[index].typeId).ToString());
                        }
                        break;
                }
            }
            else if (reward[index].type == CostItem.Type.SKILL)
            {
                // The skill count read here is the pre-grant count.
                SkillList.Data skillData = Singleton<DataManager>.Instance.GetSkillData(reward[index].typeId);
                rewardLog.types = rewardLog.types.AddParam(reward[index].typeId.ToString());
                rewardLog.before = rewardLog.before.AddParam(skillData.count.ToString());
            }
            else if (reward[index].type == CostItem.Type.COSTUME)
            {
                User.EquipmentData equipData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("CostumeData");
                rewardLog.types = rewardLog.types.AddParam(reward[index].typeId.ToString());
                rewardLog.before = rewardLog.before.AddParam(equipData.GetCount(reward[index].typeId).ToString());
            }
            else if (reward[index].type == CostItem.Type.STAT)
            {
                // For stats, the logged type is the stat's enum name and the before value is the
                // summed passive value from StatusManager.
                Chart.Stat passiveType =(Chart.Stat)reward[index].typeId;
                rewardLog.types = rewardLog.types.AddParam(passiveType.ToString());
                rewardLog.before = rewardLog.before.AddParam(Singleton<StatusManager>.Instance.GetAllPassiveValue(passiveType).ToString());
            }
            else if(reward[index].type == CostItem.Type.KNIGHTPARTS)
            {
                // Knight-part rewards add only a before count here. Their type identifier is
                // logged in the second pass, so their types entries come after every other
                // reward's entry.
                switch (reward[index].costType)
                {
                    case Chart.CostType.RandomParts1:
                        rewardLog.before = rewardLog.before.AddParam(Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData").HasCountHelmet.ToString());
                        break;
                    case Chart.CostType.RandomParts2:
                        rewardLog.before = rewardLog.before.AddParam(Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData").HasCountArmor.ToString());
                        break;
                    case Chart.CostType.RandomParts3:
                        rewardLog.before = rewardLog.before.AddParam(Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData").HasCountGuntlet.ToString());
                        break;
                }
            }

            // Every reward, whatever its kind, adds one amount entry in list order.
            rewardLog.amount = rewardLog.amount.AddParam(reward[index].amount.ToString());
        }

        // The callback runs after the before values are taken and before charging, so anything it
        // changes shows in after values but not in before values.
        if (afterBeforeSnapshot != null)
        {
            afterBeforeSnapshot();
        }

        // All rewards are applied in one call before any after value is read.
        Singleton<DataManager>.Instance.ChargeCost(reward);

        // Second pass: records each item's holding after the grant, with the same branches as the
        // first pass.
        for (int index = 0; index < reward.Count; ++index)
        {
            if (reward[index].type == CostItem.Type.COST)
            {
                if (reward[index].costType == Chart.CostType.Exp)
                {
                    User.PlayerData player = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");
                    rewardLog.after = rewardLog.after.AddParam(player.Exp.ToString());
                }
                else
                {
                    rewardLog.after = rewardLog.after.AddParam(Singleton<DataManager>.Instance.GetCurrentCost(reward[index].costType).ToString());
                }
            }
            else if (reward[index].type == CostItem.Type.EQUIPMENT)
            {
                EquipmentList.Type equipType = Singleton<DataManager>.Instance.GetEquipmentType(reward[index].typeId);
                switch (equipType)
                {
                    case EquipmentList.Type.Weapon:
                        {
                            User.EquipmentData equipData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("WeaponData");
                            rewardLog.after = rewardLog.after.AddParam(equipData.GetCount(reward[index].typeId).ToString());
                        }
                        break;
                    case EquipmentList.Type.Core:
                        {
                            User.EquipmentData equipData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("CoreData");
                            rewardLog.after = rewardLog.after.AddParam(equipData.GetCount(reward[index].typeId).ToString());
                        }
                        break;
                    case EquipmentList.Type.Ring:
                        {
                            User.EquipmentData equipData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("RingData");
                            rewardLog.after = rewardLog.after.AddParam(equipData.GetCount(reward[index].typeId).ToString());
                        }
                        break;
                }
            }
            else if (reward[index].type == CostItem.Type.SKILL)
            {
                SkillList.Data skillData = Singleton<DataManager>.Instance.GetSkillData(reward[index].typeId);
                rewardLog.after = rewardLog.after.AddParam(skillData.count.ToString());
            }
            else if (reward[index].type == CostItem.Type.COSTUME)
            {
                User.EquipmentData equipData = Singleton<DataManager>.Instance.GetTable<User.EquipmentData>("CostumeData");
                rewardLog.after = rewardLog.after.AddParam(equipData.GetCount(reward[index].typeId).ToString());
            }
            else if (reward[index].type == CostItem.Type.STAT)
            {
                Chart.Stat passiveType = (Chart.Stat)reward[index].typeId;
                rewardLog.after = rewardLog.after.AddParam(Singleton<StatusManager>.Instance.GetAllPassiveValue(passiveType).ToString());
            }
            else if (reward[index].type == CostItem.Type.KNIGHTPARTS)
            {
                // The box unique id is known only after charging, which is why knight-part type
                // entries are added here.
                switch (reward[index].costType)
                {
                    case Chart.CostType.RandomParts1:
                        rewardLog.types = rewardLog.types.AddParam(Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData").GetBoxUniqueId(Chart.KnightPartsType.Helmet).ToString());
                        rewardLog.after = rewardLog.after.AddParam(Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData").HasCountHelmet.ToString());
                        break;
                    case Chart.CostType.RandomParts2:
                        rewardLog.types = rewardLog.types.AddParam(Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData").GetBoxUniqueId(Chart.KnightPartsType.Armor).ToString());
                        rewardLog.after = rewardLog.after.AddParam(Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData").HasCountArmor.ToString());
                        break;
                    case Chart.CostType.RandomParts3:
                        rewardLog.types = rewardLog.types.AddParam(Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData").GetBoxUniqueId(Chart.KnightPartsType.Guntlet).ToString());
                        rewardLog.after = rewardLog.after.AddParam(Singleton<DataManager>.Instance.GetTable<User.KnightPartsData>("KnightPartsData").HasCountGuntlet.ToString());
                        break;
                }
            }
        }

        return rewardLog;
    }

    /// <summary>
    /// Builds the log by calling GrantRewardWithLog with no callback, so calling it also charges
    /// the rewards.
    /// </summary>
    public static FirebaseManager.RewardLog GetFBRewardLog(List<CostItem.Data> reward)
    {
        return GrantRewardWithLog(reward);
    }

    /// <summary>
    /// Compares dot-separated numeric versions from the left. It returns -1 when version is older
    /// than serverVersion, 1 when newer, and 0 when the compared parts match. For example, "1.2.10"
    /// against "1.3.0" gives -1, and "1.10" counts as newer than "1.9".
    /// </summary>
    public static int IsLatestVersion(this string version, string serverVersion)
    {
        string[] curVersions = version.Split('.');
        string[] serverVersions = serverVersion.Split('.');
        // Only version's part count is walked, so extra server parts are ignored: "1.2" against
        // "1.2.5" gives 0. A server string with fewer parts throws once the earlier parts match.
        for (int i = 0; i < curVersions.Length; i++)
        {
            int curVersion = int.Parse(curVersions[i], CultureInfo.InvariantCulture);
            // Parts are compared as numbers, and non-numeric text throws FormatException.
            int latestVersion = int.Parse(serverVersions[i], CultureInfo.InvariantCulture);
            if (curVersion < latestVersion)
            {
                return -1;
            }
            else if (curVersion > latestVersion)
            {
                return 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Result of InsertArray and RemoveArray: the aligned target, plus copies of each parallel list
    /// that was supplied. Lists not passed in stay null.
    /// </summary>
    public struct ChangeArray
    {
        public int[] target;

        public int[] int1;
        public int[] int2;

        public double[] double1;

        public bool[] bool1;
        public bool[] bool2;
    }

    /// <summary>
    /// Inserts the elements that source has and target lacks into target, at matching positions.
    /// The same index in each supplied parallel list gets 0 or false. The lists are changed in
    /// place, and the call recurses once per missing element.
    /// </summary>
    public static ChangeArray InsertArray(int[] source, List<int> target, List<int> int1 = null, List<int> int2 = null,
        List<double> double1 = null, List<bool> bool1 = null, List<bool> bool2 = null)
    {
        int idx = -1;
        int val = 0;
        // Finds the first index where target runs out or differs from source.
        for (int i = 0; i < source.Length; ++i)
        {
            if (i >= target.Count || source[i] != target[i])
            {
                idx = i;
                val = source[i];
                break;
            }
        }

        // Trace: source [1,2,3,4], target [1,3] and int1 [10,30] become target [1,2,3] and int1
        // [10,0,30]. The next call inserts 4, giving [1,2,3,4] and [10,0,30,0]. If no index
        // differs, idx stays -1 and Insert throws.
        target.Insert(idx, val);
        if(int1 != null)
            int1.Insert(idx, 0);
        if (int2 != null)
            int2.Insert(idx, 0);
        if(double1 != null)
            double1.Insert(idx, 0);
        if(bool1 != null)
            bool1.Insert(idx, false);
        if (bool2 != null)
            bool2.Insert(idx, false);
        // Stops once target is as long as source, then copies every list into the result.
        if (source.Length != target.Count)
        {
            return InsertArray(source, target, int1, int2, double1, bool1, bool2);
        }

        ChangeArray changeArray = new ChangeArray();
        changeArray.target = target.ToArray();
        if(int1 != null)
            changeArray.int1 = int1.ToArray();
        if (int2 != null)
            changeArray.int2 = int2.ToArray();
        if (double1 != null)
            changeArray.double1 = double1.ToArray();
        if (bool1 != null)
            changeArray.bool1 = bool1.ToArray();
        if (bool2 != null)
            changeArray.bool2 = bool2.ToArray();
        return changeArray;
    }

    /// <summary>
    /// Removes the elements of target that source lacks, at the first mismatch, together with the
    /// same index in each supplied parallel list. It recurses while target is still longer than
    /// source.
    /// </summary>
    public static ChangeArray RemoveArray(int[] source, List<int> target, List<int> int1 = null, List<int> int2 = null,
        List<double> double1 = null, List<bool> bool1 = null, List<bool> bool2 = null)
    {
        int idx = -1;
        for (int i = 0; i < target.Count; ++i)
        {
            if(i >= source.Length || source[i] != target[i])
            {
                idx = i;
                break;
            }
        }

        // With no mismatch, nothing is removed and an empty ChangeArray (all fields null) is
        // returned.
        if(idx == -1)
        {
            return new ChangeArray();
        }

        target.RemoveAt(idx);
        if (int1 != null)
            int1.RemoveAt(idx);
        if (int2 != null)
            int2.RemoveAt(idx);
        if (double1 != null)
            double1.RemoveAt(idx);
        if (bool1 != null)
            bool1.RemoveAt(idx);
        if (bool2 != null)
            bool2.RemoveAt(idx);

        // Example: source [1,3], target [1,2,3] and int1 [10,20,30] remove index 1, giving [1,3]
        // and [10,30]. The lengths now match, so the result is built.
        if (source.Length < target.Count)
        {
            return RemoveArray(source, target, int1, int2, double1, bool1, bool2);
        }

        ChangeArray changeArray = new ChangeArray();
        changeArray.target = target.ToArray();
        if (int1 != null)
            changeArray.int1 = int1.ToArray();
        if (int2 != null)
            changeArray.int2 = int2.ToArray();
        if (double1 != null)
            changeArray.double1 = double1.ToArray();
        if (bool1 != null)
            changeArray.bool1 = bool1.ToArray();
        if (bool2 != null)
            changeArray.bool2 = bool2.ToArray();
        return changeArray;
    }
}
