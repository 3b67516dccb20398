/*
 * Converts between 3D world vectors and a 2D battle plane. UseXZPlane is always true here, so the
 * plane is x/z and world y is height; the x/y branches treat z as depth instead. Distances and
 * clamping work on plane coordinates only.
 */
using UnityEngine;

public static class BattlePlane
{
    public static readonly bool UseXZPlane = true;

    public static Vector2 ToPlane(Vector3 position)
    {
        // Drops the height axis, e.g. (3, 5, 7) becomes (3, 7).
        return UseXZPlane ? new Vector2(position.x, position.z) : new Vector2(position.x, position.y);
    }

    public static Vector3 ToWorldPosition(Vector2 position, float height = 0)
    {
        // Plane y goes to world z, and height goes to world y.
        return UseXZPlane ? new Vector3(position.x, height, position.y) : new Vector3(position.x, position.y, height);
    }

    public static Vector3 ToWorldDelta(Vector2 delta)
    {
        return UseXZPlane ? new Vector3(delta.x, 0, delta.y) : new Vector3(delta.x, delta.y, 0);
    }

    /// <summary>
    /// Keeps the height component of position and overwrites only the two plane axes.
    /// </summary>
    public static Vector3 SetPlane(Vector3 position, Vector2 planePosition)
    {
        if (UseXZPlane)
        {
            position.x = planePosition.x;
            position.z = planePosition.y;
            return position;
        }
        position.x = planePosition.x;
        position.y = planePosition.y;
        return position;
    }

    public static float GetDepthPosition(Vector3 position)
    {
        return UseXZPlane ? position.z : position.y;
    }

    public static float Distance(Vector3 from, Vector3 to)
    {
        // Height is ignored, e.g. (0, 10, 0) to (3, 0, 4) gives 5.
        return Vector2.Distance(ToPlane(from), ToPlane(to));
    }

    public static float SqrDistance(Vector3 from, Vector3 to)
    {
        return (ToPlane(to) - ToPlane(from)).sqrMagnitude;
    }

    public static Vector3 AngleToWorldDelta(float angle, float distance)
    {
        return ToWorldDelta(ExtensionMethods.AngleToPosition(angle, distance));
    }

    public static Vector3 RadianToWorldDelta(float angle, float distance)
    {
        return ToWorldDelta(new Vector2(Mathf.Cos(angle) * distance, Mathf.Sin(angle) * distance));
    }

    public static Vector2 Clamp(Rect rect, Vector2 position)
    {
        return new Vector2(Mathf.Clamp(position.x, rect.xMin, rect.xMax), Mathf.Clamp(position.y, rect.yMin, rect.yMax));
    }

    public static Rect GetBoundsRect(Bounds bounds)
    {
        // Uses x/z only when the z extent exceeds the y extent, e.g. size (4, 1, 6); thin-in-z
        // bounds fall back to x/y.
        return UseXZPlane && bounds.size.z > bounds.size.y
            ? Rect.MinMaxRect(bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z)
            : Rect.MinMaxRect(bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y);
    }
}
