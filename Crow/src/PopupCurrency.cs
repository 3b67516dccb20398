/*
 * Shows a popup listing currency balances, one row per cost type. The type list comes from
 * SetData, or else from defaultTypes with the current event's coins spliced in. It is then
 * filtered to persisted types plus the guild stage ticket and deduplicated. Rows are pooled:
 * cloned from a template as needed, reused on later rebinds, and extra rows are hidden. Each
 * visible row subscribes to a balance stream held in one CompositeDisposable. That disposable is
 * cleared on every rebind, close and disable, and disposed on destroy. Nothing is drawn until
 * Open; SetData before Open only stores the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Crow.Guild;
using UniRx;

public class PopupCurrency : Popup
{
	/// <summary>
	/// Used whenever no explicit list was requested; WithCurrentEventCoins may replace or extend
	/// the event-coin entries before display.
	/// </summary>
	[SerializeField]
	private Chart.CostType[] defaultTypes =
	{
		Chart.CostType.Gold,
		Chart.CostType.Gem,
		Chart.CostType.EquipMTL,
		Chart.CostType.SkillMTL,
		Chart.CostType.AvatarMTL
	};
	[SerializeField]
	private CurrencyBalanceItem itemTemplate;
	[SerializeField]
	private RectTransform listParent;
	[SerializeField]
	private Text titleText;
	/// <summary>
	/// Row pool that only grows; after a rebind, items[i] shows visibleTypes[i] and rows past
	/// visibleTypes.Count are inactive.
	/// </summary>
	private readonly List<CurrencyBalanceItem> items = new List<CurrencyBalanceItem>();
	private readonly List<Chart.CostType> visibleTypes = new List<Chart.CostType>();
	private readonly CompositeDisposable subscriptions = new CompositeDisposable();
	/// <summary>
	/// Null means "use defaults"; reset to null on Close and OnDisable, so a requested list lasts
	/// for one showing only.
	/// </summary>
	private Chart.CostType[] requestedTypes;
	private bool opened;

	public void SetData(params Chart.CostType[] types)
	{
		// The array is cloned so later edits by the caller do not change the list. Calling
		// SetData() with no arguments passes an empty array, not null, so the ?? fallback in
		// Rebind is skipped and zero rows are shown.
		requestedTypes = types == null ? null : (Chart.CostType[])types.Clone();

		// Before Open the list is only stored; Open renders it.
		if (opened && isActiveAndEnabled)
		{
			UpdatePopup();
		}
	}

	public override void Open(UnityEngine.Events.UnityAction closeCallback)
	{
		base.Open(closeCallback);
		// Must be set before UpdatePopup, which returns early while opened is false.
		opened = true;
		UpdatePopup();
	}

	public override void UpdatePopup()
	{
		if (!opened || !isActiveAndEnabled)
		{
			return;
		}

		if (titleText != null)
		{
			titleText.text = GetTitle();
		}

		// With no DataManager the source is null, so every row except the guild ticket shows as
		// unavailable.
		Rebind(Singleton<DataManager>.HasInstance ? Singleton<DataManager>.Instance.GetCurrentCoinData() : null);
	}

	private void Rebind(User.CoinData source)
	{
		// Clearing disposes the previous rows' subscriptions, so a reused row cannot keep
		// receiving values for its old type.
		subscriptions.Clear();
		visibleTypes.Clear();

		Chart.CostType[] types = requestedTypes ?? WithCurrentEventCoins(defaultTypes);
		if (types != null)
		{
			foreach (Chart.CostType type in types)
			{
				// Keeps first occurrences in order; for example {Gold, Gem, Gold} becomes {Gold,
				// Gem}.
				if ((Chart.IsPersistedCostType(type) || type == Chart.CostType.GuildStageTicket) && !visibleTypes.Contains(type))
				{
					visibleTypes.Add(type);
				}
			}
		}

		// Without a template or parent, the filtered list is still computed but no rows are
		// touched.
		if (itemTemplate == null || listParent == null)
		{
			return;
		}

		for (int i = 0; i < visibleTypes.Count; i++)
		{
			// i only ever equals items.Count when the pool is one row short, so the pool grows by
			// exactly one clone per missing row.
			if (i == items.Count)
			{
				items.Add(Instantiate(itemTemplate, listParent));
			}

			CurrencyBalanceItem item = items[i];
			item.gameObject.SetActive(true);
			item.SetType(visibleTypes[i]);

			if (visibleTypes[i] == Chart.CostType.GuildStageTicket)
			{
				// The guild ticket balance comes from its own observable rather than CoinData.
				// RequestRefresh is called after subscribing so the refreshed state reaches this
				// row.
				GuildTicketCurrency.Observe().Subscribe(state =>
				{
					// The row may be destroyed while the subscription is alive; Unity's null
					// comparison catches that.
					if (item == null)
					{
						return;
					}
					if (state.Available)
					{
						item.SetAmount(state.Balance);
					}
					else
					{
						item.ShowUnavailable();
					}
				}).AddTo(subscriptions);
				GuildTicketCurrency.RequestRefresh();
			}
			else if (source == null)
			{
				item.ShowUnavailable();
			}
			else
			{
				source.ObserveValue(visibleTypes[i]).Subscribe(item.SetAmount).AddTo(subscriptions);
			}
		}

		// Hides pooled rows left over from a longer previous list.
		for (int i = visibleTypes.Count; i < items.Count; i++)
		{
			items[i].gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Replaces every EventCoin_ entry with the current event's coin group, placed at the position
	/// of the first such entry. If the list has no EventCoin_ entry, the group is appended at the
	/// end. For example, {Gold, EventCoin_A, Gem, EventCoin_B} with current coins {X} becomes
	/// {Gold, X, Gem}. The input is returned unchanged if there is no DataManager, the active event
	/// id is 0, or neither event cost type is an event coin.
	/// </summary>
	private static Chart.CostType[] WithCurrentEventCoins(Chart.CostType[] types)
	{
		if (types == null || !Singleton<DataManager>.HasInstance)
		{
			return types;
		}

		int eventId = Singleton<DataManager>.Instance.GetActivateEventId();
		if (eventId == 0)
		{
			return types;
		}

		List<Chart.CostType> eventCoins = new List<Chart.CostType>();
		// Both the event's reward type and its cost type are candidates; duplicates and non-event
		// types are dropped below.
		Chart.CostType[] currentTypes =
		{
			Singleton<DataManager>.Instance.GetEventRewardCostType(eventId),
			Singleton<DataManager>.Instance.GetEventCostType(eventId)
		};

		foreach (Chart.CostType type in currentTypes)
		{
			if (IsEventCoin(type) && !eventCoins.Contains(type))
			{
				eventCoins.Add(type);
			}
		}

		if (eventCoins.Count == 0)
		{
			return types;
		}

		List<Chart.CostType> displayTypes = new List<Chart.CostType>(types.Length);
		bool eventGroupInserted = false;
		foreach (Chart.CostType type in types)
		{
			if (!IsEventCoin(type))
			{
				displayTypes.Add(type);
				continue;
			}

			if (!eventGroupInserted)
			{
				displayTypes.AddRange(eventCoins);
				eventGroupInserted = true;
			}
		}

		if (!eventGroupInserted)
		{
			displayTypes.AddRange(eventCoins);
		}

		return displayTypes.ToArray();
	}

	/// <summary>
	/// Decided by the enum member's name prefix, ignoring case, so any new EventCoin_ member is
	/// picked up without listing it.
	/// </summary>
	private static bool IsEventCoin(Chart.CostType type)
	{
		return type.ToString().StartsWith("EventCoin_", StringComparison.OrdinalIgnoreCase);
	}

	public override void Close()
	{
		// Clears the state first, so nothing rebinds or updates between here and the base close.
		opened = false;
		requestedTypes = null;
		subscriptions.Clear();
		base.Close();
	}

	/// <summary>
	/// Disabling resets like Close, so a list passed to SetData is lost if the popup is disabled
	/// before it reopens.
	/// </summary>
	private void OnDisable()
	{
		subscriptions.Clear();
		opened = false;
		requestedTypes = null;
	}

	private void OnDestroy()
	{
		// Dispose, unlike Clear, leaves the container unusable; this runs only at destroy.
		subscriptions.Dispose();
	}

	private static string GetTitle()
	{
		// A result equal to the key is treated as a missing translation. In that case a built-in
		// title is chosen by locale, falling back to English when there is no TextManager
		// instance.
		string text = TextManager.Get("Popup/Currency/Title");
		if (text != "Popup/Currency/Title")
		{
			return text;
		}

		switch (Singleton<TextManager>.HasInstance ? Singleton<TextManager>.Instance.locale : Locale.EN)
		{
		case Locale.KOR: return "보유 재화";
		case Locale.JP: return "所持通貨";
		case Locale.TW: return "持有貨幣";
		case Locale.PT: return "Moedas disponíveis";
		default: return "Currencies";
		}
	}
}
