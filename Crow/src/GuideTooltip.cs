/*
 * Overlays a tutorial highlight on a target UI element, with an arrow on one side. The
 * target-based SetData moves it under the target's root canvas. While the tooltip is enabled,
 * SyncToTarget runs from Canvas.willRenderCanvases and fits it to the target's current bounds
 * before each render, so it follows the target and hides when the target goes inactive. The
 * point-based SetData instead fixes the tooltip in place. MoveDirection loops the active arrow's
 * first child back and forth, and StopMove puts it back at its start.
 */
using DG.Tweening;
using UnityEngine;
public class GuideTooltip : AlertObject
{
    public enum Direction
    {
        None, Top, Bot, Left, Right
    }

    [SerializeField] private GameObject left;
    [SerializeField] private GameObject right;
    [SerializeField] private GameObject top;
    [SerializeField] private GameObject bottom;

    private int currentDepth;
    private Direction currentDirection;
    private RectTransform cachedTargetRt;
    private RectTransform overlayRootRt;
    public int step;
    private Chart.TutorialAction action;
    private readonly Vector3[] targetWorldCorners = new Vector3[4];

    public RectTransform GetRect()
    {
        return rt;
    }

    public bool IsTarget
    {
        get { return action == Chart.TutorialAction.Target; }
    }


    public void SetData(int step, GameObject target, Direction direction, string message, Chart.TutorialAction action)
    {
        // A null target, a target without a RectTransform, or one outside any canvas hides the
        // tooltip instead of placing it.
        if (target == null)
        {
            gameObject.SetActive(false);
            return;
        }

        RectTransform targetRt = target.GetComponent<RectTransform>();
        Canvas sceneCanvas = targetRt?.GetComponentInParent<Canvas>()?.rootCanvas;
        overlayRootRt = sceneCanvas?.transform as RectTransform;
        if (targetRt == null || overlayRootRt == null)
        {
            gameObject.SetActive(false);
            return;
        }

        // StopMove runs before the new direction is stored, returning the previously animated
        // arrow child to moveStart.
        StopMove();
        this.action = action;
        this.step = step;
        cachedTargetRt = targetRt;
        gameObject.SetActive(true);
        // worldPositionStays is false, so the old world placement is discarded; SyncToTarget sets
        // the real position right after.
        rt.SetParent(overlayRootRt, false);

        currentDirection = direction;
        // Syncing now places the tooltip correctly for the first frame, without waiting for the
        // willRenderCanvases callback.
        SyncToTarget();
        left.SetActive(direction == Direction.Left);
        right.SetActive(direction == Direction.Right);
        top.SetActive(direction == Direction.Top);
        bottom.SetActive(direction == Direction.Bot);
    }

    /// <summary>
    /// Places the tooltip at a world point and stops following any earlier target.
    /// </summary>
    public void SetData(Vector2 point, RectTransform rectTr, Direction direction, string message, int depth)
    {
        // Clearing the target stops SyncToTarget from overriding the fixed placement below.
        cachedTargetRt = null;
        currentDepth = depth;
        currentDirection = direction;
        rt.anchorMin = rectTr.anchorMin;
        rt.anchorMax = rectTr.anchorMax;
        rt.pivot = rectTr.pivot;
        // Anchors, pivot and size are copied from rectTr first, and then the world position is
        // applied.
        rt.position = point;
        rt.sizeDelta = rectTr.sizeDelta;

        left.SetActive(direction == Direction.Left);
        right.SetActive(direction == Direction.Right);
        top.SetActive(direction == Direction.Top);
        bottom.SetActive(direction == Direction.Bot);
    }

    /// <summary>
    /// The per-frame sync is tied to the enabled state, so a hidden tooltip does no work.
    /// </summary>
    private void OnEnable()
    {
        Canvas.willRenderCanvases += SyncToTarget;
    }

    private void OnDisable()
    {
        Canvas.willRenderCanvases -= SyncToTarget;
    }

    private void SyncToTarget()
    {
        if (cachedTargetRt == null)
        {
            return;
        }

        // Hiding here also unsubscribes through OnDisable, so syncing stops until SetData enables
        // the tooltip again.
        if (!cachedTargetRt.gameObject.activeInHierarchy)
        {
            gameObject.SetActive(false);
            return;
        }

        RectTransform targetOverlayRootRt = cachedTargetRt.GetComponentInParent<Canvas>()?.rootCanvas?.transform as RectTransform;
        if (targetOverlayRootRt == null)
        {
            return;
        }

        // If the target now sits under a different root canvas, the tooltip moves with it so both
        // share one coordinate space.
        if (overlayRootRt != targetOverlayRootRt || rt.parent != targetOverlayRootRt)
        {
            overlayRootRt = targetOverlayRootRt;
            rt.SetParent(overlayRootRt, false);
        }

        // The four world corners are taken into root-local space, and their min and max give an
        // axis-aligned box even for a rotated or scaled target. Local corners at x −50 and 50 and
        // y 20 and 60 give a centre of (0, 40) and a size of (100, 40).
        cachedTargetRt.GetWorldCorners(targetWorldCorners);
        Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        for (int i = 0; i < targetWorldCorners.Length; i++)
        {
            Vector3 localCorner = overlayRootRt.InverseTransformPoint(targetWorldCorners[i]);
            min = Vector2.Min(min, localCorner);
            max = Vector2.Max(max, localCorner);
        }

        // With both anchors on one point, sizeDelta equals the real rect size. Putting that point
        // at the root's pivot lines localPosition up with the same origin the corners were
        // measured from.
        rt.anchorMin = overlayRootRt.pivot;
        rt.anchorMax = overlayRootRt.pivot;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.localRotation = Quaternion.identity;
        rt.localScale = Vector3.one;
        rt.localPosition = new Vector3((min.x + max.x) * 0.5f, (min.y + max.y) * 0.5f, 0f);
        rt.sizeDelta = max - min;
        // Moving to last sibling draws the tooltip above everything else under the root canvas.
        rt.SetAsLastSibling();
    }

    private float moveAmount = 300f;
    private float moveDuration = 1f;
    Tweener moveTweener;
    Vector3 moveStart;
    Vector3 moveTarget;
    /// <summary>
    /// angle is in degrees, with 0 pointing right and 90 pointing up. The target lies moveAmount
    /// (300) away from the arrow's current local position, so angle 90 gives start + (0, 300).
    /// </summary>
    public void MoveDirection(float angle)
    {
        StopMove();
        moveStart = moveTransform.localPosition;
        angle *= Mathf.Deg2Rad;
        moveTarget = new Vector3(moveStart.x + Mathf.Cos(angle) * moveAmount, moveStart.y + Mathf.Sin(angle) * moveAmount);

        MoveTween();
    }

    Transform moveTransform
    {
        get
        {
            switch (currentDirection)
            {
                case Direction.Top: return top.transform.GetChild(0);
                case Direction.Bot: return bottom.transform.GetChild(0);
                case Direction.Right: return right.transform.GetChild(0);
                case Direction.Left: return left.transform.GetChild(0);
                default: return null;
            }
        }
    }
    /// <summary>
    /// Each tween restarts from moveStart when it completes, producing an endless one-second slide.
    /// The old tweener is killed first so two loops never run at once.
    /// </summary>
    void MoveTween()
    {
        moveTweener?.Kill();
        moveTransform.localPosition = moveStart;
        moveTweener = moveTransform?.DOLocalMove(moveTarget, moveDuration).OnComplete(() => MoveTween());
    }

    private void StopMove()
    {
        // The position is only reset for a tween that is still alive, using the transform that
        // tween was moving.
        if (moveTweener != null && moveTweener.IsActive())
        {
            Transform moving = moveTweener.target as Transform;
            moveTweener.Kill();
            if (moving != null)
            {
                moving.localPosition = moveStart;
            }
        }
    }

    /// <summary>
    /// Dropping both references makes any later SyncToTarget return at once.
    /// </summary>
    public void Close()
    {
        cachedTargetRt = null;
        overlayRootRt = null;
        if (gameObject != null)
        {
            gameObject.SetActive(false);
        }
    }
}
