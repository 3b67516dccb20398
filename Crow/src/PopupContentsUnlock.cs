/*
 * Plays the reveal for a newly unlocked content entry and then hands the player over to it.
 * SetData puts the popup back into its gray, enlarged starting state and starts StartAnimation.
 * For the bag unlock, StartAnimation can divert into a queued film and the equipment screen;
 * otherwise it plays the sprite animation, scale tweens and particles, then shows the close
 * control. OnClickContents runs CloseAnimation, which flies the icon to the unlocked button while
 * the backdrop fades. The isAni flag ignores clicks while either animation runs.
 */
using static Chart;
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class PopupContentsUnlock : Popup
{
	[SerializeField]
	private Image back;
	[SerializeField]
	private Color backDefaultColor;
	[SerializeField]
	private Image icon;
	[SerializeField]
	private Vector2 iconDefaultPos;
	[SerializeField]
	private GameObject particleObj;
	[SerializeField]
	private float particleDelay;
	[SerializeField]
	private UI2DSpriteAnimation unlockAni;
	[SerializeField]
	private Transform titleTransform;
	[SerializeField]
	private Transform contentsTextTransform;
	[SerializeField]
	private Text contentsNameText;
	[SerializeField]
	private Text contentsDescText;
	[SerializeField]
	private float iconScaleUpDuration;
	[SerializeField]
	private float iconScaleUpDealy;
	[SerializeField]
	private Ease iconScaleUpEase;
	[SerializeField]
	private float titleScaleUpDuration;
	[SerializeField]
	private float titleScaleUpDelay;
	[SerializeField]
	private Ease titleScaleUpEase;
	[SerializeField]
	private float contentsScaleUpDuration;
	[SerializeField]
	private float contentsScaleUpDelay;
	[SerializeField]
	private Ease contentsScaleUpEase;
	[SerializeField]
	private GameObject closeObj;
	private const string nameFormat = "contents_unlock_title_{0}_{1}";
	private const string descFormat = "contents_unlock_desc_{0}_{1}";
	private Chart.ContentsLockInfo info;
	[SerializeField]
	private Vector3 initTextTransformScale;
	private bool isAni;
	private ChartContentsLock contents;
	public bool Restart;
	[SerializeField]
	private float closeInitDuration;
	[SerializeField]
	private float closeDuration;
	
	internal bool IsRevealing(ChartContentsLock destination)
	{
		return this.contents == destination;
	}

	public void SetData(ChartContentsLock contents)
	{
		this.contents = contents;
		// Hides the destination's button during the reveal; it is shown again by the bag path or
		// when CloseAnimation starts flying the icon toward it.
		contents.ShowButton(false);
		back.color = backDefaultColor;
		info = contents.GetInfo();
		icon.transform.localPosition = iconDefaultPos;
		icon.transform.localScale = Vector3.one * 2f;
		icon.sprite = contents.GetSprite();
		icon.SetNativeSize();
		if (unlockAni != null)
		{
			unlockAni.enabled = false;
		}
		icon.color = Color.gray;
		
		// Localization keys join the category and sub-category names, for example
		// contents_unlock_title_Bag_Main.
		contentsNameText.text = TextManager.Get(string.Format("contents_unlock_title_{0}_{1}", info.Category.ToString(), info.Sub_Category.ToString()));
		contentsDescText.text = TextManager.Get(string.Format("contents_unlock_desc_{0}_{1}", info.Category.ToString(), info.Sub_Category.ToString()));
		titleTransform.localScale = initTextTransformScale;
		contentsTextTransform.localScale = initTextTransformScale;
		isAni = true;
		closeObj.SetActive(false);
		particleObj.SetActive(false);
		titleTransform.gameObject.SetActive(true);
		contentsTextTransform.gameObject.SetActive(true);
		unlockAni?.gameObject.SetActive(true);
		StartCoroutine(StartAnimation());
	}
	
	private IEnumerator StartAnimation()
	{
		if (info.Category == ContentsCategory.Bag && info.Sub_Category == ContentsSubCategory.Main)
		{
			// If the film reports no outcome, the owner has changed, or the UI manager is gone,
			// execution falls through to the regular reveal below.
			string owner = MilestoneFilm.CurrentOwner;
			bool viewed = false;
			MilestoneFilm.Queue(owner, MilestoneFilm.Clip.Bag);
			yield return MilestoneFilm.PlayPendingWithOutcome(this, MilestoneFilm.Clip.Bag,
				_ => { viewed = true; });
			// Only surface the Bag once the film has reported back for the
			// session that queued it.
			if (viewed && owner == MilestoneFilm.CurrentOwner
				&& contents != null && Singleton<UIManager>.HasInstance)
			{
				contents.ShowButton(true);
				UIManager ui = Singleton<UIManager>.Instance;
				if (ui.GetCurrentPopup<MainPopupEquipment>() == null)
				{
					ui.OpenPopup<MainPopupEquipment>();
				}
				// The equipment popup is looked up again so the manager gets the instance that was
				// just opened when none was open before.
				Singleton<ContentLockManager>.Instance.ResumeUnlocksAfterBagCloses(
					ui.GetCurrentPopup<MainPopupEquipment>());

				Close();
				yield break;
			}
		}

		if (unlockAni != null)
		{
			unlockAni.enabled = true;
			unlockAni.Play();
			while (unlockAni.isPlaying)
			{
				yield return Yielders.EndOfFrame;
			}
			unlockAni.gameObject.SetActive(false);
		}
		
		icon.color = Color.white;
		// SetData left the scale at 2, so this halves it to 1, and the tween below grows it back
		// to 2.
		icon.transform.localScale *= 0.5f;
		
		icon.transform.DOScale(2f, iconScaleUpDuration).SetEase(iconScaleUpEase).SetDelay(iconScaleUpDealy);
		titleTransform.transform.DOScale(1f, titleScaleUpDuration).SetEase(titleScaleUpEase).SetDelay(titleScaleUpDelay);
		contentsTextTransform.transform.DOScale(1f, contentsScaleUpDuration).SetEase(contentsScaleUpEase).SetDelay(contentsScaleUpDelay);
		
		yield return Yielders.Get(particleDelay);
		particleObj.SetActive(true);
		// Waits for the slowest tween, counted as duration plus delay; for example, icon 0.3+0.1,
		// title 0.5+0.2 and text 0.4+0 give 0.7. This wait starts after particleDelay.
		float max = iconScaleUpDuration + iconScaleUpDealy;
		if (titleScaleUpDuration + titleScaleUpDelay > max)
		{
			max = titleScaleUpDuration + titleScaleUpDelay;
		}
		if (contentsScaleUpDuration + contentsScaleUpDelay > max)
		{
			max = contentsScaleUpDuration + contentsScaleUpDelay;
		}
		yield return Yielders.Get(max);
		isAni = false;
		closeObj.SetActive(true);
	}

	public void OnClickContents()
	{
		if (isAni)
			return;
		// Set before the coroutine starts so that a second click cannot begin another close.
		isAni = true;
		StartCoroutine(CloseAnimation());
	}

	private IEnumerator CloseAnimation()
	{
		titleTransform.gameObject.SetActive(false);
		contentsTextTransform.gameObject.SetActive(false);
		closeObj.SetActive(false);
		// Without a destination there is nowhere to fly the icon, so the popup just closes.
		if (contents == null)
		{
			Debug.LogWarning("[PopupContentsUnlock] Unlock destination was destroyed before the animation completed.");
			Close();
			yield break;
		}

		contents.ShowButton(true);
		// Showing the button changes the layout, so canvases are forced to update before and after
		// a frame so its screen position is current when read.
		Canvas.ForceUpdateCanvases();
		yield return Yielders.EndOfFrame;
		Canvas.ForceUpdateCanvases();
		RectTransform iconRect = icon.rectTransform;
		RectTransform iconParent = iconRect.parent as RectTransform;
		Canvas popupCanvas = iconRect.GetComponentInParent<Canvas>();
		if (popupCanvas != null)
		{
			popupCanvas = popupCanvas.rootCanvas;
		}
		// Screen Space Overlay canvases need a null camera for the screen-to-local conversion;
		// other render modes use the canvas's world camera.
		Camera eventCamera = popupCanvas != null && popupCanvas.renderMode != RenderMode.ScreenSpaceOverlay
			? popupCanvas.worldCamera
			: null;
		Vector2 contentsScreenPosition;
		Vector2 targetLocalPosition;
		if (iconParent == null || !contents.TryGetScreenPosition(out contentsScreenPosition)
			|| !RectTransformUtility.ScreenPointToLocalPointInRectangle(
				iconParent, contentsScreenPosition, eventCamera, out targetLocalPosition))
		{
			Debug.LogWarning("[PopupContentsUnlock] Failed to resolve the unlock icon destination.");
			Close();
			yield break;
		}
		Vector2 pos = iconRect.localPosition;
		// Anticipation step: the icon first moves 10% of the distance away from the target, so
		// from (0,0) with the target at (100,50) it goes to (-10,-5).
		var persistPos = pos - ((targetLocalPosition - pos) * 0.1f);
		// Only after that short pull-back do the backdrop fade, the move to the target and the
		// shrink to scale 1 run together over closeDuration.
		iconRect.DOLocalMove(persistPos, closeInitDuration).OnComplete(delegate
		{
			DOTween.ToAlpha(() => back.color, delegate(Color x)
			{
				back.color = x;
			}, 0f, closeDuration);

			iconRect.DOLocalMove(targetLocalPosition, closeDuration);
			iconRect.DOScale(1f, closeDuration);
		});

		yield return Yielders.Get(closeInitDuration + closeDuration);
		Close();
	}

	public override void Close()
	{
		// Clears the manager's flag whenever this popup closes, including from the bag path in
		// StartAnimation.
		Singleton<ContentLockManager>.Instance.isOpenUnlockPopup = false;
		// Reward buff unlocks also refresh the buff list so that the new buff appears in it.
		if (info.Category == Chart.ContentsCategory.RewardBuff)
		{
			Singleton<UIManager>.Instance.UpdateBuffList();
		}
		base.Close();
	}

	protected override void CloseComplete()
	{
		base.CloseComplete();
	}
}
