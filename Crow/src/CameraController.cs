/*
 * Places a camera distance units back along its forward axis from a followed transform or fixed
 * point, either snapping or easing toward it each frame. It also runs tweened moves, FOV or
 * orthographic zooms, and shakes on shakeTransform, and clamps the result to a rectangle or sprite
 * on the battle plane so the view stays inside it. Update computes the follow position and
 * LateUpdate clamps again after anything else has moved the camera. BeginFramingOverride takes
 * exclusive control and returns a token; disposing that token restores the saved state. While an
 * override is active, Target and Zoom calls are ignored.
 */
using DG.Tweening;
using System;
using UnityEngine;
using UnityEngine.Events;

public class CameraController : MonoBehaviour
{
    /// <summary>
    /// Holds the camera state from before an override; disposing it is the only way to end that
    /// override.
    /// </summary>
    private sealed class FramingSnapshot : IDisposable
    {
        private CameraController owner;
        internal float Distance, Fov, OrthoSize, Follow;
        internal Transform Target;
        internal Vector3 TargetPosition, ResolvedTargetPosition, Position;
        internal SpriteRenderer BoundarySprite;
        internal Rect BoundaryRect;
        internal bool HasBoundaryRect, UseBoundary, UseMinimumWorldZ, Pause;
        internal float MinimumWorldZ;

        internal FramingSnapshot(CameraController owner)
        {
            this.owner = owner;
        }

        public void Dispose()
        {
            var o = owner;
            // Clearing owner first makes a second Dispose do nothing.
            owner = null;
            if (o != null) o.EndFramingOverride(this);
        }
    }

    [SerializeField]
    private float distance = 10f;
    [SerializeField]
    private bool forcePerspective = true;
    [SerializeField]
    private float perspectiveFovMin = 35f;
    [SerializeField]
    private float perspectiveFovMax = 60f;
    [SerializeField]
    private float legacyZoomMin = 4.5f;
    [SerializeField]
    private float legacyZoomMax = 10f;

    [SerializeField]
    private float sizeMin;
    [SerializeField]
    private float sizeMax;

    [SerializeField]
    private Ease movingEase;
    [SerializeField]
    private float movingDuration;
    [SerializeField]
    private float movingSpeed;
    [SerializeField]
    private float followSpeed;


    Tweener tweener;
    [SerializeField]
    Transform currentTarget;
    Vector3 currentTargetPosition;
    Camera cam;
    private float defaultFOV;
    private Vector3 defaultPos;
    private Vector3 defaultWorldPosition;
    [SerializeField]
    Transform camTransform;
    FramingSnapshot framingOverride;
    public bool HasFramingOverride { get { return framingOverride != null; } }
    public IDisposable BeginFramingOverride(Vector3 focus, float viewingDistance, float verticalFov)
    {
        // Only one override may exist at a time; the caller must dispose the current token before
        // starting another.
        if (framingOverride != null) throw new InvalidOperationException("Camera framing already has an owner.");
        // Accepts distances in (0, 100] and vertical FOV in [10, 100] degrees; NaN or infinite
        // input is rejected before any state changes.
        if (!Finite(focus) || !Finite(viewingDistance) || viewingDistance <= 0f || viewingDistance > 100f || !Finite(verticalFov) || verticalFov < 10f || verticalFov > 100f) throw new ArgumentException("Invalid temporary camera framing.");
        if (cam == null) cam = GetComponent<Camera>();
        if (cam == null || cam.orthographic) throw new InvalidOperationException("Perspective battle camera required.");
        if (camTransform == null) camTransform = transform;
        var snapshot = new FramingSnapshot(this)
        {
            Distance = distance, Fov = cam.fieldOfView, OrthoSize = cam.orthographicSize, Follow = followSpeed,
            Target = currentTarget, TargetPosition = currentTargetPosition,
            ResolvedTargetPosition = currentTarget != null ? currentTarget.position : currentTargetPosition,
            BoundarySprite = boundarySprite, BoundaryRect = boundaryRect, HasBoundaryRect = hasBoundaryRect,
            UseBoundary = useBoundary, UseMinimumWorldZ = useMinimumWorldZ,
            MinimumWorldZ = minimumWorldZ, Pause = isPause
        };
        // Kills move, zoom and shake tweens so none of them keeps writing to the camera during the
        // override, then zeroes the shake offset before the position is saved.
        if (tweener != null) tweener.Kill();
        tweener = null;
        if (zoomTweener != null) zoomTweener.Kill();
        zoomTweener = null;
        if (shakeTweener != null) shakeTweener.Kill();
        shakeTweener = null;
        if (shakeTransform != null) shakeTransform.localPosition = Vector3.zero;
        snapshot.Position = camTransform.position;
        framingOverride = snapshot;
        distance = viewingDistance;
        cam.fieldOfView = verticalFov;
        // Clearing the target, setting follow speed to zero and unpausing make Update hold the
        // camera exactly on focus every frame. With boundary and minimum Z off, the focus point is
        // never clamped.
        currentTarget = null;
        currentTargetPosition = focus;
        followSpeed = 0f;
        isPause = false;
        useBoundary = false;
        useMinimumWorldZ = false;
        SnapToTarget();
        return snapshot;
    }
    public void SetFramingOverrideFocus(Vector3 focus)
    {
        // Does nothing outside an override, and ignores non-finite points instead of throwing.
        if (framingOverride == null || !Finite(focus)) return;
        currentTargetPosition = focus;
        SnapToTarget();
    }
    void EndFramingOverride(FramingSnapshot saved)
    {
        // A snapshot that is no longer the active override restores nothing.
        if (framingOverride != saved) return;
        framingOverride = null;
        if (shakeTweener != null) shakeTweener.Kill();
        shakeTweener = null;
        if (shakeTransform != null) shakeTransform.localPosition = Vector3.zero;
        distance = saved.Distance;
        followSpeed = saved.Follow;
        isPause = saved.Pause;
        currentTarget = saved.Target;
        // If the saved target was destroyed during the override, Unity's null check is true and
        // the camera falls back to the target's position captured when the override began.
        currentTargetPosition = currentTarget != null ? saved.TargetPosition : saved.ResolvedTargetPosition;
        // Boundary settings changed by SetBoundarySprite or SetBoundaryRect during the override
        // are replaced by the saved ones here.
        boundarySprite = saved.BoundarySprite;
        boundaryRect = saved.BoundaryRect;
        hasBoundaryRect = saved.HasBoundaryRect;
        useBoundary = saved.UseBoundary;
        useMinimumWorldZ = saved.UseMinimumWorldZ;
        minimumWorldZ = saved.MinimumWorldZ;
        if (cam != null)
        {
            cam.fieldOfView = saved.Fov;
            cam.orthographicSize = saved.OrthoSize;
        }
        // Snaps back to the pre-override position; killed move and zoom tweens are not restarted.
        if (camTransform != null) camTransform.position = saved.Position;
    }
    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }

    private void Awake()
    {
        if (cam == null)
        {
            cam = GetComponent<Camera>();
        }
        // Forcing perspective before reading the zoom means defaultFOV holds a field of view, not
        // an orthographic size.
        EnsureProjection();

        if (camTransform == null)
        {
            camTransform = transform;
        }
        defaultFOV = GetCameraZoom();
        defaultPos = camTransform.localPosition;
        defaultWorldPosition = camTransform.position;
    }

    private void OnValidate()
    {
        if (cam == null)
        {
            cam = GetComponent<Camera>();
        }
        EnsureProjection();
    }

    private void EnsureProjection()
    {
        if (forcePerspective && cam != null)
        {
            cam.orthographic = false;
        }
    }

    private float GetCameraZoom()
    {
        if (cam == null)
        {
            return 0f;
        }
        return cam.orthographic ? cam.orthographicSize : cam.fieldOfView;
    }

    private void SetCameraZoom(float zoom)
    {
        if (cam == null)
        {
            return;
        }
        if (cam.orthographic)
        {
            cam.orthographicSize = zoom;
        }
        else
        {
            cam.fieldOfView = zoom;
        }
    }

    private float ConvertZoom(float zoom)
    {
        if (cam == null || cam.orthographic)
        {
            return zoom;
        }
        // Maps older orthographic-style zoom values onto FOV; with the defaults, zoom 7.25 gives t
        // = 0.5 and 47.5 degrees. InverseLerp clamps, so 3 gives 35 and 12 gives 60.
        var t = Mathf.InverseLerp(legacyZoomMin, legacyZoomMax, zoom);
        return Mathf.Lerp(perspectiveFovMin, perspectiveFovMax, t);
    }

    public void Target(Vector2 pos, UnityAction callback = null)
    {
        // All three Target overloads are ignored during an override so they cannot take the camera
        // from its owner.
        if (HasFramingOverride) return;
        if (tweener != null)
        {
            tweener.Kill();
            tweener = null;
        }
        currentTarget = null;
        currentTargetPosition = pos;

        // The position is taken on the z = 0 plane, and the camera sits distance units back from it.
        var destination = (Vector3)pos - (camTransform.forward * distance);
        // This destination matches what Update computes for the same point, except Update also
        // passes it through GetBoundary.
        tweener = camTransform.DOMove(destination, movingDuration)
            .SetEase(movingEase)
            .OnComplete(() =>
            {
                callback?.Invoke();
                tweener = null;
            });
    }

    public void Target(Transform target)
    {
        if (HasFramingOverride) return;
        if (tweener != null)
        {
            tweener.Kill();
            tweener = null;
        }
        // currentTargetPosition is left as it was, so if the transform later becomes null the
        // camera returns to the last fixed point.
        currentTarget = target; 
    }

    public void Target(Vector3 target)
    {
        if (HasFramingOverride) return;
        if (tweener != null)
        {
            tweener.Kill();
            tweener = null;
        }

        currentTarget = null;
        currentTargetPosition = target;
    }

    [SerializeField] Vector3 testSpeed;
    public bool isPause;
    private void Update()
    {
        if (isPause) return;
        // A nonzero testSpeed replaces following with a constant drift of localPosition.
        if (testSpeed != Vector3.zero)
        {
            camTransform.localPosition += testSpeed * Time.deltaTime;
            return;
        }

        Vector3 currentTargetPosition = currentTarget == null
                        ? this.currentTargetPosition
                        : currentTarget.position;

        var destination = currentTargetPosition - (camTransform.forward * distance);
        destination = GetBoundary(destination);

        if (followSpeed > 0f)
        {
            // Moves a fraction of the remaining gap each frame; at followSpeed 5 and 0.02 s per
            // frame that is 10%. Vector3.Lerp clamps the factor to 1, so a very slow frame snaps.
            camTransform.position = Vector3.Lerp(camTransform.position, destination, Time.deltaTime * followSpeed);
        }
        else
        {
            camTransform.position = destination;
        }
    }

    /// <summary>
    /// 현재 타겟 기준으로 카메라를 즉시 이동시킨다.
    /// </summary>
    public void SnapToTarget()
    {
        // Unlike Update, this ignores isPause, testSpeed and followSpeed.
        Vector3 currentTargetPosition = currentTarget == null
                        ? this.currentTargetPosition
                        : currentTarget.position;

        var destination = currentTargetPosition - (camTransform.forward * distance);
        destination = GetBoundary(destination);
        camTransform.position = destination;
    }

    private void LateUpdate()
    {
        // Clamping after all Update calls catches moves made by tweens or other scripts earlier in
        // the frame.
        ApplyBoundary();
    }


    [field: SerializeField]
    public bool isZoom { get; private set; }
    [SerializeField]
    private float zoomDuration;
    [SerializeField]
    private float minimumWorldZ = -10f;
    [SerializeField]
    private Ease zoomEase;

    private Tweener zoomTweener;

    public void Zoom(float zoom, float duration, Vector3 pos, UnityAction callback = null)
    {
        if (HasFramingOverride) return;
        if (zoomTweener != null)
        {
            // Kill(true) completes the previous zoom, so its OnComplete runs before the new zoom
            // starts.
            zoomTweener.Kill(true);
        }
        currentTarget = null;
        currentTargetPosition = pos;

        // Only the zoom is tweened; the move toward pos is left to Update through
        // currentTargetPosition.
        zoomTweener = DOTween.To(GetCameraZoom, SetCameraZoom, ConvertZoom(zoom), duration)
            .SetEase(zoomEase)
            .OnComplete(() =>
            {
                // The callback and the clearing of zoomTweener happen only while
                // BattleManager.HasInstance is true.
                if (BattleManager.HasInstance)
                {
                    zoomTweener = null;
                    callback?.Invoke();
                }
            });
    }

    public void Zoom(float zoom, float duration, Transform target)
    {
        if (HasFramingOverride) return;
        if (zoomTweener != null)
        {
            zoomTweener.Kill(true);
        }
        currentTarget = target;
        // Zeroing the fixed point means a lost target sends the camera toward the origin.
        currentTargetPosition = Vector3.zero;

        zoomTweener = DOTween.To(GetCameraZoom, SetCameraZoom, ConvertZoom(zoom), duration)
            .SetEase(zoomEase)
            .OnComplete(() =>
            {
                if (BattleManager.HasInstance)
                {
                    zoomTweener = null;
                }
            });
    }

    [SerializeField]
    private float shakeDuration;
    [SerializeField]
    private float shakeStrength;
    [SerializeField]
    private Ease shakeEase;
    [SerializeField]
    private bool shakeKillTweener;
    [SerializeField]
    private int shakeVibrato;
    
    [SerializeField]
    private Transform shakeTransform;

    Tweener shakeTweener;

    public void Shake(float duration, float strength)
    {
        // Shakes are skipped unless CustomSceneManager reports State.None.
        if (CustomSceneManager.Instance.state != CustomSceneManager.State.None)
        {
            return;
        }

        // Without shakeKillTweener a new shake starts while an older one may still be moving the
        // same offset.
        if (shakeKillTweener && shakeTweener != null)
        {
            shakeTweener.Kill(true);
        }

        shakeTransform.localPosition = Vector3.zero;
        
        // The arguments scale the serialized base values; shakeDuration 0.5 with duration 2 gives
        // a 1 s shake.
        shakeTweener = shakeTransform.DOShakePosition(shakeDuration * duration, shakeStrength * strength, shakeVibrato)
            .SetEase(shakeEase)
            .OnComplete(() => 
            {
                shakeTweener = null;
                shakeTransform.localPosition = Vector3.zero;
            });
    }

    SpriteRenderer boundarySprite;
    Rect boundaryRect;
    bool hasBoundaryRect;
    [SerializeField]
    private bool useBoundary;
    [SerializeField]
    private bool useMinimumWorldZ;
    float rightBound;
    float leftBound;
    float topBound;
    float bottomBound;

    public void SetBoundarySprite(SpriteRenderer boundarySprite)
    {
        this.boundarySprite = boundarySprite;
        hasBoundaryRect = false;
        if (boundarySprite != null)
        {
            UpdateBoundary();
            ApplyBoundary();
        }
    }

    public void SetBoundaryRect(Rect boundaryRect)
    {
        this.boundaryRect = boundaryRect;
        boundarySprite = null;
        // A rectangle with zero or negative width or height turns rectangle clamping off; setting
        // a rectangle also drops any sprite boundary.
        hasBoundaryRect = boundaryRect.width > 0f && boundaryRect.height > 0f;
        if (hasBoundaryRect)
        {
            UpdateBoundary();
            ApplyBoundary();
        }
    }

    private Vector3 GetBoundary(Vector3 target)
    {
        if (HasBoundary())
        {
            UpdateBoundary();
            var center = GetBoundaryCenter();
            var targetPlane = BattlePlane.ToPlane(target);
            // The allowed range is the boundary shrunk by the camera's half extents. For x from
            // -10 to 10 with half width 4, x is clamped to [-6, 6]. With half width 12, left 2
            // exceeds right -2, so x is pinned to the centre, 0.
            targetPlane.x = leftBound <= rightBound
                ? Mathf.Clamp(targetPlane.x, leftBound, rightBound)
                : center.x;
            targetPlane.y = bottomBound <= topBound
                ? Mathf.Clamp(targetPlane.y, bottomBound, topBound)
                : center.y;
            target = BattlePlane.SetPlane(target, targetPlane);
        }

        // The minimum Z applies even when no boundary is set.
        if (useMinimumWorldZ)
        {
            target.z = Mathf.Max(target.z, minimumWorldZ);
        }

        return target;
    }

    private void UpdateBoundary()
    {
        if (cam == null)
        {
            cam = GetComponent<Camera>();
        }

        if (cam == null || !HasBoundary())
        {
            return;
        }

        // Recomputed on every clamp because perspective extents change as the camera moves; they
        // are measured from the camera's current position, not from the destination being clamped.
        var extents = GetCameraExtents();
        var bound = hasBoundaryRect ? boundaryRect : BattlePlane.GetBoundsRect(boundarySprite.bounds);
        leftBound = bound.min.x + extents.x;
        rightBound = bound.max.x - extents.x;
        bottomBound = bound.min.y + extents.y;
        topBound = bound.max.y - extents.y;
    }

    private void ApplyBoundary()
    {
        // Skips work when neither kind of clamping is active, and writes the position only when it
        // actually changed.
        if (camTransform == null || (!HasBoundary() && !useMinimumWorldZ))
        {
            return;
        }

        var position = camTransform.position;
        var boundedPosition = GetBoundary(position);
        if (position != boundedPosition)
        {
            camTransform.position = boundedPosition;
        }
    }

    private bool HasBoundary()
    {
        // Boundary data does nothing unless useBoundary is on.
        return useBoundary && (hasBoundaryRect || boundarySprite != null);
    }

    private Vector2 GetCameraExtents()
    {
        if (cam.orthographic)
        {
            // For size 5 and aspect 16/9 the half extents are about (8.89, 5).
            var halfHeight = cam.orthographicSize;
            return new Vector2(halfHeight * cam.aspect, halfHeight);
        }

        // The ground plane passes through the origin, on XZ or XY depending on
        // BattlePlane.UseXZPlane.
        var plane = BattlePlane.UseXZPlane
            ? new Plane(Vector3.up, Vector3.zero)
            : new Plane(Vector3.forward, Vector3.zero);
        var center = BattlePlane.ToPlane(camTransform.position);
        var min = center;
        var max = center;
        // Casts the four viewport corners onto the ground plane and grows a box around the
        // camera's own projected point.
        AddViewportPointToBounds(new Vector3(0f, 0f, 0f), plane, ref min, ref max);
        AddViewportPointToBounds(new Vector3(0f, 1f, 0f), plane, ref min, ref max);
        AddViewportPointToBounds(new Vector3(1f, 0f, 0f), plane, ref min, ref max);
        AddViewportPointToBounds(new Vector3(1f, 1f, 0f), plane, ref min, ref max);
        // Half of the box gives half width and half height in plane units.
        return (max - min) * 0.5f;
    }

    private void AddViewportPointToBounds(Vector3 viewportPoint, Plane plane, ref Vector2 min, ref Vector2 max)
    {
        var ray = cam.ViewportPointToRay(viewportPoint);
        // Corner rays that are parallel to the plane or point away from it are left out of the
        // box.
        if (!plane.Raycast(ray, out var distance))
        {
            return;
        }

        var point = BattlePlane.ToPlane(ray.GetPoint(distance));
        min = Vector2.Min(min, point);
        max = Vector2.Max(max, point);
    }

    private Vector2 GetBoundaryCenter()
    {
        // Gives the point to centre on when the view is wider or taller than the boundary.
        return hasBoundaryRect ? boundaryRect.center : BattlePlane.GetBoundsRect(boundarySprite.bounds).center;
    }
}
