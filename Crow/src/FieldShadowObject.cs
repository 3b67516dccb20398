/*
 * Scales and fades this object's shadow sprite according to how far a target has risen from its
 * starting local height. Start records that baseline height and forces a first update. Update then
 * recomputes only when the target's local y has changed.
 */
using UnityEngine;

/// <summary>
/// 在面位面中根据Target的高度动态调整影子
/// </summary>
[ExecuteInEditMode]
[RequireComponent(typeof(SpriteRenderer))]
public class FieldShadowObject : MonoBehaviour
{
  [SerializeField]
  private SpriteRenderer shadow = null;
  [SerializeField]
  private Transform target = null;
  private float targetDefaultPositionY = 0f;
  [SerializeField]
  private float targetPositionY = 0f;

  private float defaultAlpha = 1;
  [SerializeField]
  private float targetAlpha;

  [SerializeField]
  private Vector3 defaultScale = Vector3.one;
  [SerializeField]
  private Vector3 targetScale;

  private float lastTargetY;
  private bool hasLastTargetY;

  private void Start()
  {
    if (shadow == null)
    {
      shadow = GetComponent<SpriteRenderer>();
    }
    if (target != null)
    {
      // The height at Start is the baseline, so later offsets are measured from it.
      targetDefaultPositionY = target.localPosition.y;
    }
    UpdateShadow(true);
  }

  private void Update()
  {
    UpdateShadow(false);
  }

  private void UpdateShadow(bool force)
  {
    if (target == null || shadow == null)
    {
      return;
    }
    var position = target.localPosition;
    // Start passes force so the shadow is set once even before any height is cached.
    if (!force && hasLastTargetY && Mathf.Approximately(lastTargetY, position.y))
    {
      return;
    }
    hasLastTargetY = true;
    lastTargetY = position.y;

    // For example, a baseline of 0, targetPositionY of 2 and a target at y=1 give t=0.5, halfway
    // between the default and target scale and alpha. A zero or negative targetPositionY gives
    // t=1. t is not clamped, so heights past targetPositionY extrapolate.
    var t = targetPositionY > 0f ? (position.y - targetDefaultPositionY) / targetPositionY : 1f;
    //根据坐标调整scale
    transform.localScale = defaultScale + (targetScale - defaultScale) * t;

    //根据坐标调整alpha
    var color = shadow.color;
    color.a = defaultAlpha + (targetAlpha - defaultAlpha) * t;
    shadow.color = color;
  }
}
