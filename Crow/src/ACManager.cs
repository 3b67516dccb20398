/*
 * Keeps a game clock anchored to server time rather than the device clock. A coroutine calls a
 * Firebase callable function, reads its "now" milliseconds, adds half the round trip, and stores
 * that UTC instant together with the realtimeSinceStartup value at which it arrived. From then on
 * dateTimeUtc is that anchor plus elapsed monotonic realtime, and dateTime converts it lazily into
 * displayTimeZone through a small cache. A failed request keeps the last anchor, marks the state
 * Stale or Uninitialized, and schedules a delayed retry whose length comes from
 * TimeVerificationPolicy. Resume, focus and launch checks reuse a recent sync when the policy
 * allows it and fetch again otherwise, while CheckDateTime, started after the first success,
 * counts play seconds and drives periodic autosave in the Main scene.
 */
using UnityEngine;
using System.Collections;
using Firebase.Functions;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

public class ACManager : Singleton<ACManager> {
	const float ServerTimeRequestTimeoutSeconds = 10f;
	const string ServerTimeFunctionName = "getServerTime";
	const string ServerTimeFunctionRegion = "asia-southeast1";
	/// <summary>
	/// Handle of the CheckDateTime loop; ApplyTrustedTime starts the loop only while this is null,
	/// so repeated syncs share one loop.
	/// </summary>
	private Coroutine checkDateTime;
	/// <summary>
	/// Non-null while a server request is in flight; RequestOnlineTime and ScheduleOnlineTimeRetry
	/// both return early while it is set.
	/// </summary>
	private Coroutine getOnlineTime;
	private Coroutine retryOnlineTime;
	private bool timeLoadingOpened;
	/// <summary>
	/// Reset to zero on success and passed to GetRetryDelaySeconds on each failure.
	/// </summary>
	private int consecutiveTimeFailures;
	/// <summary>
	/// Anchor pair: the server UTC instant and the realtimeSinceStartup value recorded at the same
	/// moment; every later dateTimeUtc is derived from both.
	/// </summary>
	private DateTime trustedUtcAtSync;
	private double trustedRealtimeAtSync;
	private TimeZoneInfo displayTimeZone = TimeZoneInfo.Local;
	public bool isOnlineTime { get; private set; }
	public bool IsRefreshingTime { get { return getOnlineTime != null; } }
	public TimeTrustState TrustState { get; private set; }
	/// <summary>
	/// The cached local value is recomputed when dateTimeUtc has moved or the cache was
	/// invalidated; the flag covers SetTimeZone, which changes the zone without changing the UTC
	/// source.
	/// </summary>
	public DateTime dateTime {
		get {
			if (displayTimeCacheSource != dateTimeUtc || !hasDisplayTimeCache) {
				hasDisplayTimeCache = true;
				displayTimeCacheSource = dateTimeUtc;
				displayTimeCache = TimeZoneInfo.ConvertTimeFromUtc(NormalizeUtc(dateTimeUtc), displayTimeZone);
			}

			return displayTimeCache;
		}
	}
	public DateTime dateTimeUtc { get; private set; }
	private DateTime displayTimeCache;
	private DateTime displayTimeCacheSource;
	private bool hasDisplayTimeCache;
	/// <summary>
	/// Set on pause or focus loss and cleared only by a successful sync; while set, a recent sync
	/// is never reused.
	/// </summary>
	private bool backgroundedSinceSync;
	private bool anchorAdjustedSinceSync;

	protected override void Awake()
	{
		base.Awake();
		// Until a server reply arrives this holds the device clock; UpdateCurrentTime leaves it
		// alone because isOnlineTime is still false.
		dateTimeUtc = DateTime.UtcNow;
		InvalidateDisplayTime();
		TrustState = TimeTrustState.Uninitialized;
		// The startup request shows no loading popup.
		RequestOnlineTime(false, true);
	}
	public void OnApplicationPause(bool pause) {
		if (pause) backgroundedSinceSync = true;
		if (!pause) {
			MarkEventBoundaryDirty();
			// Coming back to the foreground reuses the anchor only if the last sync is at most
			// about 2 seconds old under the policy.
			RequestOnlineTimeIfNotRecent(2d);
		}
	}

	public void OnApplicationFocus(bool focus) {
		if (!focus) backgroundedSinceSync = true;
		if (focus) {
			MarkEventBoundaryDirty();
			RequestOnlineTimeIfNotRecent(2d);
		}
	}

	public int ReusedOnlineTimeCount { get; private set; }

	public void EnsureOnlineTimeForLaunch()
	{
		// Startup already performed one synchronization in Awake. Do not spend
		// another mandatory network validation immediately after the opening UI.
		RequestOnlineTimeIfNotRecent(600d);
	}

	private void RequestOnlineTimeIfNotRecent(double maxAgeSeconds)
	{
		// Example: synced at realtime 100.0, now 101.5, so elapsed is 1.5 and the projected
		// instant is the anchor plus 1.5 s.
		double elapsedRealtime = Time.realtimeSinceStartupAsDouble - trustedRealtimeAtSync;
		// Reuse needs no request in flight, a prior success, no backgrounding since then, and the
		// policy's approval based on trust state, age, the projected instant and the next event
		// boundary.
		if (getOnlineTime == null &&
			isOnlineTime &&
			!backgroundedSinceSync &&
			!anchorAdjustedSinceSync &&
			TimeVerificationPolicy.CanReuseRecentSync(
				TimeVerificationPolicy.RecentSyncReuseEnabled,
				TrustState == TimeTrustState.Trusted,
				elapsedRealtime,
				maxAgeSeconds,
				trustedUtcAtSync,
				trustedUtcAtSync.AddSeconds(Math.Max(0d, elapsedRealtime)),
				NextScheduleBoundaryAfterSync())) {
			// A reused sync still pushes the recomputed time to consumers, just as a fresh sync
			// would.
			ReusedOnlineTimeCount++;
			NotifyTrustedTimeConsumers();
			return;
		}

		StartGetOnlineTime();
	}

	/// <summary>
	/// Asks DataManager's event schedule for the first boundary after the sync instant; it is null
	/// when DataManager or its schedule is absent.
	/// </summary>
	private DateTime? NextScheduleBoundaryAfterSync()
	{
		try
		{
			return Singleton<DataManager>.HasInstance
				? Singleton<DataManager>.Instance.EventSchedule?.NextBoundaryUtc(NormalizeUtc(trustedUtcAtSync))
				: null;
		}
		catch (Exception)
		{
			// If event data is unavailable during early startup, treat the UTC
			// boundary as unknown and keep requiring a fresh validation.
			return DateTime.MinValue;
		}
	}

	/// <summary>
	/// Recomputes dateTimeUtc, then refreshes the event boundary and any offline reward alert or
	/// open offline reward popup that depend on it.
	/// </summary>
	private void NotifyTrustedTimeConsumers()
	{
		UpdateCurrentTime();
		MarkEventBoundaryDirty();
		if (Singleton<UIManager>.HasInstance)
			Singleton<UIManager>.Instance.UpdateAlertOfflineReward();
		if (Singleton<PopupManager>.HasInstance)
			Singleton<PopupManager>.Instance.GetCurrentPopup<PopupOfflineReward>()?.UpdatePopup();
	}

	public void StartGetOnlineTime() {
		// The loading popup appears only while no trusted time has been obtained yet.
		RequestOnlineTime(!isOnlineTime, true);
	}

	private void RequestOnlineTime(bool showLoading, bool cancelPendingRetry) {
		if (getOnlineTime != null) return;

		// Lifecycle requests cancel a waiting retry so it cannot fire a second request later; the
		// retry coroutine itself passes false.
		if (cancelPendingRetry && retryOnlineTime != null)
		{
			StopCoroutine(retryOnlineTime);
			retryOnlineTime = null;
		}

		if (showLoading && !isOnlineTime && Singleton<PopupManager>.HasInstance)
		{
			Singleton<PopupManager>.Instance.Loading(string.Empty, false, 0f, null);
			timeLoadingOpened = true;
		}
		// dateTimeUtc and isOnlineTime keep their last values while refreshing; only the state
		// label changes.
		TrustState = TimeTrustState.Refreshing;
		getOnlineTime = StartCoroutine(GetFirebaseServerTime());
	}

	IEnumerator GetFirebaseServerTime() {
		// StartCoroutine runs the body synchronously up to the first yield, so this wait makes
		// sure getOnlineTime is assigned before the body can set it back to null.
		yield return null;

		const string functionName = ServerTimeFunctionName;
		const string functionRegion = ServerTimeFunctionRegion;

		Task<HttpsCallableResult> task = null;
		string failure = null;
		double requestRealtime = Time.realtimeSinceStartupAsDouble;
		// A synchronous throw from CallAsync leaves task null and records its message, so the wait
		// loop is skipped.
		try {
            task = FirebaseFunctions.GetInstance(Firebase.FirebaseApp.DefaultInstance, functionRegion)
                .GetHttpsCallable(functionName)
                .CallAsync();
        }
		catch (Exception ex) {
			failure = ex.GetBaseException().Message;
		}

		float elapsed = 0f;
		// The timeout counts unscaled frame time, so pausing timeScale does not stretch it; a task
		// still running at the limit is simply abandoned.
		while (task != null && !task.IsCompleted && elapsed < ServerTimeRequestTimeoutSeconds)
		{
			elapsed += Time.unscaledDeltaTime;
			yield return null;
		}
		DateTime parsedServerUtc = default(DateTime);
		bool hasTrustedTime = false;
		if (task != null && task.IsCompleted && !task.IsCanceled && !task.IsFaulted)
		{
			try
			{
				long nowMs = ReadServerMilliseconds(task.Result?.Data);
				// The function timestamp is captured during execution. Add half
				// the request round trip to compensate the normal response delay.
				double estimatedOneWayLatency = Math.Max(0d,
					Time.realtimeSinceStartupAsDouble - requestRealtime) / 2d;
				parsedServerUtc = DateTimeOffset.FromUnixTimeMilliseconds(nowMs).UtcDateTime
					.AddSeconds(estimatedOneWayLatency);
				hasTrustedTime = true;
			}
			catch (Exception ex)
			{
				failure = ex.GetBaseException().Message;
			}
		}
		else if (string.IsNullOrEmpty(failure))
		{
			if (task == null)
				failure = "Server-time request was not created.";
			else if (!task.IsCompleted)
				failure = "Server-time request timed out after " +
					ServerTimeRequestTimeoutSeconds.ToString("0") + "s.";
			else if (task.IsCanceled)
				failure = "Server-time request was canceled.";
			else
				failure = task.Exception?.GetBaseException().Message ?? "Server-time request failed.";
		}

		// Cleared before the result is applied so that ScheduleOnlineTimeRetry's in-flight guard
		// lets a retry be scheduled.
		getOnlineTime = null;
		CloseTimeLoading();
		if (hasTrustedTime) ApplyTrustedTime(parsedServerUtc);
		else HandleOnlineTimeFailure(failure);
	}

	/// <summary>
	/// Expects an object with a positive Unix-millisecond "now"; each rejection throws
	/// InvalidOperationException, which the caller turns into a failure message.
	/// </summary>
	private static long ReadServerMilliseconds(object data)
	{
		if (data == null) throw new InvalidOperationException("Server-time response was empty.");
		JToken now = JObject.FromObject(data)["now"];
		if (now == null || now.Type == JTokenType.Null)
			throw new InvalidOperationException("Server-time response had no 'now'.");
		long parsed = now.ToObject<long>();
		if (parsed <= 0L)
			throw new InvalidOperationException("Server-time response was not a positive epoch value.");
		return parsed;
	}

	private void ApplyTrustedTime(DateTime serverUtc)
	{
		consecutiveTimeFailures = 0;
		trustedUtcAtSync = NormalizeUtc(serverUtc);
		trustedRealtimeAtSync = Time.realtimeSinceStartupAsDouble;
		isOnlineTime = true;
		TrustState = TimeTrustState.Trusted;
		backgroundedSinceSync = false;
		anchorAdjustedSinceSync = false;
		Debug.Log($"[ACManager] Trusted Firebase server time synchronized: {trustedUtcAtSync:O}");
		NotifyTrustedTimeConsumers();
		if (checkDateTime == null) checkDateTime = StartCoroutine(CheckDateTime());
	}

	private void HandleOnlineTimeFailure(string failure)
	{
		consecutiveTimeFailures++;
		// Stale means an older anchor still drives the clock; Uninitialized means the device clock
		// from Awake is still in use.
		TrustState = isOnlineTime ? TimeTrustState.Stale : TimeTrustState.Uninitialized;
		float delay = TimeVerificationPolicy.GetRetryDelaySeconds(consecutiveTimeFailures);
		Debug.LogWarning("[ACManager] Firebase server-time refresh failed; preserving last trusted time and retrying " +
			$"in {delay:0}s. failureCount={consecutiveTimeFailures}, error={failure}");
		ScheduleOnlineTimeRetry(delay);
	}

	private void ScheduleOnlineTimeRetry(float delaySeconds)
	{
		if (getOnlineTime != null || retryOnlineTime != null) return;
		retryOnlineTime = StartCoroutine(RetryOnlineTime(delaySeconds));
	}

	private IEnumerator RetryOnlineTime(float delaySeconds)
	{
		// Waits in realtime so a zero timeScale does not hold the retry back.
		yield return new WaitForSecondsRealtime(delaySeconds);
		retryOnlineTime = null;
		RequestOnlineTime(false, false);
	}

	private void CloseTimeLoading()
	{
		if (!timeLoadingOpened) return;
		timeLoadingOpened = false;
		if (Singleton<PopupManager>.HasInstance) Singleton<PopupManager>.Instance.CloseLoading();
	}

	public void CheatDateTime(int min)
	{

	}
	/// <summary>
	/// Falls back to the device zone when DataManager is missing or returns no zone for its id.
	/// </summary>
	public void SetTimeZone()
	{
		// 기본 timeZone은 디바이스 timeZone으로 지정
		displayTimeZone = TimeZoneInfo.Local;

		// DataManager로부터 timeZoneId를 가져와 timeZone 지정.
		if (Singleton<DataManager>.HasInstance)
		{
			TimeZoneInfo timeZone = Singleton<DataManager>.Instance.GetTimeZoneInfo(Singleton<DataManager>.Instance.GetTimeZoneId());
			if (timeZone != null)
			{
				displayTimeZone = timeZone;
			}
		}
		InvalidateDisplayTime();
	}

	private static void MarkEventBoundaryDirty()
	{
		if (Singleton<DataManager>.HasInstance)
			Singleton<DataManager>.Instance.MarkEventBoundaryDirty();
	}

	IEnumerator CheckDateTime() {
		float accumulatedPlaySeconds = 0f;
		Debug.Log("CheckDateTime  " + isOnlineTime);

		while (isOnlineTime) {
			yield return null;
			accumulatedPlaySeconds += Time.unscaledDeltaTime;
			// Only whole seconds are counted. Example: 2.3 accumulated gives an increment of 2 and
			// leaves 0.3 carried over.
			if (accumulatedPlaySeconds >= checkSeconds)
			{
				int playTimeIncrement = Mathf.FloorToInt(accumulatedPlaySeconds / checkSeconds);
				accumulatedPlaySeconds -= playTimeIncrement * checkSeconds;
				UpdateCurrentTime();
				playTime += playTimeIncrement;
				if (Singleton<DataManager>.HasInstance)
					Singleton<DataManager>.Instance.AddPlayTime(playTimeIncrement);
			}

			if (Singleton<CustomSceneManager>.HasInstance) {
				if (Singleton<CustomSceneManager>.Instance.CurrentScene == CustomSceneManager.Scene.Main) {
					// The autosave countdown runs only in the Main scene.
					saveTime -= Time.unscaledDeltaTime;

					// If either manager is missing, saveTime stays at or below zero and the save
					// is tried again on the next frame.
					if (saveTime <= 0f) {
						if (Singleton<DataManager>.HasInstance && Singleton<BackendManager>.HasInstance)
						{
							Singleton<DataManager>.Instance.SetOnlineTime();
							Singleton<BackendManager>.Instance.TransactionTable(false);
							saveTime = (float)Singleton<DataManager>.Instance.GetConstValue("AutoSave_Time");
							// A zero AutoSave_Time constant falls back to the 60-second default.
							if (saveTime == 0)
								saveTime = saveDuration;
						}
					}
				}
			}
		}

		checkDateTime = null;
	}

	private void UpdateCurrentTime()
	{
		if (!isOnlineTime)
			return;

		// Monotonic elapsed time changes only the UTC instant. The platform
		// time-zone conversion is therefore computable and cacheable on demand.
		double elapsedRealtime = Time.realtimeSinceStartupAsDouble - trustedRealtimeAtSync;
		// A negative elapsed value is clamped, so the clock never runs back before the anchor.
		dateTimeUtc = trustedUtcAtSync.AddSeconds(Math.Max(0d, elapsedRealtime));
		InvalidateDisplayTime();
	}

	private void InvalidateDisplayTime()
	{
		hasDisplayTimeCache = false;
	}

	/// <summary>
	/// Unspecified values are relabelled as UTC without any conversion; only Local values are
	/// shifted.
	/// </summary>
	private static DateTime NormalizeUtc(DateTime value)
	{
		if (value.Kind == DateTimeKind.Utc) return value;
		if (value.Kind == DateTimeKind.Local) return value.ToUniversalTime();
		return DateTime.SpecifyKind(value, DateTimeKind.Utc);
	}

	const float saveDuration = 60f;
	float saveTime = 60f;
	private const float checkSeconds = 1f;

    public WaitForSeconds wait1Sec = WaitCache.Seconds(1f);
	public long playTime;
	public enum TimeTrustState
	{
		Uninitialized,
		Refreshing,
		Trusted,
		Stale
	}
}
