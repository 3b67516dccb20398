/*
 * Checks that options are written to PlayerPrefs and applied, and that local reminders are
 * scheduled in the iOS notification centre or cleared by the day-push option. It also checks that
 * locale and graphics tier changes take effect, and that the option popup's handlers store the
 * same values and its leave button ends at the login. The schedule helpers are tested for the
 * times they return. Scheduled copies the notification centre's non-public static list, and Field
 * reads non-public instance fields, so assertions see state the screens keep to themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Notifications.iOS;
using UnityEngine;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Options, language, graphics tier and local notifications.</summary>
    public class OptionTests
    {
        /// <summary>What the iOS notification centre holds now.</summary>
        static List<iOSNotification> Scheduled()
        {
            var list = (List<iOSNotification>)typeof(iOSNotificationCenter)
                .GetField("scheduled", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Copied under a lock on the list, so the caller holds a snapshot that later
            // scheduling cannot change.
            lock (list) return list.ToList();
        }

        [Fact]
        public void Options_AreKeptOnTheDeviceAndDayPushSchedulesTheAwayReminders()
        {
            Game.StartToTitle();
            OptionManager options = Singleton<OptionManager>.Instance;
            // A new player gets the defaults; accepting all terms turned day push on.
            Assert.True(options.Get(OptionManager.Type.SHOW_DAMAGE));
            Assert.True(options.Get(OptionManager.Type.DAY_PUSH));
            Assert.Equal(2, options.GetNum(OptionManager.Type.CAM_ZOOM));

            options.Set(OptionManager.Type.SHOW_DAMAGE, false);
            options.Set(OptionManager.Type.BGM, 0.25f);
            options.Set(OptionManager.Type.CAM_ZOOM, 3);
            Assert.False(options.Get(OptionManager.Type.SHOW_DAMAGE));
            // Each option reaches PlayerPrefs as soon as it is set. Bools are kept as ints 0 or 1
            // under an OPTION_ key, while the BGM volume set here is a float under plain BGM.
            Assert.Equal(0, PlayerPrefs.GetInt("OPTION_SHOW_DAMAGE"));
            Assert.Equal(0.25f, PlayerPrefs.GetFloat("BGM"));
            Assert.Equal(3, PlayerPrefs.GetInt("OPTION_CAM_ZOOM"));

            Singleton<LocalNotificationManager>.Instance.ScheduleNoti();
            // Exactly one noon reminder exists, and its title is the localized text rather than
            // the key.
            iOSNotification noon = Scheduled().Single(n => n.Identifier == "return_next_local_noon");
            Assert.Equal(TextManager.Get("Push/Return/Title"), noon.Title);
            Assert.NotEqual("Push/Return/Title", noon.Title);
            // Noon of the next local day from now; at 09:00 that is 27 hours away, as
            // CalculateNextLocalNoon gives below.
            TimeSpan untilNoon = DateTime.Now.Date.AddDays(1).AddHours(12) - DateTime.Now;
            // The interval may be up to a minute short of, or a second over, the gap measured
            // here.
            Assert.InRange(((iOSNotificationTimeIntervalTrigger)noon.Trigger).TimeInterval.TotalSeconds,
                untilNoon.TotalSeconds - 60, untilNoon.TotalSeconds + 1);

            // Day push off: the next schedule clears the reminders and sets none.
            options.Set(OptionManager.Type.DAY_PUSH, false);
            Assert.Equal(0, PlayerPrefs.GetInt("PUSH_DAY"));
            Singleton<LocalNotificationManager>.Instance.ScheduleNoti();
            // Neither the noon reminder nor the offline-reward-full reminder is left after
            // rescheduling.
            Assert.DoesNotContain(Scheduled(), n => n.Identifier == "return_next_local_noon" || n.Identifier == "offline_reward_full");
        }

        [Fact]
        public void Options_LanguageAndGraphicsTierAreStoredAndApplied()
        {
            Game.StartToTitle();
            TextManager text = Singleton<TextManager>.Instance;
            // A locale change lands a little later, so each one is awaited by polling a known
            // string.
            text.ChangeLocale(Locale.EN);
            Game.RunUntil(() => TextManager.Get("Push/Return/Title") == "Come back", 10);
            text.ChangeLocale(Locale.KOR);
            Game.RunUntil(() => TextManager.Get("Push/Return/Title") == "돌아와요", 10);
            Assert.Equal((int)Locale.KOR, PlayerPrefs.GetInt("LOCALE"));
            // A translation left empty falls back to English.
            text.ChangeLocale(Locale.JP);
            Game.RunUntil(() => TextManager.Get("Push/Return/Title") == "Come back", 10);

            GraphicsQuality.SetTierByUser(GraphicsQuality.Tier.Low);
            Assert.True(GraphicsQuality.IsUserChosen);
            // Choosing Low marks the tier as the user's and sets 30 frames a second; High then
            // sets 40.
            Assert.Equal(30, Application.targetFrameRate);
            GraphicsQuality.SetTierByUser(GraphicsQuality.Tier.High);
            Assert.Equal(40, Application.targetFrameRate);
            GraphicsQuality.SetIdle(true);
            // Idle drops the rate to 30 even at High.
            Assert.Equal(30, Application.targetFrameRate);
            GraphicsQuality.SetIdle(false);
            PlayerPrefs.SetInt("GraphicsQuality.Tier", (int)GraphicsQuality.Tier.Low);
            // Initialize reads the tier back from PlayerPrefs; Low gives a render scale of 0.75.
            GraphicsQuality.Initialize();
            Assert.Equal(GraphicsQuality.Tier.Low, GraphicsQuality.Current);
            Assert.Equal(0.75f, GraphicsQuality.RenderScale);
        }

        static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        [Fact]
        public void Options_TheOptionScreenKeepsTheUsersChoicesAndLeaveReachesTheTitleLogin()
        {
            Game.StartToMain();
            Singleton<UIManager>.Instance.ClickOption();
            Game.RunUntil(() => Game.Find<PopupOption>() != null, 10);
            PopupOption popup = Game.Find<PopupOption>();
            Assert.False(Field<ToggleButton>(popup, "bgmToggle").isOn);
            Assert.True(Field<ToggleButton>(popup, "nightPushToggle").isOn);

            popup.ClickLocale(Locale.KOR);
            popup.ClickTier(GraphicsQuality.Tier.Low);
            popup.ClickBgm(true);
            popup.ClickPushDay(false);
            OptionCameraZoomList zooms = Field<OptionCameraZoomList>(popup, "cameraZoomList");
            // Array.Find returns null if no row has zoom 4, and the click then throws.
            Array.Find(zooms.GetComponentsInChildren<OptionCameraZoomListItem>(), row => row.GetData().zoom == 4).ClickItem();
            Assert.Equal((int)Locale.KOR, PlayerPrefs.GetInt("LOCALE"));
            Assert.Equal(30, Application.targetFrameRate);
            // ClickBgm stores 1 under OPTION_BGM, a different key from the BGM volume float set in
            // the first test.
            Assert.Equal(1, PlayerPrefs.GetInt("OPTION_BGM"));
            // Day push off takes night push with it, as on the terms popup.
            Assert.Equal(0, PlayerPrefs.GetInt("PUSH_NIGHT"));
            Assert.Equal(4, PlayerPrefs.GetInt("OPTION_CAM_ZOOM"));
            Assert.True(Field<ToggleButton>(popup, "bgmToggle").isOn);
            Assert.False(Field<ToggleButton>(popup, "nightPushToggle").isOn);
            Assert.Equal(3, zooms.currentIdx);

            // No Google sign-in here: the refused link is told in a message.
            PopupMessage message = Field<PopupMessage>(Singleton<PopupManager>.Instance, "messageObj");
            popup.ClickLink(AccountLinkManager.SocialProvider.Google);
            Game.RunUntil(() => message.gameObject.activeSelf, 20);
            message.ClickYes();

            // Leave: the account is deleted, and the message's OK goes to the Title, which asks for a login.
            popup.ClickLeave();
            // The wait needs both the message and no current Firebase user, which shows the
            // account is gone.
            Game.RunUntil(() => message.gameObject.activeSelf && Firebase.Auth.FirebaseAuth.DefaultInstance.CurrentUser == null, 20);
            message.ClickYes();
            Game.RunUntil(() => Game.Find<PopupLogin>() != null, 30);
        }

        [Fact]
        public void Options_NotificationTimesFollowNoonNightConsentAndTheOfflineCap()
        {
            var monday9 = new DateTime(2025, 1, 6, 9, 0, 0);
            // At 09:00 the result is noon of the next day, not noon of the same day.
            Assert.Equal(new DateTime(2025, 1, 7, 12, 0, 0), LocalNotificationSchedule.CalculateNextLocalNoon(monday9));
            // Without night consent, 03:00 moves to 08:00 the same day and 23:30 moves to 08:00
            // the next day.
            Assert.Equal(new DateTime(2025, 1, 6, 8, 0, 0), LocalNotificationSchedule.AdjustForNightConsent(new DateTime(2025, 1, 6, 3, 0, 0), false));
            Assert.Equal(new DateTime(2025, 1, 7, 8, 0, 0), LocalNotificationSchedule.AdjustForNightConsent(new DateTime(2025, 1, 6, 23, 30, 0), false));
            // With consent, 23:30 stays; without it, 20:59 stays too.
            Assert.Equal(new DateTime(2025, 1, 6, 23, 30, 0), LocalNotificationSchedule.AdjustForNightConsent(new DateTime(2025, 1, 6, 23, 30, 0), true));
            Assert.Equal(new DateTime(2025, 1, 6, 20, 59, 0), LocalNotificationSchedule.AdjustForNightConsent(new DateTime(2025, 1, 6, 20, 59, 0), false));
            // The 28800 cap less 3000 leaves 25800.
            Assert.Equal(25800, LocalNotificationSchedule.CalculateOfflineRewardSecondsUntilFull(3000, 28800));
            // A negative count is taken as 0, so the whole cap remains; past the cap, or with a
            // cap of 0, nothing remains.
            Assert.Equal(28800, LocalNotificationSchedule.CalculateOfflineRewardSecondsUntilFull(-5, 28800));
            Assert.Equal(0, LocalNotificationSchedule.CalculateOfflineRewardSecondsUntilFull(30000, 28800));
            Assert.Equal(0, LocalNotificationSchedule.CalculateOfflineRewardSecondsUntilFull(0, 0));
        }
    }
}
