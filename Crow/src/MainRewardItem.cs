/*
 * One row in the reward feed. SetData restarts the row's animation, fills its CostItem and icon
 * layout, and starts a timer coroutine. After showDuration the timer fades the row's alpha to 0,
 * and the fade's end calls Complete. Complete hides the row and invokes the stored callback once.
 * The owner can also call it early to drop the row.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MainRewardItem : MonoBehaviour
{
	[SerializeField] Image frame;
	[SerializeField] Text amountText;
	[SerializeField] CostItem rewardItem;
	[SerializeField] Image hudIcon;
	[SerializeField] Animation ani;
	[SerializeField] float showDuration;
	[SerializeField] float fadeDuration;
	[SerializeField] CanvasGroup canvasGroup;
	private UnityAction<MainRewardItem> callback;
	private Coroutine coroutine;
	private Tweener fadeTweener;

	public void SetData(CostItem.Data data, UnityAction<MainRewardItem> completeCallback)
	{
		if (fadeTweener != null)
		{
			fadeTweener.Kill(false);
		}
		// Stop, Play and Sample restart the animation from its first frame and apply that frame
		// now, so a reused row does not show its previous pose.
		ani.Stop();
		ani.Play();
		ani.Sample();
		rewardItem.gameObject.SetActive(true);
		rewardItem.SetData(data);
		if (this.hudIcon != null)
		{
			var r = this.hudIcon.rectTransform;
			r.localScale = Vector3.one;
			r.anchorMin = Vector2.zero;
			r.anchorMax = Vector2.one;
			// Insets the icon on every side by 2 units for equipment and 4 otherwise. A positive
			// offsetMin together with a negative offsetMax shrinks the rect inward.
			var padding = Vector2.one * (data.type == CostItem.Type.EQUIPMENT ? 2f : 4f);
			r.offsetMin = padding;
			r.offsetMax = -padding;
			// The "x" amount label is shown for every type except COST. This is handled only
			// inside the hudIcon check, so without hudIcon the label is left as it was.
			if (data.type != CostItem.Type.COST)
			{
				amountText.gameObject.SetActive(true);
				amountText.text = "x" + data.amount.ToCurrencyString();
			}
			else
			{
				amountText.gameObject.SetActive(false);
			}
		}
		this.callback = completeCallback;
		if (this.coroutine != null)
		{
			this.StopCoroutine(this.coroutine);
		}
		this.coroutine = this.StartCoroutine(this.CheckComplete());
	}

	private IEnumerator CheckComplete()
	{
		yield return Yielders.Get(this.showDuration);
		// The fade only starts while the scene state is None. Otherwise the coroutine just ends,
		// and the row stays visible until something calls Complete.
		if (Singleton<CustomSceneManager>.Instance.state is CustomSceneManager.State.None)
		{
			if (this.fadeTweener != null)
			{
				this.fadeTweener.Kill(false);
			}
			this.canvasGroup.alpha = 1f;
			this.fadeTweener = DOTween.To(() => this.canvasGroup.alpha, (x) => this.canvasGroup.alpha = x, 0f, this.fadeDuration).OnComplete(() =>
			{
				this.Complete();
			});
			this.coroutine = null;
		}
	}

	public void Complete()
	{
		// Clearing callback after it is invoked makes any later call return here, so one SetData
		// leads to at most one callback.
		if (this.callback == null)
		{
			return;
		}
		if (this.fadeTweener != null)
		{
			this.fadeTweener.Kill(false);
		}
		this.fadeTweener = null;
		gameObject.SetActive(false);
		this.callback.Invoke(this);
		this.callback = null;
	}
}
