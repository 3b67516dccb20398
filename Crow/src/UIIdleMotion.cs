/*
 * Each frame, Update adds sine offsets to the position, Z rotation and scale captured in OnEnable.
 * It uses Time.time plus a per-enable phase so that several copies need not move in step. An
 * effect whose amplitude is zero is skipped and its property is left untouched. OnDisable writes
 * the captured values back.
 */
using UnityEngine;

/// <summary>
/// Cheap ambient motion for menu UI: sine-wave bob plus sway / breathe.
/// Snapshots whatever local values the UI was authored with and perturbs
/// relative to those baselines, and restores the original values when it stops.
/// </summary>
public class UIIdleMotion : MonoBehaviour
{
    [Header("Bobbing (anchoredPosition)")]
    [SerializeField] private float bobAmplitudeY = 10f;
    /// <summary>
    /// Defaults to zero, so horizontal drift is off unless set.
    /// </summary>
    [SerializeField] private float bobAmplitudeX;

    [SerializeField] private float bobSpeed = 1f;

    [Header("Sway (Z rotation, degrees)")]
    [SerializeField] private float swayAngle;

    [SerializeField] private float swaySpeed = 0.8f;

    [Header("Breathing (scale)")]
    [SerializeField] private float breatheAmount;

    [SerializeField] private float breatheSpeed = 1.2f;

    [Header("Options")]
    [SerializeField] private bool randomizePhase = true;

    private RectTransform rectTransform;
    private Vector2 basePosition;
    private Vector3 baseScale;
    private float baseRotationZ;
    private float phase;

    private void Awake()
    {
        // The explicit cast throws InvalidCastException if this object has a plain Transform.
        this.rectTransform = (RectTransform)this.transform;
    }

    private void OnEnable()
    {
        // Re-snapshot so changed UI layout is respected.
        this.basePosition = this.rectTransform.anchoredPosition;
        this.baseScale = this.rectTransform.localScale;
        this.baseRotationZ = this.rectTransform.localEulerAngles.z;
        // The phase is added to time in seconds, so copies are offset by up to about 6.28 s.
        this.phase = this.randomizePhase ? Random.Range(0f, Mathf.PI * 2f) : 0f;
    }

    private void OnDisable()
    {
        this.rectTransform.anchoredPosition = this.basePosition;
        this.rectTransform.localScale = this.baseScale;
        SetRotationZ(this.baseRotationZ);
    }

    private void Update()
    {
        float t = Time.time + this.phase;

        if (this.bobAmplitudeY != 0f || this.bobAmplitudeX != 0f)
        {
            float y = Mathf.Sin(t * this.bobSpeed * Mathf.PI * 2f);
            // Uses 1.3π instead of 2π, so with bobSpeed 1 the vertical cycle is 1 s and the
            // horizontal about 1.54 s. The 1.7 offset keeps the path from being a straight line.
            float x = Mathf.Sin(t * this.bobSpeed * Mathf.PI * 1.3f + 1.7f);
            this.rectTransform.anchoredPosition = this.basePosition +
                new Vector2(this.bobAmplitudeX * x, this.bobAmplitudeY * y);
        }

        if (this.swayAngle != 0f)
        {
            SetRotationZ(this.baseRotationZ + Mathf.Sin(t * this.swaySpeed * Mathf.PI * 2f) * this.swayAngle);
        }

        if (this.breatheAmount != 0f)
        {
            // A breatheAmount of 0.05 swings the scale between 0.95 and 1.05 of the base. Z scale
            // is left at its base.
            float scale = 1f + Mathf.Sin(t * this.breatheSpeed * Mathf.PI * 2f) * this.breatheAmount;
            this.rectTransform.localScale = new Vector3(
                this.baseScale.x * scale,
                this.baseScale.y * scale,
                this.baseScale.z);
        }
    }

    private void SetRotationZ(float z)
    {
        // Reads the full euler set and replaces only z, so x and y rotation are kept.
        Vector3 euler = this.rectTransform.localEulerAngles;
        euler.z = z;
        this.rectTransform.localEulerAngles = euler;
    }

    /// <summary>
    /// Lets a caller tune amplitudes at runtime.
    /// </summary>
    public void Configure(float bobY, float bobX, float speed, float sway, float breathe)
    {
        // New values apply on the next Update. Setting an amplitude to zero leaves that property
        // where it currently is until OnDisable restores it.
        this.bobAmplitudeY = bobY;
        this.bobAmplitudeX = bobX;
        this.bobSpeed = speed;
        this.swayAngle = sway;
        this.breatheAmount = breathe;
    }
}
