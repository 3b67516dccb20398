using UnityEngine;

public static class SystemNoticeTickerPolicy
{
    public const float ReferenceDistance = 1080f;
    public const float ReferenceDuration = 20f;
    // The approved cadence is 54 px per second: 1080 px takes 20 seconds.
    // Scaling the reference duration by distance makes that speed a fixed
    // invariant regardless of text length or the layout canvas width.
    private const float MinimumDuration = 0.01f;

    /// <summary>
    /// 컨테이너 너비나 텍스트 길이가 바뀌어도 움직임의 체감 속도를 일정하게 유지한다.
    /// 시작 위치와 정지 위치 사이의 거리가 늘어나면 같은 속도를 유지하려 이동 시간도 함께 늘린다.
    /// </summary>
    public static float CalculateDuration(float travelDistance)
    {
        // NaN, infinite, zero or negative distances get the full 20 s reference duration instead
        // of a zero or invalid tween.
        if (float.IsNaN(travelDistance) || float.IsInfinity(travelDistance) || travelDistance <= 0f)
        {
            return ReferenceDuration;
        }

        const float referenceSpeed = ReferenceDistance / ReferenceDuration;
        // 540 px gives 10 s. Tiny positive distances are floored at 0.01 s, so 0.1 px gives 0.01
        // s, not 0.00185 s.
        return Mathf.Max(MinimumDuration, travelDistance / referenceSpeed);
    }
}
