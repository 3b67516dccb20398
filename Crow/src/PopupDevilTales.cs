/*
 * Plays a locale-specific video when opened, opens an external link, and toggles a per-day "don't
 * show" mark stored in PlayerPrefs under the current UTC date.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Spine.Unity;


public class PopupDevilTales : Popup
{
	[SerializeField]
	private GameObject checkObj;
	[SerializeField]
	private VideoPlayer videoPlayer;
	[SerializeField]
	private VideoClip clipEn;
	[SerializeField]
	private VideoClip clipJp;
	[SerializeField]
	private VideoClip clipCn;
	[SerializeField]
	private VideoClip clipKr;

	public override void Open()
	{
		base.Open();

		// Only Korean, Japanese and TW have their own clips, with TW using clipCn; every other
		// locale gets the English clip.
		switch (Singleton<TextManager>.Instance.locale)
		{
			case Locale.KOR:
				videoPlayer.clip = clipKr;
				break;
			case Locale.JP:
				videoPlayer.clip = clipJp;
				break;
			case Locale.TW:
				videoPlayer.clip = clipCn;
				break;
			default:
				videoPlayer.clip = clipEn;
				break;
		}
	}

	public void ClickLink()
	{
		Application.OpenURL("https://promo.example/link/crosspromo");
	}

	public void ClickCheck()
	{
		// Clicking toggles: if today's date is stored it is cleared, otherwise today is stored. A
		// date left from an earlier day counts as unchecked, so the next click stores today.
		if (PlayerPrefs.GetString("DEVIL_DONT_SHOW_DATE") == Singleton<ACManager>.Instance.dateTimeUtc.ToDate())
		{
			PlayerPrefs.SetString("DEVIL_DONT_SHOW_DATE", "");
		}
		else
		{
			PlayerPrefs.SetString("DEVIL_DONT_SHOW_DATE", Singleton<ACManager>.Instance.dateTimeUtc.ToDate());
		}

		// The checkbox shows checked only when the stored value equals today's UTC date.
		checkObj.SetActive(PlayerPrefs.GetString("DEVIL_DONT_SHOW_DATE") == Singleton<ACManager>.Instance.dateTimeUtc.ToDate());
	}
}
