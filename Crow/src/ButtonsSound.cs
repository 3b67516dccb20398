/*
 * Plays a button sound on pointer down if the Button on the same object is interactable. It picks
 * a random named clip from clip, or the default click when the array is empty.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonsSound : MonoBehaviour, IPointerDownHandler, IEventSystemHandler
{
	[SerializeField]
	private string[] clip;

	private Button button;

	private void Awake()
	{
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		if (button == null)
		{
			button = GetComponent<Button>();
		}
		if (!(button == null) && button.interactable)
		{
			PlaySound();
		}
	}

	public void PlaySound()
	{
		if (clip.Length != 0)
		{
			Singleton<SoundManager>.Instance.PlayEffect(clip[UnityEngine.Random.Range(0, clip.Length)]);
		}
		else
		{
			Singleton<SoundManager>.Instance.PlayClick();
		}
	}
}
