/*
 * Shows a localized caption over an event banner for two event ids and hides it for all others.
 * SetEventId drives everything: it toggles the object, picks the heading color and positions the
 * three texts. It then writes copy chosen by event, locale and whether this is a purchase banner.
 * The original heading color and text positions are captured on the first active call and reused,
 * so switching between events never compounds changes.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class EventBannerCaption : MonoBehaviour
{
	private const int HalloweenEventId = 8;
	private const int ChristmasEventId = 9;
	private static readonly Color ChristmasHeadingColor = new Color32(222, 32, 36, 255);

	[SerializeField] private Text brand;
	[SerializeField] private Text heading;
	[SerializeField] private Text subtitle;
	[SerializeField] private bool purchaseBanner = false;

	private bool defaultHeadingColorCaptured = false;
	private Color defaultHeadingColor;
	private bool defaultLayoutCaptured = false;
	private Vector2 brandPosition;
	private Vector2 headingPosition;
	private Vector2 subtitlePosition;

	public void SetEventId(int eventId)
	{
		// Any other event id deactivates the whole caption and returns before touching the texts,
		// so their color, position and copy stay as last set.
		var active = eventId == HalloweenEventId || eventId == ChristmasEventId;
		gameObject.SetActive(active);
		if (!active)
		{
			return;
		}

		if (heading != null)
		{
			// Captured once, so a Halloween call after a Christmas call restores the authored
			// color instead of keeping the Christmas one.
			if (!defaultHeadingColorCaptured)
			{
				defaultHeadingColorCaptured = true;
				defaultHeadingColor = heading.color;
			}

			heading.color = eventId == ChristmasEventId
				? ChristmasHeadingColor
				: defaultHeadingColor;
		}

		// Mirroring applies only to a purchase banner showing the Christmas event; every other
		// case uses the captured positions unchanged.
		PlaceCopy(purchaseBanner && eventId == ChristmasEventId);

		if (eventId == ChristmasEventId)
		{
			SetChristmasCopy();
		}
		else
		{
			SetHalloweenCopy();
		}
	}

	private void SetHalloweenCopy()
	{
		// Any locale without its own case gets the English copy.
		switch (Singleton<TextManager>.Instance.locale)
		{
			case Locale.KOR:
				SetCopy("깜냥기사", purchaseBanner ? "할로윈 특가!" : "할로윈 이벤트", purchaseBanner ? "코스튬 3종, 할로윈 기간 한정" : "출석, 주사위, 코스튬까지!");
				break;
			case Locale.JP:
				SetCopy("黒猫騎士", purchaseBanner ? "ハロウィンセール！" : "ハロウィンイベント", purchaseBanner ? "期間限定コスチューム3種" : "ログイン、サイコロ、コスチューム！");
				break;
			case Locale.TW:
				SetCopy("黑貓騎士", purchaseBanner ? "萬聖節特惠！" : "萬聖節活動", purchaseBanner ? "萬聖節限定，3款服裝" : "簽到、骰子、服裝一次享有！");
				break;
			case Locale.PT:
				SetCopy("Cavaleiro Gato", purchaseBanner ? "Ofertas de Halloween!" : "Evento de Halloween", purchaseBanner ? "3 trajes por tempo limitado" : "Login, dados e trajes!");
				break;
			default:
				SetCopy("Black Cat Knight", purchaseBanner ? "Halloween Sale!" : "Halloween Event", purchaseBanner ? "3 costumes, limited-time Halloween offers" : "Check in, roll dice, collect costumes!");
				break;
		}
	}

	/// <summary>
	/// Christmas uses one heading for both banner kinds; only the subtitle depends on
	/// purchaseBanner.
	/// </summary>
	private void SetChristmasCopy()
	{
		switch (Singleton<TextManager>.Instance.locale)
		{
			case Locale.KOR:
				SetCopy("깜냥기사", "크리스마스 이벤트!", purchaseBanner ? "코스튬 3종, 크리스마스 기간 한정" : "크리스마스의 선물을 찾아라!");
				break;
			case Locale.JP:
				SetCopy("黒猫騎士", "クリスマスイベント！", purchaseBanner ? "クリスマス限定コスチューム3種" : "クリスマスのプレゼントを探せ！");
				break;
			case Locale.TW:
				SetCopy("黑貓騎士", "聖誕節活動！", purchaseBanner ? "聖誕節限定，3款服裝" : "找出聖誕節的禮物吧！");
				break;
			case Locale.PT:
				SetCopy("Cavaleiro Gato", "Evento de Natal!", purchaseBanner ? "3 trajes por tempo limitado de Natal" : "Encontre os presentes de Natal!");
				break;
			default:
				SetCopy("Black Cat Knight", "Christmas Event!", purchaseBanner ? "3 costumes, limited-time Christmas offers" : "Find the Christmas presents!");
				break;
		}
	}

	private void PlaceCopy(bool mirrored)
	{
		// Positions are read only on the first call, so later mirroring always starts from the
		// authored layout rather than an already flipped one.
		if (!defaultLayoutCaptured)
		{
			defaultLayoutCaptured = true;
			if (brand != null)
			{
				brandPosition = brand.rectTransform.anchoredPosition;
			}

			if (heading != null)
			{
				headingPosition = heading.rectTransform.anchoredPosition;
			}

			if (subtitle != null)
			{
				subtitlePosition = subtitle.rectTransform.anchoredPosition;
			}
		}

		Place(brand, brandPosition, mirrored);
		Place(heading, headingPosition, mirrored);
		Place(subtitle, subtitlePosition, mirrored);
	}

	private static void Place(Text text, Vector2 position, bool mirrored)
	{
		if (text == null)
		{
			return;
		}

		// Only x is negated: a captured (120, 40) becomes (-120, 40), and the next unmirrored call
		// puts it back at (120, 40).
		text.rectTransform.anchoredPosition = mirrored
			? new Vector2(-position.x, position.y)
			: position;
	}

	private void SetCopy(string brandText, string headingText, string subtitleText)
	{
		// Each Text is optional; a missing one is skipped.
		if (brand != null)
		{
			brand.text = brandText;
		}

		if (heading != null)
		{
			heading.text = headingText;
		}

		if (subtitle != null)
		{
			subtitle.text = subtitleText;
		}
	}
}
