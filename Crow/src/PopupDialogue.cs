/*
 * Plays a sequence of dialogue lines with a typewriter text effect on a panel that slides and
 * scales in. SetData restarts at the first entry, starts the typing coroutine and runs the show
 * tweens. ClickNext first completes a line that is still typing, and on the next click advances to
 * the following line. Advancing past the last line calls Hide, which tweens the panel back and
 * closes the popup after showDuration seconds. The text box width grows with the text up to
 * maxTextWidth.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Spine.Unity;

public class PopupDialogue : Popup
{
	[System.Serializable]
	public class Data
	{
		public string costumeSet;
		public GuideTooltip.Direction direction;
		public string message;
	}

	/// <summary>
	/// Only message is read here; entries are shown in array order.
	/// </summary>
	private Data[] currentData;

	[SerializeField]
	private RectTransform rt;
	[SerializeField]
	private float showDuration;
	[SerializeField]
	private Vector2 initPos;
	[SerializeField]
	private Vector2 showPos;
	[SerializeField]
	private Ease showEase;
	[SerializeField]
	private Ease hideEase;
	[SerializeField]
	private SkeletonGraphic character1;
	[SerializeField]
	private Transform characterTransform;
	[SerializeField]
	private int costumeSet;
	[SerializeField]
	private Text text;
	[SerializeField]
	private LayoutElement textLayout;
	[SerializeField]
	private Transform textTransform;
	[SerializeField]
	private float childShowDuration;
	[SerializeField]
	private Vector3 childInitSize;
	[SerializeField]
	private Vector3 childShowSize;
	[SerializeField]
	private Ease childEase;
	[SerializeField]
	private Ease childHideEase;
	[SerializeField]
	private float maxTextWidth = 675;
	[SerializeField]
	private float textShowSpeed = 0.1f;

	private int currentIdx;
	/// <summary>
	/// True while the coroutine is still revealing characters; ClickNext uses it to decide between
	/// completing and advancing.
	/// </summary>
	private bool isTextAni;
	private Coroutine textAniCoroutine;
	private Tweener tweener1;
	private Tweener tweener2;
	private Tweener tweener3;

	public void SetData(Data[] datas)
	{
		currentData = datas;
		currentIdx = 0;
		// Stops any earlier typing coroutine so two coroutines never write the text at once.
		if (textAniCoroutine != null)
		{
			StopCoroutine(textAniCoroutine);
		}
		textAniCoroutine = StartCoroutine(TextAni());
		Show();
	}

	public void ClickNext()
	{
		Debug.Log(string.Format("ClickNext   {0} | {1}", isTextAni, currentIdx));
		// A click during typing shows the whole line instead of advancing; the next click moves
		// on.
		if (isTextAni)
		{
			if (textAniCoroutine != null)
			{
				StopCoroutine(textAniCoroutine);
			}
			isTextAni = false;
			SetCurrentText();
		}
		else
		{
			// Advancing past the last entry hides and closes the popup instead of typing.
			currentIdx++;
			if (currentIdx < currentData.Length)
			{
				if (textAniCoroutine != null)
				{
					StopCoroutine(textAniCoroutine);
				}
				textAniCoroutine = StartCoroutine(TextAni());
			}
			else
			{
				Hide();
			}
		}
	}

	private IEnumerator TextAni()
	{
		// For an out-of-range index or a null message, nothing is typed and the previous text
		// stays on screen.
		if (currentData.Length > currentIdx && currentData[currentIdx].message != null)
		{
			isTextAni = true;
			int textIdx = 1;

			int costumeSet = this.costumeSet;
			// The same costume value goes into the last three skin slots.
			character1.SetSkin(0, 0, 0, costumeSet, costumeSet, costumeSet);

			// Reveals prefixes of length 1 up to Length-1, waiting textShowSpeed seconds between
			// them, and then shows the full text. For example, "Hi!" shows "H", then "Hi", then
			// "Hi!".
			while (isTextAni && textIdx < currentData[currentIdx].message.Length)
			{
				SetDisplayedText(currentData[currentIdx].message.Substring(0, textIdx));
				textIdx++;
				yield return Yielders.Get(textShowSpeed);
			}

			isTextAni = false;
			SetCurrentText();
		}
	}

	private void SetCurrentText()
	{
		SetDisplayedText(currentData[currentIdx].message);
	}

	private void SetDisplayedText(string message)
	{
		text.text = message;
		// The width is capped so long lines wrap; a preferred width of 900 becomes 675 with the
		// default cap. The parent layout is rebuilt at once so the box resizes in the same frame.
		textLayout.preferredWidth = Mathf.Min(text.preferredWidth, maxTextWidth);
		LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)textTransform.parent);
	}

	private void Show()
	{
		// Snaps to the hidden position and scale first, so Show always animates from the same
		// start even if it is called mid-animation.
		rt.anchoredPosition = initPos;
		tweener1 = DOTween.To(() =>
		{
			return rt.anchoredPosition;
		},
		x =>
		{
			rt.anchoredPosition = x;
		},
		showPos,
		showDuration).SetEase(showEase);

		rt.localScale = childInitSize;
		DOTween.To(() =>
		{
			return rt.localScale;
		},
		x =>
		{
			rt.localScale = x;
		},
		childShowSize,
		childShowDuration).SetEase(childEase);
	}

	public void Hide()
	{
		// Snaps to the fully shown state before tweening back toward initPos and childInitSize.
		rt.anchoredPosition = showPos;
		tweener1 = DOTween.To(() =>
		{
			return rt.anchoredPosition;
		},
		x =>
		{
			rt.anchoredPosition = x;
		},
		initPos,
		childShowDuration).SetEase(hideEase);

		rt.localScale = childShowSize;
		DOTween.To(() =>
		{
			return rt.localScale;
		},
		x =>
		{
			rt.localScale = x;
		},
		childInitSize,
		showDuration).SetEase(childHideEase);

		StartCoroutine(CheckHideComplete());
	}

	private IEnumerator CheckHideComplete()
	{
		// Waits showDuration and then closes; the tweens are not awaited directly.
		yield return Yielders.Get(showDuration);

		Close();
	}
}
