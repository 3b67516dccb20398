/*
 * Plays looping idle motion on a sprite by offsetting its local position, Z rotation and X/Y scale
 * from a base pose with sine waves. The base pose is recorded in OnEnable and written back in
 * OnDisable. Each effect is skipped while its amplitude is zero, and a random phase keeps several
 * instances from moving in step.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
public class SpriteRendererIdleMotion : MonoBehaviour
{
    [Header("Bobbing (localPosition)")]
    [SerializeField] private float bobAmplitudeY = 0.1f;
    [SerializeField] private float bobAmplitudeX = 0f;
    [SerializeField] private float bobSpeed = 1f;

    [Header("Sway (Z rotation, degrees)")]
    [SerializeField] private float swayAngle = 0f;
    [SerializeField] private float swaySpeed = 0.8f;

    [Header("Breathing (scale)")]
    [SerializeField] private float breatheAmount = 0f;
    [SerializeField] private float breatheSpeed = 1.2f;

    [Header("Options")]
    [SerializeField] private bool randomizePhase = true;

    private Transform cachedTransform;
    /// <summary>
    /// Recaptured on every OnEnable, so the pose at enable time is the one motion is centred on and
    /// restored to.
    /// </summary>
    private Vector3 basePosition;
    private Vector3 baseScale;
    private float baseRotationZ;
    private float phase;

    private void Awake()
    {
        cachedTransform = transform;
    }

    private void OnEnable()
    {
        basePosition = cachedTransform.localPosition;
        baseScale = cachedTransform.localScale;
        baseRotationZ = cachedTransform.localEulerAngles.z;
        // A random phase in 0 to 2π offsets every effect of this instance equally.
        phase = randomizePhase ? Random.Range(0f, Mathf.PI * 2f) : 0f;
    }

    // Restores the original pose when the component is disabled.
    private void OnDisable()
    {
        cachedTransform.localPosition = basePosition;
        cachedTransform.localScale = baseScale;
        SetRotationZ(baseRotationZ);
    }

    private void Update()
    {
        float t = Time.time + phase;

        if (bobAmplitudeY != 0f || bobAmplitudeX != 0f)
        {
            // bobSpeed is in cycles per second; with speed 1 and amplitude 0.1, Y swings ±0.1 once
            // per second.
            float bobY = Mathf.Sin(t * bobSpeed * Mathf.PI * 2f);
            // X runs at 0.65 of the Y frequency with a 1.7 radian offset, so the path is not a
            // straight diagonal line.
            float bobX = Mathf.Sin(t * bobSpeed * Mathf.PI * 1.3f + 1.7f);
            cachedTransform.localPosition = basePosition + new Vector3(bobAmplitudeX * bobX, bobAmplitudeY * bobY, 0f);
        }

        if (swayAngle != 0f)
        {
            // The Z angle swings ±swayAngle degrees around the captured base rotation.
            SetRotationZ(baseRotationZ + Mathf.Sin(t * swaySpeed * Mathf.PI * 2f) * swayAngle);
        }

        if (breatheAmount != 0f)
        {
            // Example: breatheAmount 0.05 scales X and Y between 0.95 and 1.05 of the base; Z
            // scale is never changed.
            float scaleMultiplier = 1f + Mathf.Sin(t * breatheSpeed * Mathf.PI * 2f) * breatheAmount;
            cachedTransform.localScale = new Vector3(
                baseScale.x * scaleMultiplier,
                baseScale.y * scaleMultiplier,
                baseScale.z);
        }
    }

    private void SetRotationZ(float rotationZ)
    {
        // Reads the current Euler angles first so the X and Y rotation are kept.
        Vector3 euler = cachedTransform.localEulerAngles;
        euler.z = rotationZ;
        cachedTransform.localEulerAngles = euler;
    }

    /// <summary>
    /// Sets the bob, sway and breathe amplitudes and the bob speed. Sway and breathe speeds and the
    /// phase keep their values, and the change shows from the next Update.
    /// </summary>
    public void Configure(float bobY, float bobX, float speed, float sway, float breathe)
    {
        bobAmplitudeY = bobY;
        bobAmplitudeX = bobX;
        bobSpeed = speed;
        swayAngle = sway;
        breatheAmount = breathe;
    }
}
