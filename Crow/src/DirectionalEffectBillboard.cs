/*
 * Rolls this object about its authored local X axis each frame so that a directional effect faces
 * the camera as closely as that fixed axis allows. LateUpdate samples the camera given to
 * SetCamera, or Camera.main if none was given. Sample works out a roll angle from the view
 * direction and stores it in rollDegrees, then Apply composes that roll onto the normalized
 * authored rotation. Non-finite or degenerate input leaves the current rotation as it is.
 * ResetVisual runs on enable, clears the roll and restores the authored rotation.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class DirectionalEffectBillboard : MonoBehaviour
{
    /// <summary>
    /// Baseline local rotation, normalized before use, so a non-unit value still works; a
    /// zero-length or non-finite quaternion makes Sample and ResetVisual do nothing.
    /// </summary>
    public Quaternion authoredLocalRotation = Quaternion.identity;

    private Camera targetCamera;
    /// <summary>
    /// The last accepted roll, kept between frames so that Sample can choose the sign that stays
    /// closest to it.
    /// </summary>
    private float rollDegrees;

    public float RollDegrees => rollDegrees;

    private void OnEnable() => ResetVisual();

    private void LateUpdate() => Sample(targetCamera != null ? targetCamera : Camera.main);

    public void SetCamera(Camera camera) => targetCamera = camera;

    public void Sample(Camera camera)
    {
        Quaternion baseline;
        if (camera == null || !TryNormalize(authoredLocalRotation, out baseline)) return;

        // Maps baseline-local coordinates, the frame the roll is measured in, to world space; with
        // no parent, identity stands for the world frame.
        var coordinateMatrix = (transform.parent != null ? transform.parent.localToWorldMatrix : Matrix4x4.identity)
            * Matrix4x4.Rotate(baseline);
        var determinant = coordinateMatrix.determinant;
        // A near-zero determinant means the inverse used further down cannot be trusted, so the
        // frame is skipped.
        if (!Finite(determinant) || Mathf.Abs(determinant) < 1e-12f) return;

        // The authored local Right axis is taken to world space; the cross with the
        // view direction is then mapped back into the same local coordinates.
        var direction = coordinateMatrix.MultiplyVector(Vector3.right);
        // An orthographic camera looks along its forward axis everywhere, while a perspective
        // camera uses the ray from the camera to this object.
        var viewDirection = camera.orthographic ? camera.transform.forward : transform.position - camera.transform.position;
        if (!TryNormalize(direction, out direction) || !TryNormalize(viewDirection, out viewDirection)) return;
        var screen = Vector3.Cross(viewDirection, direction);
        // If the view runs along the roll axis, the cross product vanishes and no roll can be
        // found, so the baseline is applied with the stored roll unchanged.
        if (screen.sqrMagnitude <= 0.0001f)
        {
            Apply(baseline);
            return;
        }

        var local = coordinateMatrix.inverse.MultiplyVector(screen);
        // Dropping X keeps only the part that lies in the local Y-Z plane, which is the plane the
        // roll turns in.
        local.x = 0f;
        if (!TryNormalize(local, out local)) return;
        var radians = rollDegrees * Mathf.Deg2Rad;
        var authoredUp = new Vector3(0f, Mathf.Cos(radians), Mathf.Sin(radians));
        // A line in that plane gives two opposite angles, so the code picks the one within 90° of
        // the current up; with a roll of 10°, local (0,-1,0) gives a dot of about -0.98 and is
        // flipped to (0,1,0), which yields 0°.
        if (Vector3.Dot(local, authoredUp) < 0f) local = -local;
        // Measures the angle from local Y toward local Z, which is a rotation about X, in the
        // range -180° to 180°.
        var target = Mathf.Atan2(local.z, local.y) * Mathf.Rad2Deg;
        if (!Finite(target)) return;
        rollDegrees = target;
        Apply(baseline);
    }

    public void ResetVisual()
    {
        rollDegrees = 0f;
        Quaternion baseline;
        if (TryNormalize(authoredLocalRotation, out baseline)) transform.localRotation = baseline;
    }

    private void Apply(Quaternion baseline)
    {
        // The roll is applied after the baseline, so it turns about the authored right axis.
        transform.localRotation = baseline * Quaternion.AngleAxis(rollDegrees, Vector3.right);
    }

    private static bool TryNormalize(Vector3 value, out Vector3 normalized)
    {
        normalized = Vector3.zero;
        if (!Finite(value.x) || !Finite(value.y) || !Finite(value.z)) return false;
        var magnitude = value.magnitude;
        if (!Finite(magnitude) || magnitude < 1e-8f) return false;
        normalized = value / magnitude;
        return true;
    }

    private static bool TryNormalize(Quaternion value, out Quaternion normalized)
    {
        normalized = Quaternion.identity;
        if (!Finite(value.x) || !Finite(value.y) || !Finite(value.z) || !Finite(value.w)) return false;
        var length2 = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w;
        if (!Finite(length2) || length2 < 1e-12f) return false;
        var inverse = 1f / Mathf.Sqrt(length2);
        normalized = new Quaternion(value.x * inverse, value.y * inverse, value.z * inverse, value.w * inverse);
        return true;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
