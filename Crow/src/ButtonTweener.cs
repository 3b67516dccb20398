/*
 * Animates a UI element when it is pressed and released, using DOTween to tween its scale or local
 * position from settings chosen in the Inspector. Awake records the resting scale and position,
 * and every tween targets a value relative to those, so repeated presses don't drift. Play kills
 * any running tween before starting the next. Pointer down plays downEvent, and the release or
 * exit that ends that press plays upEvent.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;

public class ButtonTweener : MonoBehaviour, IPointerDownHandler, IEventSystemHandler, IPointerExitHandler, IPointerUpHandler
{
	[Serializable]
	public class Data
	{
		public Type type = Type.SCALE;

		public Vector3 initValue = Vector3.one;

		/// <summary>
		/// For SCALE this multiplies defaultScale per axis; for MOVING it is added to
		/// defaultPosition.
		/// </summary>
		public Vector3 targetValue = Vector3.one;

		public float duration = 0.25f;

		public float delay;

		public Ease ease = Ease.Linear;
	}

	public enum Type
	{
		NONE,
		SCALE,
		MOVING
	}

	[SerializeField]
	protected Data downEvent;

	[SerializeField]
	protected Data upEvent;

	[SerializeField]
	protected Data defaultEvent;

	protected Tweener tweener;

	protected Vector3 defaultScale;

	protected Vector3 defaultPosition;

	private bool isDown;

	private void Awake()
	{
		defaultScale = base.transform.localScale;
		defaultPosition = base.transform.localPosition;
	}

	public virtual void Play()
	{
		Play(defaultEvent);
	}

	/// <summary>
	/// Restores the resting scale on re-enable, since OnDisable can kill a tween midway and leave
	/// the element shrunk.
	/// </summary>
	private void OnEnable()
	{
		base.transform.localScale = defaultScale;
	}

	private void OnDisable()
	{
		if (tweener != null)
		{
			tweener.Kill();
		}
	}

	public virtual void Play(Data data)
	{
		if (!base.enabled || !(base.transform != null))
		{
			return;
		}
		if (tweener != null)
		{
			tweener.Kill();
		}
		switch (data.type)
		{
		case Type.SCALE:
		{
			// Example: defaultScale (2, 2, 1) with targetValue (0.9, 0.9, 1) tweens to (1.8, 1.8,
			// 1).
			Vector3 endValue = new Vector3(defaultScale.x * data.targetValue.x, defaultScale.y * data.targetValue.y, defaultScale.z * data.targetValue.z);
			tweener = base.transform.DOScale(endValue, data.duration).SetDelay(data.delay).SetEase(data.ease)
				.OnComplete(delegate
				{
					// Cleared on completion so a finished tween is not kept as the current one.
					tweener = null;
				});
			break;
		}
		case Type.MOVING:
			tweener = base.transform.DOLocalMove(defaultPosition + data.targetValue, data.duration).SetDelay(data.delay).SetEase(data.ease)
				.OnComplete(delegate
				{
					tweener = null;
				});
			break;
		}
	}

	public void OnPointerDown(PointerEventData pointerEventData)
	{
		isDown = true;
		if (downEvent != null)
		{
			Play(downEvent);
		}
	}

	public void OnPointerExit(PointerEventData pointerEventData)
	{
		// isDown stops an exit without a prior press from playing upEvent, and clearing it means a
		// following pointer up plays nothing more.
		if (isDown && upEvent != null)
		{
			Play(upEvent);
		}
		isDown = false;
	}

	public void OnPointerUp(PointerEventData pointerEventData)
	{
		if (isDown && upEvent != null)
		{
			Play(upEvent);
		}
		isDown = false;
	}
}
