/*
 * Tests whether a point's angle lies inside a cone of angleRange degrees centred on an aim angle.
 */
using UnityEngine;

/// <summary>
/// Shared melee-direction semantics for authored cones.
/// </summary>
public static class BattleMeleeCone
{
    public static bool Contains(
        float pointAngle,
        float aimAngle,
        float angleRange)
    {
        if (!IsFinite(pointAngle) ||
            !IsFinite(aimAngle) ||
            !IsFinite(angleRange) ||
            angleRange < 0f ||
            !IsFinite(pointAngle - aimAngle))
        {
            return false;
        }

        // DeltaAngle wraps around, so aim 350 and point 10 differ by 20, which is inside a
        // 60-degree cone because its half-width is 30.
        return Mathf.Abs(Mathf.DeltaAngle(aimAngle, pointAngle)) <=
            angleRange * 0.5f;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
