/*
 * Runs a one-shot visual effect and reports when it ends. Play resets the completion flag, cancels
 * any pending completion coroutine and chooses how the end is detected. Complete then hides the
 * object, fires the stored callback once and hands the effect back to EffectManager's pool unless
 * that manager is clearing. Because OnDisable also calls Complete, deactivating the object from
 * outside counts as completion too.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.Events;

public class Effect : MonoBehaviour
{
	private UnityAction completeCallback;

	[SerializeField] protected Animation ani;
	[SerializeField] protected float duration;
	[SerializeField] private bool randomRotate;
	
	protected Coroutine completeCoroutine;
	protected bool isComplete;
	
	private void OnEnable()
	{
		if(randomRotate)
		{
			transform.eulerAngles = new Vector3(0f, 0f, UnityEngine.Random.Range(0f, 360f));
		}
	}

	public virtual void SetSpeed(float speed)
	{

	}

	public virtual void Play()
	{
		isComplete = false;

		// Stopping the previous wait lets a replayed effect restart cleanly instead of completing
		// on the old timer.
		if(completeCoroutine != null)
			StopCoroutine(completeCoroutine);

		if(ani != null)
		{
			ani.Play();

			// A looping clip never stops on its own, so it ends after duration; a one-shot clip
			// ends once the Animation stops playing.
			if(ani.clip.isLooping)
				completeCoroutine = StartCoroutine(DelayComplete());
			else
				completeCoroutine = StartCoroutine(CheckComplete());
		}
		else if(duration > 0f)
		{
			// With no Animation and a duration of 0, no wait is scheduled, so the effect ends only
			// through an explicit Complete or on being disabled.
			completeCoroutine = StartCoroutine(DelayComplete());
		}
	}

	public virtual void Play(Vector3 position, float scale = 1f, float angle = 0f)
	{
		transform.position = position;
		transform.localEulerAngles = new Vector3(0f, 0f, angle);
		transform.localScale = new Vector3(scale, scale, 1f);

		Play();
	}

	public virtual void Play(Vector3 position, Vector3 scale, float angle = 0f)
	{
		transform.position = position;
		transform.localEulerAngles = new Vector3(0f, 0f, angle);
		transform.localScale = scale;

		Play();
	}

	public virtual void Play(Transform parent, Vector3 position, float scale = 1f, float angle = 0f)
	{
		transform.SetParent(parent);
		transform.SetAsLastSibling();
		transform.position = position;
		transform.localEulerAngles = new Vector3(0f, 0f, angle);
		transform.localScale = new Vector3(scale, scale, 1f);

		Play();
	}
	
	protected IEnumerator DelayComplete()
	{
		yield return Yielders.Get(duration);

		Complete();
		completeCoroutine = null;
	}

	protected IEnumerator CheckComplete()
	{
		while(ani.isPlaying)
		{
			yield return Yielders.EndOfFrame;
		}

		Complete();
		completeCoroutine = null;
	}

	public void SetCompleteCallback(UnityAction callback)
	{
		completeCallback = callback;
	}

	private void OnDisable()
	{
		Complete();
	}
	
	public virtual void Complete()
	{
		// isComplete is set before SetActive(false) because deactivating triggers OnDisable, which
		// calls Complete again; this guard makes that nested call return at once.
		if(isComplete) return;

		isComplete = true;
		gameObject.SetActive(false);

		if(completeCallback != null)
			completeCallback();

		if(EffectManager.HasInstance && !EffectManager.Instance.IsClearing)
			EffectManager.Instance.Put(this);
	}
}
