/*
 * Schedules and clears local notifications through the iOS notification center. There are three
 * kinds: a return reminder at the next local noon, a reminder when the offline reward is full, and
 * a scout-return reminder. ScheduleNoti clears the away reminders and refreshes the scout reminder
 * first, then schedules the noon and offline-reward notices only when day push is on. Times come
 * from LocalNotificationSchedule and text comes from TextManager. A PlayerPrefs flag makes a
 * blanket removal of every scheduled notification happen once, before any removal by id. Each
 * schedule turns its target time into a delay from now and replaces any pending request that has
 * the same id.
 */
using Unity.Notifications.iOS;
using System;
using UnityEngine;

/// <summary>
/// Handles scheduling of local notifications.
/// </summary>
public class LocalNotificationManager : Singleton<LocalNotificationManager>
{
    private const string AndroidChannelId = "crow_channel0";
    private const string ReturnNotificationId = "return_next_local_noon";
    private const string ReturnNotificationTitleKey = "Push/Return/Title";
    private const string ReturnNotificationTextKey = "Push/Return/Desc";
    private const string OfflineRewardNotificationId = "offline_reward_full";
    private const string OfflineRewardNotificationTitleKey = "Push/OfflineReward/Full/Title";
    private const string OfflineRewardNotificationTextKey = "Push/OfflineReward/Full/Desc";
    /// <summary>
    /// Once this flag is 1, the blanket removal in CleanupLegacyNotificationsOnce never runs again.
    /// </summary>
    private const string NotificationIdMigrationPrefsKey = "LOCAL_NOTIFICATION_IDS_V2_MIGRATED";
    private const int ReturnNotificationAndroidId = 10001;
    private const int OfflineRewardNotificationAndroidId = 10002;
    private const int ScoutReturnAndroidId = 10003;
    private const string ScoutReturnId = "scout_return";

    void Start()
    {
    }


    public void CancelAwayReminders()
    {
        // On the run that does the blanket removal, the removals by id are skipped, and delivered
        // notifications are left in place for that run.
        if (CleanupLegacyNotificationsOnce())
            return;

        iOSNotificationCenter.RemoveScheduledNotification(ReturnNotificationId);
        iOSNotificationCenter.RemoveScheduledNotification(OfflineRewardNotificationId);
        iOSNotificationCenter.RemoveDeliveredNotification(ReturnNotificationId);
        iOSNotificationCenter.RemoveDeliveredNotification(OfflineRewardNotificationId);
    }

    /// <summary>
    /// Returns true only on the call that actually performed the cleanup.
    /// </summary>
    private static bool CleanupLegacyNotificationsOnce()
    {
        if (PlayerPrefs.GetInt(NotificationIdMigrationPrefsKey, 0) == 1)
            return false;

        iOSNotificationCenter.RemoveAllScheduledNotifications();

        PlayerPrefs.SetInt(NotificationIdMigrationPrefsKey, 1);
        // Save writes the flag to disk right away instead of waiting for the next automatic save.
        PlayerPrefs.Save();
        return true;
    }

    public void SimpleNotification(string id, int androidId, string title, string text, DateTime fireTime)
    {
        if (!Singleton<TextManager>.Instance.IsInit)
            return;

        // Times less than one second ahead are dropped. ScheduleLocalizedNotification checks the
        // same one-second floor again, in UTC.
        if (fireTime <= DateTime.Now.AddSeconds(1))
        {
            return;
        }

        var localizedTitle = TextManager.Get(title);
        var localizedText = TextManager.Get(text);
        // A result equal to its key is treated as a missing translation. For example, if
        // "Push/Return/Title" comes back unchanged, nothing is scheduled.
        if (localizedTitle == title || localizedText == text)
        {
            Debug.LogWarning($"SimpleNotification skipped: missing localized text ({title}, {text}).");
            return;
        }

        ScheduleLocalizedNotification(id, androidId, localizedTitle, localizedText, fireTime);
    }

    /// <summary>
    /// Schedules the notification with a one-shot time interval trigger.
    /// </summary>
    private static void ScheduleLocalizedNotification(string id, int androidId, string localizedTitle, string localizedText, DateTime fireTime)
    {
        // The delay is computed in UTC so local offsets cancel out. For example, a fire time of
        // 12:00 local at 11:58 local gives 120 s.
        TimeSpan fireSpan = fireTime.ToUniversalTime() - DateTime.UtcNow;
        if (fireSpan.TotalSeconds < 1)
            return;

        var notification = new iOSNotification(id)
        {
            Title = localizedTitle,
            Body = localizedText,
        };

        notification.Trigger = new iOSNotificationTimeIntervalTrigger
        {
            Repeats = false,
            TimeInterval = fireSpan
        };

        // Removing first makes the new request take the place of any pending one with this id.
        iOSNotificationCenter.RemoveScheduledNotification(id);
        iOSNotificationCenter.ScheduleNotification(notification);
    }

    public void ScheduleNoti()
    {
        // Because clearing comes first, turning day push off leaves no return or offline-reward
        // notices pending.
        CancelAwayReminders();
        RefreshScoutNotification();

        // The scout reminder was refreshed before this check. When day push is off,
        // RefreshScoutNotification cancels it through a null return time.
        if (!Singleton<OptionManager>.Instance.Get(OptionManager.Type.DAY_PUSH))
        {
            Debug.Log("ScheduleNoti skipped: day push is disabled.");
            return;
        }

        var localNow = DateTime.Now;
        var returnTime = LocalNotificationSchedule.CalculateNextLocalNoon(localNow);
        Debug.Log($"ScheduleNoti next local noon: {returnTime:O}");
        SimpleNotification(ReturnNotificationId, ReturnNotificationAndroidId,
            ReturnNotificationTitleKey, ReturnNotificationTextKey, returnTime);

        ScheduleOfflineRewardNotification(localNow);
    }

    internal static void CancelScoutNotification()
    {
        try
        {
            iOSNotificationCenter.RemoveScheduledNotification(ScoutReturnId);
            iOSNotificationCenter.RemoveDeliveredNotification(ScoutReturnId);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"Could not clear scout notification: {ex.Message}");
        }
    }

    internal static void RefreshScoutNotification()
    {
        if (!Singleton<OptionManager>.HasInstance)
            return;

        var dayPush = Singleton<OptionManager>.Instance.Get(OptionManager.Type.DAY_PUSH);
        var patrol = FirstScout.CurrentProgress;
        // With day push on and no patrol, this returns without cancelling, so any existing scout
        // reminder stays. With day push off, the code continues so that the null result below
        // cancels it.
        if (dayPush && patrol == null)
            return;

        var returnTime = LocalNotificationSchedule.ScoutReturnTime(
            patrol,
            dayPush,
            Singleton<OptionManager>.Instance.Get(OptionManager.Type.NIGHT_PUSH),
            DateTime.Now);
        // Null covers day push off, an idle patrol, a battle in progress, an invalid ready time,
        // and a time that has already passed.
        if (!returnTime.HasValue)
        {
            CancelScoutNotification();
            return;
        }

        // Localization may not have finished loading yet.
        if (!Singleton<TextManager>.HasInstance || !Singleton<TextManager>.Instance.IsInit)
            return;

        try
        {
            // The one-time cleanup runs before scheduling, so a first-run blanket removal cannot
            // wipe the scout reminder that is about to be scheduled.
            CleanupLegacyNotificationsOnce();
            ScheduleLocalizedNotification(ScoutReturnId, ScoutReturnAndroidId,
                FirstScoutCopy.Title, FirstScoutCopy.ReturnNotificationBody, returnTime.Value);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"Could not schedule scout notification: {ex.Message}");
        }
    }

    /// <summary>
    /// Schedule push for when OfflineDuration reaches OfflineReward_Gain_Max_Time.
    /// Only if player hasn't opened the game for that long.
    /// </summary>
    private void ScheduleOfflineRewardNotification(DateTime localNow)
    {
        // Don't notify if BackendManager isn't loaded (periodData not available)
        if (!BackendManager.HasInstance || !BackendManager.Instance.IsLoadComplete)
            return;
        if (!DataManager.HasInstance)
            return;
        if (DataManager.Instance.IsHardLockedContents(Chart.ContentsCategory.OfflineReward, Chart.ContentsSubCategory.Main))
            return;
        if (!DataManager.Instance.IsContentsUnlockedWithParent(Chart.ContentsCategory.OfflineReward, Chart.ContentsSubCategory.Main))
            return;

        var periodData = DataManager.Instance.GetTable<User.PeriodData>("PeriodicData");
        if (periodData == null)
            return;

        int maxDuration = (int)DataManager.Instance.GetConstValue("OfflineReward_Gain_Max_Time");
        // For example, a maximum of 28800 with an OfflineDuration of 3600 gives 25200 s, so the
        // notice fires 7 hours from now.
        int secondsUntilFull = LocalNotificationSchedule.CalculateOfflineRewardSecondsUntilFull(
            periodData.OfflineDuration, maxDuration);
        if (secondsUntilFull <= 0)
            return;

        DateTime fireTime = localNow.AddSeconds(secondsUntilFull);
        // Without night consent, a time from 21:00 to 07:59 is moved to 08:00.
        DateTime adjustedFireTime = LocalNotificationSchedule.AdjustForNightConsent(
            fireTime, Singleton<OptionManager>.Instance.Get(OptionManager.Type.NIGHT_PUSH));
        if (adjustedFireTime != fireTime)
        {
            Debug.Log("ScheduleNoti offline reward delayed for night consent: " +
                      $"{fireTime:O} -> {adjustedFireTime:O}");
            fireTime = adjustedFireTime;
        }

        Debug.Log($"ScheduleNoti offline reward full: {fireTime:O}");
        SimpleNotification(OfflineRewardNotificationId, OfflineRewardNotificationAndroidId,
            OfflineRewardNotificationTitleKey, OfflineRewardNotificationTextKey, fireTime);
    }
}
