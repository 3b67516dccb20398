/*
 * Keeps the sorting order of the listed renderers in step with this object's depth on the battle
 * plane. Each frame it turns the world position into a depth position and, only when that value
 * changes or after the component is enabled, asks the battle background for an order and applies
 * it to every renderer.
 */
using UnityEngine;

public class FieldDepth : MonoBehaviour
{
  //- #private -----------------------------------------------------------------

  private float preDepthPosition = 0f;
  private bool hasDepth = false;

  [SerializeField]
  Renderer[] showRenderer = null;

  //- #unity -------------------------------------------------------------------

  void OnEnable()
  {
    // Clearing the flag makes the next Update apply an order even if the depth position matches
    // the one cached before disabling.
    hasDepth = false;
  }

  void Update()
  {
    if (Singleton<BattleManager>.HasInstance && Singleton<BattleManager>.Instance.background != null)
    {
      var depthPosition = BattlePlane.GetDepthPosition(transform.position);
      if (!hasDepth || preDepthPosition != depthPosition)
      {
        SetDepth(Singleton<BattleManager>.Instance.background.GetDepth(depthPosition));
        preDepthPosition = depthPosition;
        hasDepth = true;
      }
    }
  }

  void SetDepth(int order)
  {
    foreach (var item in showRenderer)
    {
      item.sortingOrder = order;
    }
  }
}
