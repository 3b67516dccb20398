/*
 * Central UI hub that opens, stacks, queues and closes pooled popups. It also drives the loading
 * overlays, the modal message box, stacked toast messages, screen fades, a scrolling system-notice
 * ticker, cost tooltips, summon results and a four-panel raycast mask around a highlighted rect.
 * Popups are fetched asynchronously from an ObjectPooler by type name: names in flight sit in
 * loadingLists, shown popups sit in currentPopups with index 0 as the top, and popups opened with
 * isWait stay hidden in waitPopups until CloseComplete empties currentPopups. ClosePopup handles
 * back input in a fixed priority: loading overlays, then the message box, then the top popup. The
 * ticker keeps one persistent notice that returns after any transient notice ends, with a toggle
 * button standing in for it while it is hidden.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Singleton whose Awake also runs Init, so the server label is set as soon as the instance exists.
/// </summary>
public class PopupManager : Singleton<PopupManager>
{
	[SerializeField] private Camera cam;
	[SerializeField] private PopupMessage messageObj;

	/// <summary>
	/// Pool used by Open, CloseComplete, CloseAll, RejectLockedGuildPopup and the preload step;
	/// Open asks it for an instance by the popup type's name, and every path that drops a popup
	/// returns it with Put.
	/// </summary>
	private ObjectPooler<Popup> popupPooler = new ObjectPooler<Popup>("Prefabs/Popup/");

	private const string POPUP_PATH = "Prefabs/Popup/";

	public Camera GetCamera()
	{
		return cam;
	}

	[SerializeField] private Transform popupTransform;
	[SerializeField] private Transform popupTransformUnderFade;
	[SerializeField] private List<string> underFadePopups = new List<string>();
	/// <summary>
	/// Shown popups, newest first. Index 0 is what ClosePopup, GetCurrentPopup and
	/// UpdateCurrentPopup treat as the top, except that new popups go to index 1 while a
	/// PopupSleepmode is shown.
	/// </summary>
	private List<Popup> currentPopups = new List<Popup>();
	/// <summary>
	/// Popups opened with isWait that finished loading while another popup was shown or loading
	/// first; they stay inactive, in arrival order, until CloseComplete finds currentPopups empty.
	/// </summary>
	private List<Popup> waitPopups = new List<Popup>();
	/// <summary>
	/// Close callback each waiting popup is opened with; its entry is removed when the popup is
	/// shown or discarded.
	/// </summary>
	private Dictionary<Popup, UnityAction> waitCloseCallbacks = new Dictionary<Popup, UnityAction>();
	/// <summary>
	/// Type names whose load is in flight. OpenUnique refuses a second request for a name listed
	/// here, and a waiting popup is shown right away only if its name is first.
	/// </summary>
	private List<string> loadingLists = new List<string>();
	private static readonly string[] FREQUENT_POPUP_NAMES =
		{ "PopupReward", "PopupCostClaim", "PopupTip" };
	/// <summary>
	/// Set before the first preload starts, so later calls return at once even while that first
	/// preload is still running.
	/// </summary>
	private bool frequentPopupsPreloaded = false;

	[SerializeField] private Loading loading1;
	[SerializeField] private Loading loading2;
	/// <summary>
	/// While true, Loading1 and CloseLoading leave loading1 alone and back input on it is
	/// swallowed; set only by BeginSceneLoading and cleared by EndSceneLoading.
	/// </summary>
	private bool isSceneLoading;
	[SerializeField] private GameObject simpleMeesgaeObj;
	[SerializeField] private Transform simpleMessageParent;
	[SerializeField] private float simpleMessageHeight;
	[SerializeField] private float simpleMessageUpDuration;
	/// <summary>
	/// Cap on toasts shown at once; at the cap the oldest live toast is reused for the new text.
	/// </summary>
	[SerializeField] private int simpleMessageMaxCount = 5;
	/// <summary>
	/// Upward slide tweens started by the last SimpleMessage call; they are completed before the
	/// next toast so older toasts land exactly on their step.
	/// </summary>
	private List<Tweener> simpleMessageTweeners = new List<Tweener>();
	private List<SimpleMessage> simpleMessagePool = new List<SimpleMessage>();
	/// <summary>
	/// Live toasts, oldest first; the last entry is checked to drop an immediate repeat of the same
	/// text.
	/// </summary>
	private List<SimpleMessage> currentSimpleMessages = new List<SimpleMessage>();

	protected override void Awake()
	{
		base.Awake();
		Init();
	}

	public bool HasPopup()
	{
		return currentPopups.Count > 0;
	}

	[SerializeField] private Image fadeImage = null;
	[SerializeField] private float fadeDuration;

	[SerializeField] private CheatManager cheatManager;
	public BattleScoreChange battleScoreChange;

	[Header("System Message")]
	[SerializeField] private GameObject systemMessageObj;
	[SerializeField] private Image systemMessageBg;
	[SerializeField] private Text systemMessageText;
	[SerializeField] private RectTransform systemMessageTextRT;
	[SerializeField] private Vector2 systemMessageTextInitPosition;
	[SerializeField] private Vector2 systemMessageTextTargetPosition;
	[SerializeField] private GameObject notiButtonOn;
	private BackendChatManagerV2.SystemMessageData lastSystemMessage;
	private SystemMessageDisplayType currentSystemMessageDisplayType = SystemMessageDisplayType.None;
	/// <summary>
	/// Text of the single persistent notice. Together with the signature below, it decides whether
	/// a new SetPersistentSystemMessage call counts as a change that restarts the scroll.
	/// </summary>
	private string persistentSystemMessage;
	private string persistentSystemMessageSignature;
	private bool hasPersistentSystemMessage;
	/// <summary>
	/// Whether the user wants the persistent notice on screen; false while it is kept but collapsed
	/// behind the toggle button.
	/// </summary>
	private bool isPersistentSystemMessageVisible;
	/// <summary>
	/// True when the toggle button currently stands for a hidden persistent notice rather than a
	/// replay of the last server message.
	/// </summary>
	private bool isSystemMessageToggleForPersistent;
	private Tweener systemMessageTweener;

	/// <summary>
	/// Seconds per pass and number of passes for transient notices; every transient start
	/// overwrites them, while persistent passes compute their own duration.
	/// </summary>
	private float systemMessageShowDuration = 2.0f;
	private int systemMessageRepeatCount = 1;
	private int currentSystemMessageShowCount;
	/// <summary>
	/// Set by a non-wait Open as soon as loading starts. Cleared when CloseComplete finds no
	/// current or waiting popups, or when a failed or rejected load leaves nothing shown.
	/// </summary>
	public bool isOpen { get; private set; }

	/// <summary>
	/// Returns true only when a new load was started. If a popup of exactly type T is already
	/// shown, it is refreshed, handed to callback, and false is returned; a load already in flight
	/// for T also returns false, without calling callback.
	/// </summary>
	public bool OpenUnique<T>(UnityAction<T> callback = null, bool isWait = false, UnityAction closeCallback = null)
		where T : Popup
	{
		if (!GuildManager.CanOpenPopup(typeof(T)))
		{
			return false;
		}
		var popup = GetCurrentPopup<T>();
		if (popup != null)
		{
			popup.UpdatePopup();
			callback?.Invoke(popup);
			return false;
		}
		var name = typeof(T).ToString();
		if (loadingLists.Contains(name))
		{
			return false;
		}

		Open(callback, isWait, closeCallback);
		return true;
	}

	public void OpenCurrencyPopup()
	{
		OpenUnique<PopupCurrency>();
	}

	/// <summary>
	/// Starts an asynchronous load and returns at once; callback runs only after the instance
	/// exists. The guild check is repeated when loading finishes because the answer may change
	/// meanwhile.
	/// </summary>
	public void Open<T>(UnityAction<T> callback = null, bool isWait = false, UnityAction closeCallback = null)
		where T : Popup
	{
		if (!GuildManager.CanOpenPopup(typeof(T)))
		{
			return;
		}
		// Added before the load starts so OpenUnique can see it; each exit of the completion below
		// removes it again.
		loadingLists.Add(typeof(T).ToString());
		// A waiting open does not set isOpen yet, since the popup may be parked instead of shown.
		if (!isWait)
		{
			isOpen = true;
		}
		StartCoroutine(popupPooler.GetASync(typeof(T).ToString(), popupTransform, Vector3.one, Vector3.zero, true,
			(popup) =>
			{
				if (popup == null)
				{
					// Guard against a popup that failed to resolve (asset/build gap);
					// skip cleanly rather than crash on a null popup.
					Debug.LogError(string.Format(
						"[PopupManager] Popup {0} could not be loaded; open skipped.", typeof(T)));
					loadingLists.Remove(typeof(T).ToString());
					if (currentPopups.Count == 0 && waitPopups.Count == 0)
					{
						isOpen = false;
					}
					return;
				}
				if (RejectLockedGuildPopup(popup))
				{
					return;
				}
				if (isWait)
				{
					// Example: PopupA (plain) and PopupB (isWait) are requested together and B
					// loads first; loadingLists is [PopupA, PopupB], so B is parked hidden. B is
					// also parked whenever any popup is already shown, yet callback still runs for
					// it.
					if (loadingLists[0] != typeof(T).ToString() || currentPopups.Count > 0)
					{
						popup.gameObject.SetActive(false);
						waitPopups.Add(popup);
						waitCloseCallbacks[popup] = closeCallback;
						callback?.Invoke((T)popup);
						loadingLists.Remove(typeof(T).ToString());
						return;
					}
				}
				if (closeCallback != null)
				{
					popup.Open(closeCallback);
				}
				else
				{
					popup.Open();
				}

				// While a PopupSleepmode is shown, the new popup is inserted at index 1 and placed
				// second to last among the siblings instead of on top.
				if (GetCurrentPopup<PopupSleepmode>() != null)
				{
					currentPopups.Insert(1, popup);
					popup.transform.SetSiblingIndex(popupTransform.childCount - 2);
				}
				else
				{
					currentPopups.Insert(0, popup);
					popup.transform.SetAsLastSibling();
				}
				isOpen = true;
				callback?.Invoke((T) popup);
				loadingLists.Remove(typeof(T).ToString());
			}));
	}

	/// <summary>
	/// Returns true after pooling a freshly loaded popup and clearing its loading entry when the
	/// guild check rejects its type; false lets the open go on.
	/// </summary>
	private bool RejectLockedGuildPopup(Popup popup)
	{
		if (GuildManager.CanOpenPopup(popup.GetType()))
		{
			return false;
		}
		popup.gameObject.SetActive(false);
		popupPooler.Put(popup);
		loadingLists.Remove(popup.GetType().ToString());
		if (currentPopups.Count == 0 && waitPopups.Count == 0)
		{
			isOpen = false;
		}
		return true;
	}

	public void Open(string name, Transform startPos, UnityAction<Popup> callback)
	{
	}

	/// <summary>
	/// Only refreshes the guide mission display; the popup argument is not read.
	/// </summary>
	public void OpenComplete(Popup popup)
	{
		if (Singleton<UIManager>.HasInstance)
		{
			Singleton<UIManager>.Instance.UpdateGuideMission();
		}
	}

	/// <summary>
	/// Back-button handler that returns true when the input was consumed. The checks run in
	/// priority order: loading1, loading2, the message box, then the top popup. A PopupSleepmode on
	/// top is left open, and false is returned just as when nothing is shown.
	/// </summary>
	public bool ClosePopup()
	{
		if (loading1.gameObject.activeSelf)
		{
			// While the scene loading overlay is active, ignore the back input entirely.
			if (isSceneLoading)
			{
				return true;
			}
			loading1.ClickLoadingCancel();
			return true;
		}

		if (loading2.gameObject.activeSelf)
		{
			loading2.ClickLoadingCancel();
			return true;
		}

		if (messageObj.gameObject.activeSelf)
		{
			messageObj.Close();
			return true;
		}

		if (currentPopups.Count > 0)
		{
			if (currentPopups[0].GetType() == typeof(PopupSleepmode))
			{
				return false;
			}

			// currentPopups changes only in CloseComplete, so this popup stays at index 0 until
			// that is called for it.
			currentPopups[0].Close();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Does nothing for a popup not in currentPopups, so a repeated call for the same popup is
	/// harmless. When the last shown popup closes, the first waiting popup that passes the guild
	/// check is promoted, or isOpen is cleared if none remain.
	/// </summary>
	public void CloseComplete(Popup popup)
	{
		if (currentPopups.Contains(popup))
		{
			currentPopups.Remove(popup);
			popup.gameObject.SetActive(false);
			popupPooler.Put(popup);
			if (currentPopups.Count == 0)
			{
				// Blocked waiters at the front are pooled and dropped one by one, so a rejected
				// popup never holds up the next in the queue.
				while (waitPopups.Count > 0 && !GuildManager.CanOpenPopup(waitPopups[0].GetType()))
				{
					var blockedPopup = waitPopups[0];
					waitCloseCallbacks.Remove(blockedPopup);
					waitPopups.RemoveAt(0);
					blockedPopup.gameObject.SetActive(false);
					popupPooler.Put(blockedPopup);
				}
				if (waitPopups.Count > 0)
				{
					var popup1 = waitPopups[0];
					waitPopups.RemoveAt(0);
					currentPopups.Insert(0, popup1);
					popup1.gameObject.SetActive(true);
					// TryGetValue leaves the callback null when none was stored, so the popup then
					// opens without one.
					waitCloseCallbacks.TryGetValue(popup1, out var waitCloseCallback);
					waitCloseCallbacks.Remove(popup1);
					if (waitCloseCallback != null)
					{
						popup1.Open(waitCloseCallback);
					}
					else
					{
						popup1.Open();
					}
					popup1.transform.SetAsLastSibling();
				}
				else
				{
					isOpen = false;

					// 팝업창 종료 시 잠금 조건달성한 컨텐츠가있다면 잠금해제
					if (Singleton<ContentLockManager>.HasInstance)
						Singleton<ContentLockManager>.Instance.CheckUnlockContents();
				}
			}

			if (Singleton<UIManager>.HasInstance)
			{
				Singleton<UIManager>.Instance.UpdateGuideMission();
			}
		}
	}

	/// <summary>
	/// Pools every shown popup directly, without CloseComplete; waitPopups, loadingLists and isOpen
	/// are left as they were, so no waiting popup gets promoted here.
	/// </summary>
	public void CloseAll()
	{
		if (messageObj.gameObject.activeSelf)
		{
			messageObj.gameObject.SetActive(false);
		}
		for (var i = 0; i < currentPopups.Count; ++i)
		{
			currentPopups[i].gameObject.SetActive(false);
			popupPooler.Put(currentPopups[i]);
		}
		currentPopups.Clear();
	}

	public void Loading(string message = "", bool showCancel = false, float waitTime = 2.0f, UnityAction cancelCallback = null)
	{
		Loading1(message, showCancel, waitTime, cancelCallback);
	}

	/// <summary>
	/// Ignored during scene loading so the scene overlay's settings are not overwritten.
	/// </summary>
	public void Loading1(string message = "", bool showCancel = false, float waitTime = 2.0f, UnityAction cancelCallback = null)
	{
		if (isSceneLoading)
		{
			return;
		}

		loading1.gameObject.SetActive(true);
		loading1.SetData(message, showCancel, waitTime, cancelCallback);
	}
	/// <summary>
	/// Unlike Loading1, this ignores isSceneLoading and can be shown during a scene load.
	/// </summary>
	public void Loading2(string message = "", bool showCancel = false, float waitTime = 2.0f, UnityAction cancelCallback = null)
	{
		loading2.gameObject.SetActive(true);
		loading2.SetData(message, showCancel, waitTime, cancelCallback);
	}

	/// <summary>
	/// During scene loading only loading2 is closed; loading1 stays until EndSceneLoading.
	/// </summary>
	public void CloseLoading()
	{
		if (!isSceneLoading)
		{
			loading1?.Close();
		}
		loading2?.Close();
	}

	/// <summary>
	/// Shows loading1 with empty text, no cancel button and zero wait time, then marks
	/// isSceneLoading so other loading calls and back input leave it in place.
	/// </summary>
	public void BeginSceneLoading()
	{
		isSceneLoading = true;
		loading1.gameObject.SetActive(true);
		loading1.SetData(string.Empty, false, 0f, null);
		// Keep the active overlay on top of normal popups. Do not create another
		// canvas that could stack further above fade/system overlays.
		loading1.transform.SetAsLastSibling();
	}

	public void EndSceneLoading()
	{
		isSceneLoading = false;
		loading1?.Close();
	}

	public void Message(string msg)
	{
		Message(msg, false, null);
	}

	public void Message(string msg, PopupMessage.MessageCallback callback)
	{
		Message(msg, false, callback);
	}

	/// <summary>
	/// The message box is raised above its siblings on every call, so it appears over popups opened
	/// earlier.
	/// </summary>
	public void Message(string msg, bool showButton, PopupMessage.MessageCallback callback)
	{
		messageObj.gameObject.SetActive(true);
		messageObj.SetData(msg, showButton, callback);
		messageObj.transform.SetAsLastSibling();
	}

	public void Message(string title, string msg, bool showButton, PopupMessage.MessageCallback callback)
	{
		messageObj.gameObject.SetActive(true);
		messageObj.SetData(title, msg, showButton, callback);
		messageObj.transform.SetAsLastSibling();
	}

	public void MessageDefaultNoClose(bool noClose)
	{
		messageObj.defaultNotClose = noClose;
	}

	public void MessageButtonText(string confirm, string no = "", string yes = "")
	{
		messageObj.SetButtonText(confirm, no, yes);
	}

	/// <summary>
	/// Shows a toast at the base position and slides each existing toast up by simpleMessageHeight.
	/// Nothing happens when the prefab or parent is unset, or when the newest toast already shows
	/// the same text. Example with a cap of 5: a sixth toast reuses the oldest live one, so no more
	/// than five are ever shown.
	/// </summary>
	public void SimpleMessage(string message)
	{
		if (simpleMeesgaeObj == null || simpleMessageParent == null ||
		    (currentSimpleMessages.Count > 0 && currentSimpleMessages.Last().GetMessage().Equals(message)))
		{
			return;
		}

		// Finishing the previous slides first snaps older toasts to their final heights, so a
		// quick burst still spaces them exactly one step apart.
		for (var i = 0; i < simpleMessageTweeners.Count; i++)
		{
			simpleMessageTweeners[i].Kill(true);
		}

		simpleMessageTweeners.Clear();

		SimpleMessage simpleMessage = null;
		if (currentSimpleMessages.Count >= simpleMessageMaxCount)
		{
			simpleMessage = currentSimpleMessages.First();
			currentSimpleMessages.RemoveAt(0);
			simpleMessage.CancelHide();
		}
		else
		{
			// Below the cap, a free toast from the pool is reused first, and a new one is
			// instantiated only when the pool is empty.
			if (simpleMessagePool.Count > 0)
			{
				simpleMessage = simpleMessagePool[0];
				simpleMessagePool.RemoveAt(0);
			}

			if (simpleMessage == null)
			{
				simpleMessage = Instantiate(simpleMeesgaeObj, simpleMessageParent).GetComponent<SimpleMessage>();
			}
		}

		simpleMessage.gameObject.SetActive(true);
		simpleMessage.transform.localPosition = Vector3.zero;
		simpleMessage.SetHideCallback(CompleteSimpleMessage);
		simpleMessage.SetMessage(message);
		simpleMessage.transform.SetAsLastSibling();

		// Only toasts already listed move; the new one is added after this loop, so it stays at
		// the base position.
		for (var i = 0; i < currentSimpleMessages.Count; i++)
		{
			simpleMessageTweeners.Add(currentSimpleMessages[i].transform.DOLocalMoveY(simpleMessageHeight, simpleMessageUpDuration)
				.SetRelative(true));
		}

		currentSimpleMessages.Add(simpleMessage);
	}

	public void CompleteSimpleMessages()
	{
		for (var i = 0; i < simpleMessageTweeners.Count; i++)
		{
			simpleMessageTweeners[i].Kill(true);
		}

		simpleMessageTweeners.Clear();

		for (var i = 0; i < currentSimpleMessages.Count; i++)
		{
			currentSimpleMessages[i].HideComplete();
		}
	}

	/// <summary>
	/// Registered as every toast's hide callback in SimpleMessage; it moves the toast from the live
	/// list to the free pool.
	/// </summary>
	public void CompleteSimpleMessage(SimpleMessage message)
	{
		message.gameObject.SetActive(false);
		simpleMessagePool.Add(message);
		currentSimpleMessages.Remove(message);
	}

	public void MessageDialogue(string message)
	{

	}

	public bool isFade { get; private set; }

	/// <summary>
	/// Starts from fully transparent black and tweens the alpha to 1 over fadeDuration. The image
	/// stays active afterward so FadeIn can fade it back, and isFade is true until the tween
	/// completes.
	/// </summary>
	public void FadeOut(UnityAction completeAction)
	{
		fadeImage.gameObject.SetActive(true);
		fadeImage.color = new Color(0, 0, 0, 0);
		isFade = true;
		DOTween.ToAlpha(() => fadeImage.color, x => fadeImage.color = x, 1.0f, fadeDuration).OnComplete(() =>
		{
			isFade = false;
			completeAction?.Invoke();
		});
	}

	public void FadeIn(UnityAction completeAction)
	{
		FadeIn(completeAction, 0);
	}

	/// <summary>
	/// Tweens from the image's current alpha down to 0 after delay. It runs completeAction before
	/// deactivating the image, and isFade stays true through the delay and the tween.
	/// </summary>
	public void FadeIn(UnityAction completeAction, float delay)
	{
		Debug.Log("FadeIn");
		isFade = true;
		DOTween.ToAlpha(() => fadeImage.color, x => fadeImage.color = x, 0.0f, fadeDuration).SetDelay(delay).OnComplete(
			() =>
			{
				Debug.Log("FadeInComplete");
				isFade = false;
				completeAction?.Invoke();
				fadeImage.gameObject.SetActive(false);
			});
	}

	public void InitCheat()
	{
		if (cheatManager == null)
			return;

		cheatManager.InitCheat();
		RefreshCheatVisibility();
	}

	public void RefreshCheatVisibility()
	{
		if (cheatManager == null)
			return;

		cheatManager.SetButtonVisible(AppRuntimeConfig.CanShowCheatButton);
	}

	public string GetRankerIndate()
	{
		return cheatManager.GetRankerIndate();
	}

	/// <summary>
	/// An unlocked current server always reports false; otherwise the cheat manager's flag decides.
	/// BlockRaycast masks the screen only when this is true.
	/// </summary>
	public bool isContentsLock
	{
		get
		{
			if (Singleton<GameManager>.Instance.IsCurrentServerUnlock)
			{
				return false;
			}
			return cheatManager.isContentsLock;
		}
	}

	public int dice1
	{
		get { return cheatManager.Dice1; }
	}

	public int dice2
	{
		get { return cheatManager.Dice2; }
	}

	public bool isInvincilbe
	{
		get { return cheatManager.isInvinciblePlayer; }
	}

	public bool isMaxAttack
	{
		get { return cheatManager.isMaxAttackPlayer; }
	}

	/// <summary>
	/// Unlike the other cheat getters, this returns false when no cheat manager is assigned.
	/// </summary>
	public bool isSkillCheat
	{
		get { return cheatManager != null && cheatManager.isCheatSkill; }
	}

	/// <summary>
	/// Raised with true or false when the user shows or hides the persistent notice through the
	/// click or close handlers.
	/// </summary>
	public event System.Action<bool> PersistentSystemMessageVisibilityChanged;

	/// <summary>
	/// Closing a persistent notice marks it hidden and leaves the toggle standing for it. Closing a
	/// transient notice shows the toggle, tied to the persistent notice only if one exists but is
	/// hidden, then brings back a visible persistent notice.
	/// </summary>
	public void CloseSystemMessage()
	{
		if (currentSystemMessageDisplayType == SystemMessageDisplayType.Persistent)
		{
			isPersistentSystemMessageVisible = false;
			HideCurrentSystemMessage(true, true);
			PersistentSystemMessageVisibilityChanged?.Invoke(false);
			return;
		}

		var canResumePersistentMessage = hasPersistentSystemMessage && !isPersistentSystemMessageVisible;
		HideCurrentSystemMessage(true, canResumePersistentMessage);
		TryResumePersistentSystemMessage();
	}

	/// <summary>
	/// Toggle button action. With a persistent notice, it marks the notice visible and shows it
	/// now, or after the transient notice that is playing ends. Without one, it replays the last
	/// server message.
	/// </summary>
	public void ClickSytemMessage()
	{
		if (hasPersistentSystemMessage)
		{
			isPersistentSystemMessageVisible = true;
			PersistentSystemMessageVisibilityChanged?.Invoke(true);
			if (currentSystemMessageDisplayType != SystemMessageDisplayType.Transient)
			{
				ShowPersistentSystemMessage();
			}
			return;
		}

		SystemMessage(lastSystemMessage);
	}

	public void SystemMessage(string title, string message)
	{
		ShowSystemMessage(message);
	}

	public void ShowSystemMessage(string message)
	{
		ShowSystemMessage(message, null);
	}

	/// <summary>
	/// A non-blank signature makes the message the persistent notice and shows it; otherwise the
	/// message plays once as a transient notice.
	/// </summary>
	public void ShowSystemMessage(string message, string signature)
	{
		if (!string.IsNullOrWhiteSpace(signature))
		{
			SetPersistentSystemMessage(message, signature, true);
			return;
		}

		ShowTransientSystemMessage(message);
	}

	/// <summary>
	/// A blank message or signature clears the notice instead. The notice is stored even while a
	/// transient notice plays, so TryResumePersistentSystemMessage can show it when that one ends.
	/// </summary>
	public void SetPersistentSystemMessage(string message, string signature, bool isVisible)
	{
		if (systemMessageObj == null || systemMessageBg == null || systemMessageText == null ||
		    systemMessageTextRT == null)
		{
			return;
		}

		if (string.IsNullOrWhiteSpace(message) || string.IsNullOrWhiteSpace(signature))
		{
			ClearPersistentSystemMessage();
			return;
		}

		var isTextUpdated = !hasPersistentSystemMessage ||
		                     persistentSystemMessageSignature != signature ||
		                     persistentSystemMessage != message;
		persistentSystemMessage = message;
		persistentSystemMessageSignature = signature;
		hasPersistentSystemMessage = true;
		isPersistentSystemMessageVisible = isVisible;

		if (currentSystemMessageDisplayType == SystemMessageDisplayType.Transient)
		{
			return;
		}

		// When hidden is requested, a scrolling persistent notice is stopped in favor of the
		// toggle; otherwise only the toggle is shown, marked as standing for the persistent
		// notice.
		if (!isVisible)
		{
			if (currentSystemMessageDisplayType == SystemMessageDisplayType.Persistent)
			{
				HideCurrentSystemMessage(true, true);
			}
			else
			{
				ShowSystemMessageToggle(true, true);
			}
			return;
		}

		// Sending the same text and signature again while it is already scrolling does not restart
		// the scroll.
		if (!isTextUpdated && currentSystemMessageDisplayType == SystemMessageDisplayType.Persistent &&
		    systemMessageObj.activeSelf)
		{
			return;
		}

		ShowPersistentSystemMessage();
	}

	/// <summary>
	/// A transient notice that is playing is left to finish, and the toggle is hidden only if it
	/// stood for the cleared notice.
	/// </summary>
	public void ClearPersistentSystemMessage()
	{
		hasPersistentSystemMessage = false;
		isPersistentSystemMessageVisible = false;
		persistentSystemMessage = null;
		persistentSystemMessageSignature = null;

		if (currentSystemMessageDisplayType == SystemMessageDisplayType.Persistent)
		{
			HideCurrentSystemMessage(false, false);
		}
		else if (currentSystemMessageDisplayType == SystemMessageDisplayType.None && isSystemMessageToggleForPersistent)
		{
			ShowSystemMessageToggle(false, false);
		}
	}

	private void ShowPersistentSystemMessage()
	{
		if (!hasPersistentSystemMessage || !isPersistentSystemMessageVisible)
		{
			return;
		}

		Debug.Log("ShowSystemMessage " + persistentSystemMessage);
		BeginSystemMessage(persistentSystemMessage, new Color(0f, 0f, 0f, 0f), Color.white,
			SystemMessageDisplayType.Persistent);
	}

	/// <summary>
	/// Transient notices from this path scroll once, for 5 seconds.
	/// </summary>
	private void ShowTransientSystemMessage(string message)
	{
		if (systemMessageObj == null || systemMessageBg == null || systemMessageText == null ||
		    systemMessageTextRT == null)
		{
			return;
		}

		if (string.IsNullOrWhiteSpace(message))
		{
			return;
		}

		currentSystemMessageShowCount = 0;
		systemMessageShowDuration = 5f;
		systemMessageRepeatCount = 1;
		BeginSystemMessage(message, new Color(0f, 0f, 0f, 0f), Color.white, SystemMessageDisplayType.Transient);
	}

	/// <summary>
	/// Shared start for both kinds of notice. It stops any running ticker tween, hides the toggle,
	/// applies the text and colors, resets the text position, then fades the background alpha to 1
	/// over 0.5 s before SystemMessageFlow starts scrolling. Callers pass an alpha of 0, so the
	/// fade starts from invisible.
	/// </summary>
	private void BeginSystemMessage(string message, Color backgroundColor, Color textColor,
		SystemMessageDisplayType displayType)
	{
		systemMessageTweener?.Kill();
		ShowSystemMessageToggle(false);

		systemMessageBg.color = backgroundColor;
		systemMessageText.color = textColor;
		systemMessageText.text = message;
		PrepareSystemMessageTextLayout();
		systemMessageTextRT.anchoredPosition = systemMessageTextInitPosition;
		currentSystemMessageDisplayType = displayType;
		systemMessageObj.SetActive(true);
		systemMessageTweener = DOTween.ToAlpha(() => systemMessageBg.color, x => systemMessageBg.color = x, 1f, 0.5f)
			.OnComplete
			(() => { SystemMessageFlow(); });
	}

	/// <summary>
	/// The frame color keeps its RGB with alpha 0 so BeginSystemMessage can fade it in. An
	/// unparsable frame color falls back to transparent black, and an unparsable text color keeps
	/// the label's current color.
	/// </summary>
	public void SystemMessage(BackendChatManagerV2.SystemMessageData systemMessage)
	{
		lastSystemMessage = systemMessage;
		Color backgroundColor = new Color(0f, 0f, 0f, 0f);
		if (ColorUtility.TryParseHtmlString(systemMessage.frameColor, out var frameColor))
		{
			backgroundColor = new Color(frameColor.r, frameColor.g, frameColor.b, 0f);
		}
		var textColor = systemMessageText != null ? systemMessageText.color : Color.white;
		if (ColorUtility.TryParseHtmlString(systemMessage.textColor, out var customTextColor))
		{
			textColor = customTextColor;
		}
		string text;

		// Up to two parameters are formatted into the localized text, and the second is used only
		// when the first is set.
		if (string.IsNullOrEmpty(systemMessage.textParam1))
		{
			text = TextManager.Get(systemMessage.textKey);
		}
		else if (string.IsNullOrEmpty(systemMessage.textParam2))
		{
			text = string.Format(TextManager.Get(systemMessage.textKey), systemMessage.textParam1);
		}
		else
		{
			text = string.Format(TextManager.Get(systemMessage.textKey), systemMessage.textParam1,
				systemMessage.textParam2);
		}

		currentSystemMessageShowCount = 0;
		// Example: a showDuration of 0 and a repeatCount of 0 become one pass lasting 1 second.
		systemMessageShowDuration = Mathf.Max(1.0f, (float)lastSystemMessage.showDuration);
		systemMessageRepeatCount = Mathf.Max(1, lastSystemMessage.repeatCount);
		BeginSystemMessage(text, backgroundColor, textColor, SystemMessageDisplayType.Transient);
	}

	/// <summary>
	/// Each pass scrolls the text from its start position to x equal to minus (frame width + text
	/// width); for example, an 800-wide frame and 300-wide text give a target x of -1100.
	/// Persistent notices loop forever with a duration derived from the distance. Transient ones
	/// count passes, then fade the background out over 0.5 s.
	/// </summary>
	private void SystemMessageFlow()
	{
		systemMessageTweener?.Kill();
		systemMessageTextRT.anchoredPosition = systemMessageTextInitPosition;
		var textWidth = GetSystemMessageTextWidth();
		var systemMessageWidth = ((RectTransform)systemMessageObj.transform).rect.width;
		var targetPosition = new Vector2(-systemMessageWidth - textWidth, systemMessageTextTargetPosition.y);
		var duration = currentSystemMessageDisplayType == SystemMessageDisplayType.Persistent
			? SystemNoticeTickerPolicy.CalculateDuration(Vector2.Distance(systemMessageTextInitPosition, targetPosition))
			: systemMessageShowDuration;
		systemMessageTweener = DOTween.To(() => systemMessageTextRT.anchoredPosition,
				x => systemMessageTextRT.anchoredPosition = x, targetPosition, duration)
			.SetEase(Ease.Linear)
			.OnComplete(() =>
			{
				if (currentSystemMessageDisplayType == SystemMessageDisplayType.Persistent)
				{
					SystemMessageFlow();
					return;
				}
				currentSystemMessageShowCount++;
				if (currentSystemMessageShowCount < systemMessageRepeatCount)
				{
					SystemMessageFlow();
				}
				else
				{
					systemMessageTweener =
						DOTween.ToAlpha(() => systemMessageBg.color, x => systemMessageBg.color = x, 0f, 0.5f)
							.OnComplete(CompleteTransientSystemMessage);
				}
			});
	}

	private void CompleteTransientSystemMessage()
	{
		var shouldResumePersistentMessage = hasPersistentSystemMessage && !isPersistentSystemMessageVisible;
		HideCurrentSystemMessage(true, shouldResumePersistentMessage);
		TryResumePersistentSystemMessage();
	}

	private void TryResumePersistentSystemMessage()
	{
		if (hasPersistentSystemMessage && isPersistentSystemMessageVisible)
		{
			ShowPersistentSystemMessage();
		}
	}

	private void HideCurrentSystemMessage(bool showToggle, bool toggleForPersistent)
	{
		systemMessageTweener?.Kill();
		systemMessageObj?.SetActive(false);
		currentSystemMessageDisplayType = SystemMessageDisplayType.None;
		ShowSystemMessageToggle(showToggle, toggleForPersistent);
	}

	private void ShowSystemMessageToggle(bool isVisible, bool isForPersistent = false)
	{
		isSystemMessageToggleForPersistent = isVisible && isForPersistent;
		notiButtonOn?.SetActive(isVisible);
	}

	/// <summary>
	/// Overflow mode keeps the text on one line past its rect. Forcing the canvas and layout update
	/// makes preferredWidth reflect the new text within the same frame.
	/// </summary>
	private void PrepareSystemMessageTextLayout()
	{
		if (systemMessageText == null || systemMessageTextRT == null)
		{
			return;
		}

		systemMessageText.horizontalOverflow = HorizontalWrapMode.Overflow;
		systemMessageTextRT.anchoredPosition = systemMessageTextInitPosition;
		Canvas.ForceUpdateCanvases();
		LayoutRebuilder.ForceRebuildLayoutImmediate(systemMessageTextRT);
	}

	/// <summary>
	/// Tries three widths in turn, skipping NaN or non-positive values: the preferred width after a
	/// forced layout, then the rect's sizeDelta width, then character count times font size with a
	/// floor of 1. For example, 20 characters at size 30 give 600.
	/// </summary>
	private float GetSystemMessageTextWidth()
	{
		PrepareSystemMessageTextLayout();
		var width = systemMessageText.preferredWidth;
		if (float.IsNaN(width) || width <= 0f)
		{
			width = systemMessageTextRT.sizeDelta.x;
		}
		if (float.IsNaN(width) || width <= 0f)
		{
			width = Mathf.Max(systemMessageText.text.Length * Mathf.Max(1f, systemMessageText.fontSize), 1f);
		}
		return width;
	}

	[SerializeField] private CostTooltip costTooltip;

	/// <summary>
	/// The screen point is converted into the tooltip parent's local space with a null camera,
	/// which is the convention for a screen-space overlay canvas.
	/// </summary>
	public void OpenCostTooltip(Vector2 position, CostItem.Data data)
	{
		Vector2 localPosition = Vector2.zero;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(costTooltip.transform.parent as RectTransform, position,
			null, out localPosition);
		costTooltip.transform.localPosition = localPosition;
		costTooltip.gameObject.SetActive(true);
		costTooltip.SetData(data);
	}

	/// <summary>
	/// With data, the tooltip closes only when no data is shown or the same data object is shown;
	/// with no argument, it always closes.
	/// </summary>
	public void CloseCostTooltip(CostItem.Data data = null)
	{
		if (data != null)
		{
			if (costTooltip.data != null && data != costTooltip.data)
			{
				return;
			}
		}

		costTooltip?.gameObject.SetActive(false);
	}

	[SerializeField] private SummonResult summonResult;

	public bool IsShowSummonResult()
	{
		return summonResult.gameObject.activeSelf;
	}

	/// <summary>
	/// Results for skill and artifact gacha types are not passed on to summonResult.
	/// </summary>
	public void ShowSummomnResult(SummonList.Data data, int count)
	{
		if (data.type != Chart.GachaType.Skill && data.type != Chart.GachaType.Artifact)
		{
			summonResult.ShowResult(data, count);
		}
	}

	[SerializeField] private Text currentServerText;

	/// <summary>
	/// The server label is shown only for servers other than Live.
	/// </summary>
	private void Init()
	{
		currentServerText.gameObject.SetActive(
			Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live);
		SetCurrentServer();
	}

	public void SetCurrentServer()
	{
		currentServerText.text = Singleton<GameManager>.Instance.serverType.ToString();
	}

	/// <summary>
	/// Loads one pooled instance of each frequent popup in sequence, each finishing before the next
	/// starts.
	/// </summary>
	public IEnumerator PreLoadFrequentPopupsAsync()
	{
		if (frequentPopupsPreloaded)
		{
			yield break;
		}

		frequentPopupsPreloaded = true;
		for (var i = 0; i < FREQUENT_POPUP_NAMES.Length; i++)
		{
			yield return popupPooler.PreLoadAsync(FREQUENT_POPUP_NAMES[i], 1, popupTransform);
		}
	}

	public void UpdateCurrentPopup()
	{
		if (currentPopups.Count > 0)
		{
			currentPopups[0].UpdatePopup();
		}
	}

	public Popup GetCurrentPopup()
	{
		if (currentPopups.Count > 0)
		{
			return currentPopups[0];
		}

		return null;
	}

	/// <summary>
	/// Matches the exact runtime type only, so subclasses of T are not found; returns the topmost
	/// match.
	/// </summary>
	public T GetCurrentPopup<T>() where T : Popup
	{
		for (var i = 0; i < currentPopups.Count; i++)
		{
			if (currentPopups[i].GetType() == typeof(T))
			{
				return (T) currentPopups[i];
			}
		}

		return null;
	}

	/// <summary>
	/// Sums each shown popup's own PopupCount, so the result can differ from the number of entries
	/// in currentPopups.
	/// </summary>
	public int GetPopupCount()
	{
		var count = 0;
		for (var i = 0; i < currentPopups.Count; i++)
		{
			count += currentPopups[i].PopupCount();
		}

		return count;
	}

	public void UpdateAllPopup()
	{
		for (var i = 0; i < currentPopups.Count; ++i)
		{
			currentPopups[i].UpdatePopup();
		}
	}

	/// <summary>
	/// Refreshes every shown popup of exactly type T, not just the topmost one.
	/// </summary>
	public void UpdatePopup<T>()
	{
		for (var i = 0; i < currentPopups.Count; ++i)
		{
			if (currentPopups[i].GetType() == typeof(T))
			{
				currentPopups[i].UpdatePopup();
			}
		}
	}

	[SerializeField] private RectTransform blockRaycastTop;
	[SerializeField] private RectTransform blockRaycastBottom;
	[SerializeField] private RectTransform blockRaycastLeft;
	[SerializeField] private RectTransform blockRaycastRight;

	/// <summary>
	/// Only while contents are locked: after the frame ends, the screen around rect is masked with
	/// four panels. If the message box is up or the top popup sets noBlock, the panels are hidden
	/// instead.
	/// </summary>
	public void BlockRaycast(RectTransform rect)
	{
		if (isContentsLock)
		{
			StartCoroutine(DelayBlockRaycast(rect));
		}
	}

	private IEnumerator DelayBlockRaycast(RectTransform rect)
	{
		yield return Yielders.EndOfFrame;
		if (messageObj.gameObject.activeSelf || (GetCurrentPopup() != null && GetCurrentPopup().noBlock))
		{
			HideBlockRaycast();
		}
		else
		{
			// GetWorldCorners fills the corners clockwise from bottom-left, so corners[0] and
			// corners[2] are the lower-left and upper-right points; topLeft below holds the lower
			// y and bottomRight the higher.
			var corners = new Vector3[4];
			rect.GetWorldCorners(corners);
			Vector2 topLeft;
			Vector2 bottomRight;
			// Rects under the root named UIManager are projected with that manager's camera,
			// others with this manager's camera.
			if (rect.transform.root.name == "UIManager")
			{
				topLeft = RectTransformUtility.WorldToScreenPoint(Singleton<UIManager>.Instance.GetCamera(), corners[0]);
				bottomRight =
					RectTransformUtility.WorldToScreenPoint(Singleton<UIManager>.Instance.GetCamera(), corners[2]);
			}
			else
			{
				topLeft = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
				bottomRight = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
			}

			blockRaycastTop.gameObject.SetActive(true);
			blockRaycastBottom.gameObject.SetActive(true);
			blockRaycastLeft.gameObject.SetActive(true);
			blockRaycastRight.gameObject.SetActive(true);

			var parentRect = blockRaycastTop.parent as RectTransform;
			var parentSize = parentRect.rect.size;
			Vector2 topLeftPivot;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, topLeft, null, out topLeftPivot);
			Vector2 bottomRightPivot;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, bottomRight, null, out bottomRightPivot);
			// Subtracting rect.min turns pivot-relative points into offsets from the parent's
			// lower-left corner, which the size math below expects.
			topLeftPivot = topLeftPivot - parentRect.rect.min;
			bottomRightPivot = bottomRightPivot - parentRect.rect.min;

			// Top runs from the rect's upper edge to the parent's top, bottom from the parent's
			// bottom to the lower edge, and left and right fill the band between. Example: a
			// 1080x1920 parent and a rect spanning x 200-600 and y 500-900 give top 1080x1020,
			// bottom 1080x500, left 200x400 and right 480x400.
			blockRaycastTop.sizeDelta = new Vector2(parentSize.x, parentSize.y - bottomRightPivot.y);
			blockRaycastBottom.sizeDelta = new Vector2(parentSize.x, topLeftPivot.y);
			blockRaycastLeft.sizeDelta = new Vector2(topLeftPivot.x, bottomRightPivot.y - topLeftPivot.y);
			blockRaycastRight.sizeDelta = new Vector2(parentSize.x - bottomRightPivot.x,
				bottomRightPivot.y - topLeftPivot.y);

			// The side panels are lifted to the rect's lower edge so they fill only the band
			// between the top and bottom panels.
			blockRaycastLeft.anchoredPosition = new Vector2(0, topLeftPivot.y);
			blockRaycastRight.anchoredPosition = new Vector2(0, topLeftPivot.y);
		}
	}

	public void HideBlockRaycast()
	{
		blockRaycastTop.gameObject.SetActive(false);
		blockRaycastBottom.gameObject.SetActive(false);
		blockRaycastLeft.gameObject.SetActive(false);
		blockRaycastRight.gameObject.SetActive(false);
	}

	/// <summary>
	/// None means the ticker is hidden; only Persistent passes loop with no end.
	/// </summary>
	private enum SystemMessageDisplayType
	{
		None = 0,
		Persistent = 1,
		Transient = 2,
	}
}
