/*
 * Holds one keyed value for a fixed lifetime, measured with a caller-supplied clock. Begin hands
 * out increasing tokens, and Store accepts a token only if it is newer than both the last stored
 * token and the last invalidation. Because of this, late responses can never overwrite newer ones.
 * TryGet hits only on an exact key match within the lifetime.
 */
using System;

/// <summary>
/// 단일 항목 60초 게임 시간 화면 캐시용 비-Unity 상태 코어. 저장은 호출자가 요청마다
/// 발급한 단조 토큰으로 발송 순서를 보존하고, 조회는 정확한 키·저장 시각
/// ·무효화 여부만으로 히트를 판단한다.
/// </summary>
public sealed class DisplayTtlCache<T> where T : class
{
    public const double DefaultTtlSeconds = 60.0;
    readonly Func<double> clock;
    readonly double ttlSeconds;
    string key;
    T value;
    double receivedAt;
    long issued;
    long invalidatedThrough;
    long latestStored;

    public static bool Enabled { get { return true; } }
    public int Hits { get; private set; }
    public DisplayTtlCache(Func<double> clock, double ttlSeconds = DefaultTtlSeconds)
    {
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // The negated comparison also rejects NaN.
        if (!(ttlSeconds > 0)) throw new ArgumentOutOfRangeException(nameof(ttlSeconds));
        this.ttlSeconds = ttlSeconds;
    }
    public long Begin() { return ++issued; }
    public double Now() { return clock(); }
    public bool Store(long token, string forKey, T forValue, double? oldestPartReceivedAt = null)
    {
        // Example: tokens 1 and 2 are issued and 2 stores first; a later Store with 1 fails
        // because 1 is not greater than latestStored.
        if (forValue == null || string.IsNullOrEmpty(forKey) || token <= 0 || token > issued
            || token <= invalidatedThrough || token <= latestStored)
        {
            return false;
        }
        var now = clock();
        // The age counts from the oldest contributing part, capped at now. Example: ttl 60, now
        // 100, oldest part 30 gives an age of 70, so Store is rejected.
        var stored = oldestPartReceivedAt.HasValue ? Math.Min(oldestPartReceivedAt.Value, now) : now;
        if (double.IsNaN(stored) || now - stored >= ttlSeconds) return false;
        latestStored = token;
        key = forKey;
        value = forValue;
        receivedAt = stored;
        return true;
    }
    public bool TryGet(string forKey, out T held, out double ageSeconds)
    {
        held = null;
        ageSeconds = 0;
        if (value == null || string.IsNullOrEmpty(forKey) || !string.Equals(key, forKey, StringComparison.Ordinal)) return false;
        var age = clock() - receivedAt;
        // A negative age, from a clock that went backwards, is treated as expired and clears the
        // entry.
        if (double.IsNaN(age) || age < 0 || age >= ttlSeconds)
        {
            Clear();
            return false;
        }
        held = value;
        ageSeconds = age;
        ++Hits;
        return true;
    }
    public void Invalidate()
    {
        // Every token issued so far becomes unusable for Store; tokens from later Begin calls
        // still work.
        invalidatedThrough = issued;
        Clear();
    }
    public bool HasValue { get { return value != null; } }
    void Clear()
    {
        key = null;
        value = null;
        receivedAt = 0;
    }
}
