/*
 * Exercises the startup gate that runs before login. Each test writes appConfig.json into a temp
 * folder, points the config host entry in Settings.Hosts at that folder, and opens the Title
 * scene. It then waits for a popup and reads that popup's private fields by reflection. The cases
 * are a forced update, maintenance with a permit the server does not admit, an unusable config
 * that is retried and then reloaded, version comparison and gate-field type checks in isolation,
 * and a minimum version raised in the database after startup. The host entry is restored in a
 * finally block, so the temp folder never leaks into later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Firebase.Auth;
using Firebase.Database;
using UnityEngine;
using UnityEngine.Headless;
using UnityEngine.UI;
using Xunit;

namespace Crow.Tests
{
    /// <summary>The app config, the minimum-version gate and the maintenance gate before login.</summary>
    public class ConfigTests
    {
        static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>A new world whose appConfig.json is served from a temp folder for the body of the test.</summary>
        static void WithConfig(string json, Action body)
        {
            Game.NewWorld();
            WithConfigInThisWorld(json, body);
        }

        /// <summary>Serves appConfig.json from a temp folder for the body, then puts the player's folder back.</summary>
        static void WithConfigInThisWorld(string json, Action body)
        {
            // Keeps the shipped host value so the finally block can restore it even when the body
            // throws an assertion failure.
            string shipped = Settings.Hosts["config-db.example"];
            // The folder sits beside persistentDataPath and takes its name plus "-config", so
            // ".../Data" gives ".../Data-config". It is created or reused and the file is
            // overwritten each time, never deleted.
            string folder = Path.Combine(Application.persistentDataPath, "..", Path.GetFileName(Application.persistentDataPath) + "-config");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "appConfig.json"), json);
            Settings.Hosts["config-db.example"] = folder;
            try
            {
                body();
            }
            finally
            {
                Settings.Hosts["config-db.example"] = shipped;
            }
        }

        static void ServeConfig(string json)
        {
            // Writes into whatever folder the host entry currently names, so it only targets the
            // temp folder when called inside a WithConfig body.
            File.WriteAllText(Path.Combine(Settings.Hosts["config-db.example"], "appConfig.json"), json);
        }

        static void OpenTitle()
        {
            Crow.HotUpdate.HotUpdateEntry.Main();
            Engine.LoadScene("Title");
        }

        static T Field<T>(object target, string name)
        {
            // Reads a non-public instance field by name. A misspelled name makes GetField return
            // null, and the cast line then throws, which fails the test.
            return (T)target.GetType().GetField(name, Private).GetValue(target);
        }

        [Fact]
        public void Config_ANewerMinimumVersionStopsTheStartAtTheForcedUpdatePopup()
        {
            // The test expects the running app version to be below the 9.0.0 iOS minimum, which is
            // why IsMinimumVersionSatisfied is asserted false.
            WithConfig("{\"minVersion\":{\"ios\":\"9.0.0\"},\"serverStatus\":{\"isOnline\":true}}", () =>
            {
                OpenTitle();
                Game.RunUntil(() => Game.Find<PopupAppUpdate>() != null, 30);
                PopupAppUpdate popup = Game.Find<PopupAppUpdate>();

                Assert.True(AppRuntimeConfig.IsLoaded);
                Assert.False(AppRuntimeConfig.IsMinimumVersionSatisfied);
                Assert.True(Field<GameObject>(popup, "updateObj").activeSelf);
                Assert.False(Field<GameObject>(popup, "mainObj").activeSelf);
                Assert.EndsWith("9.0.0", Field<Text>(popup, "updateText").text);

                // A forced update cannot be dismissed, and the start goes no further: no terms, no login.
                popup.ClickCancel();
                // Pumps frames for one second with a condition that never holds. This gives any
                // reaction to the cancel time to happen before the checks.
                Engine.RunUntil(() => false, 1);
                Assert.True(popup.gameObject.activeInHierarchy);
                Assert.Null(Game.Find<PopupTerms>());
                Assert.Null(FirebaseAuth.DefaultInstance.CurrentUser);
            });
        }

        [Fact]
        public void Config_MaintenanceStopsTheStartAndAPermitTheServerCannotVerifyKeepsItStopped()
        {
            // The maintenance window starts at a fixed UTC moment in milliseconds and ends 7200000
            // ms, or two hours, later. The popup's time text is expected to show this range joined
            // by "~".
            long start = new DateTimeOffset(2030, 1, 2, 3, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
            WithConfig("{\"minVersion\":{\"ios\":\"1.0.0\"},\"serverStatus\":{\"isOnline\":false,\"maintenanceRevision\":3," +
                "\"maintenanceStartUtc\":" + start + ",\"maintenanceEndUtc\":" + (start + 7200000) + "}}", () =>
            {
                // A player signed in before, holding a maintenance permit.
                FirebaseAuth.DefaultInstance.SignInAnonymouslyAsync().Wait();
                PlayerPrefs.SetString("Crow.MaintenanceAccess.Permit", "permit-from-the-studio");
                OpenTitle();
                Game.RunUntil(() => Game.Find<PopupAppUpdate>() != null, 30);
                PopupAppUpdate popup = Game.Find<PopupAppUpdate>();

                Assert.False(AppRuntimeConfig.IsServerOnline);
                Assert.Equal(3, AppRuntimeConfig.MaintenanceRevision);
                Assert.True(Field<GameObject>(popup, "mainObj").activeSelf);
                Assert.False(Field<GameObject>(popup, "updateObj").activeSelf);
                Assert.Contains("~", Field<Text>(popup, "mainTimeText").text);

                // Confirm asks the server (verifyMaintenanceAccess) to admit the permit; the server cannot, so the
                // popup stays, the app quits, and the start never reaches the terms.
                popup.ClickConfirm();
                // The expected outcome is a quit request, not a closed popup. The popup is checked
                // as still active afterwards.
                Game.RunUntil(() => Engine.QuitRequested, 10);
                Assert.True(popup.gameObject.activeInHierarchy);
                Assert.Null(Game.Find<PopupTerms>());
                // Revision 3 is the maintenanceRevision served in this config; the refused permit
                // leaves no session bound to it.
                Assert.False(MaintenanceAccessSession.IsBoundToRevision(3));
            });
        }

        [Fact]
        public void Config_AnUnusableConfigIsRetriedThenOfferedAgainUntilItLoads()
        {
            // Here the iOS minimum is the number 1.2 rather than a string, which the gate check
            // rejects (see the matching case below), so every load attempt fails.
            WithConfig("{\"minVersion\":{\"ios\":1.2},\"serverStatus\":{\"isOnline\":true}}", () =>
            {
                // A failed load keeps the previous minimum-version result, which in a new process is "satisfied".
                typeof(AppRuntimeConfig).GetProperty("IsMinimumVersionSatisfied").SetValue(null, true);
                OpenTitle();
                // Three attempts, then the retry message.
                Game.RunUntil(() => Game.Find<PopupMessage>() != null &&
                    Field<Text>(Game.Find<PopupMessage>(), "messageText1").text == TextManager.Get("Popup/SystemMsg/Network_Error/Desc"), 30);
                // Resolved but not loaded: the attempts have finished, but none produced a usable
                // config, and the start waits at the retry message.
                Assert.True(AppRuntimeConfig.IsResolved);
                Assert.False(AppRuntimeConfig.IsLoaded);
                Assert.Null(Game.Find<PopupTerms>());

                // Swaps in a valid config in the same folder, so the retry triggered by ClickYes
                // reads it and the start continues to the terms popup.
                ServeConfig("{\"minVersion\":{\"ios\":\"1.0.0\"},\"serverStatus\":{\"isOnline\":true}}");
                Game.Find<PopupMessage>().ClickYes();
                Game.RunUntil(() => Game.Find<PopupTerms>() != null, 30);
                Assert.True(AppRuntimeConfig.IsLoaded);
            });
        }

        [Fact]
        public void AppConfig_VersionsCompareByNumberAndTheGateFieldsMustHaveTheirTypes()
        {
            // Turns the try-pattern into three states: true or false when both versions parse, and
            // null when TryIsVersionAtLeast fails.
            Func<string, string, bool?> atLeast = (current, minimum) =>
                AppRuntimeConfig.TryIsVersionAtLeast(current, minimum, out bool ok) ? ok : (bool?)null;
            // Parts compare as numbers, not text: 10 > 9 makes "1.10.0" newer than "1.9.9". "1.2"
            // equals "1.2.0", so a missing part counts as zero.
            Assert.True(atLeast("1.10.0", "1.9.9"));
            Assert.True(atLeast("1.2", "1.2.0"));
            Assert.False(atLeast("1.2.0", "1.2.1"));
            // An empty minimum is satisfied. A suffix like "-beta", five parts, or a leading "+"
            // makes parsing fail and yields null.
            Assert.True(atLeast("1.0.0", ""));
            Assert.Null(atLeast("1.0.0", "1.0-beta"));
            Assert.Null(atLeast("1.0.0", "1.0.0.0.1"));
            Assert.Null(atLeast("1.0.0", "+1.0"));

            // The gate needs minVersion for the named platform as a string and
            // serverStatus.isOnline as a boolean. A numeric version, a string "true", a missing
            // platform key or truncated JSON each fail.
            Assert.True(AppRuntimeConfig.HasRequiredStartupGateConfig("{\"minVersion\":{\"ios\":\"1.0.0\"},\"serverStatus\":{\"isOnline\":false}}", "ios"));
            Assert.False(AppRuntimeConfig.HasRequiredStartupGateConfig("{\"minVersion\":{\"ios\":1.0},\"serverStatus\":{\"isOnline\":true}}", "ios"));
            Assert.False(AppRuntimeConfig.HasRequiredStartupGateConfig("{\"minVersion\":{\"ios\":\"1.0.0\"},\"serverStatus\":{\"isOnline\":\"true\"}}", "ios"));
            Assert.False(AppRuntimeConfig.HasRequiredStartupGateConfig("{\"minVersion\":{\"android\":\"1.0.0\"},\"serverStatus\":{\"isOnline\":true}}", "ios"));
            Assert.False(AppRuntimeConfig.HasRequiredStartupGateConfig("{\"minVersion\":{\"ios\":\"1.0.0\"}", "ios"));
        }

        [Fact]
        public void Config_ARaisedMinimumVersionInTheDatabaseSendsAStartedPlayerBackToTheUpdatePopup()
        {
            // Unlike the other tests, the game is started to the Title first and the config is
            // served afterwards in the same world. This checks the reaction after startup rather
            // than at launch.
            Game.StartToTitle();
            WithConfigInThisWorld("{\"minVersion\":{\"ios\":\"9.0.0\"},\"serverStatus\":{\"isOnline\":true}}", () =>
            {
                // Raising minVersion under appConfig in the database should bring back the update
                // popup. The player stays signed in, and loading is stopped before it completes.
                FirebaseDatabase.DefaultInstance.RootReference.Child("appConfig").Child("minVersion")
                    .SetValueAsync(new Dictionary<string, object> { { "ios", "9.0.0" } }).Wait();
                Game.RunUntil(() => Game.Find<PopupAppUpdate>() != null, 30);
                Assert.False(AppRuntimeConfig.IsMinimumVersionSatisfied);
                Assert.False(Singleton<BackendManager>.Instance.IsLoadComplete);
                Assert.NotNull(FirebaseAuth.DefaultInstance.CurrentUser);
            });
        }
    }
}
