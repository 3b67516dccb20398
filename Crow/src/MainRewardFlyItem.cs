/*
 * Flying reward icon effect. It loads the reward's icon, shrinks it to equipScale for equipment,
 * then tweens X and Y separately with their own eases over the same duration, which makes the path
 * curve. When the X tween ends it hands the data to the callback and completes the effect, but
 * only while a BattleManager still exists.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MainRewardFlyItem : Effect
{
	[SerializeField] Image rewardImage;
	[SerializeField] float getDuration;
	[SerializeField] Ease easeX;
	[SerializeField] Ease easeY;
	[SerializeField] float height;
	[SerializeField] float equipScale = 0.5f;
	[SerializeField] float defaultScale = 1;

	public void SetData(CostItem.Data data, Vector3 target, UnityAction<CostItem.Data> callback)
	{
		rewardImage.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
		rewardImage.transform.localScale = new Vector3(data.type == CostItem.Type.EQUIPMENT ? equipScale : defaultScale, data.type == CostItem.Type.EQUIPMENT ? equipScale : defaultScale, 1f);
		if (!gameObject.activeSelf)
		{
			gameObject.SetActive(true);
		}
		// Only the X tween carries the completion. Both tweens share getDuration, so they end
		// together.
		transform.DOMoveX(target.x, getDuration).SetEase(easeX).OnComplete(() =>
		{
			if (Singleton<BattleManager>.HasInstance)
			{
				callback.Invoke(data);
				this.Complete();
			}
		});
		transform.DOMoveY(target.y, getDuration).SetEase(easeY);
	}
}
