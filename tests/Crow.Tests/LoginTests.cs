/*
 * Tests login through the Title scene. A start either signs in a guest, registers a session in the
 * database and leaves IS_SIGN_OUT at 0, or stops on a ban record. A ban signs out, shows the
 * reason with its markup neutralised and leaves no session or chart data. After a sign-out the
 * login choice appears: Google and Apple fail with their own messages, while the guest button
 * confirms and then loads the game. Helpers reopen Title with the terms already accepted and read
 * the message popup's private text through reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using Firebase.Auth;
using Firebase.Database;
using UnityEngine;
using UnityEngine.Headless;
using UnityEngine.UI;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Guest login, the session and the ban check after login; Google and Apple sign-in refused.</summary>
    public class LoginTests
    {
        static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        static DatabaseReference Root => FirebaseDatabase.DefaultInstance.RootReference;

        /// <summary>The Title scene in the current world, with the terms already accepted on this device.</summary>
        static void OpenTitle()
        {
            // Storing both acceptances lets Title skip the terms popup, so the first popup a test
            // sees comes from login itself.
            PlayerPrefs.SetInt("ACCEPT_TERMS", 1);
            PlayerPrefs.SetInt("ACCEPT_PRIVACY", 1);
            Crow.HotUpdate.HotUpdateEntry.Main();
            Engine.LoadScene("Title");
        }

        static PopupMessage ShownMessage()
        {
            PopupMessage message = Game.Find<PopupMessage>();
            // A message counts as shown only when its popup is active in the hierarchy and has
            // text. A hidden or emptied popup left over from an earlier message is not mistaken
            // for a new one.
            return message != null && message.gameObject.activeInHierarchy && !string.IsNullOrEmpty(MessageText(message)) ? message : null;
        }

        static string MessageText(PopupMessage message)
        {
            // messageText1 is private, so it is read through reflection with the instance binding
            // flags.
            return ((Text)typeof(PopupMessage).GetField("messageText1", Private).GetValue(message)).text;
        }

        [Fact]
        public void Login_TheStartSignsInAGuestAndRegistersItsSession()
        {
            Game.StartToTitle();

            FirebaseUser user = FirebaseAuth.DefaultInstance.CurrentUser;
            Assert.NotNull(user);
            Assert.Equal(user.UserId, Singleton<FirebaseAuthManager>.Instance.UserId);
            Assert.True(Singleton<BackendManager>.Instance.IsFreshAutoGuest);
            Assert.False(Singleton<FirebaseAuthManager>.Instance.IsBanned);
            // The default -1 tells an unset key from the 0 the login writes, so the assert proves
            // the key was actually written.
            Assert.Equal(0, PlayerPrefs.GetInt("IS_SIGN_OUT", -1));
            DataSnapshot session = Root.Child("sessions").Child(user.UserId).GetValueAsync().Result;
            Assert.False(string.IsNullOrEmpty(session.Child("sessionId").Value as string));
        }

        [Fact]
        public void Login_ABanRecordStopsTheLoginSignsOutAndShowsTheReason()
        {
            // A player who signed in on this device before, and was banned since.
            Game.NewWorld();
            FirebaseAuth.DefaultInstance.SignInAnonymouslyAsync().Wait();
            string uid = FirebaseAuth.DefaultInstance.CurrentUser.UserId;
            // The ban record is written under the user's uid before Title opens, so the login's
            // ban check finds it.
            Root.Child("bans").Child(uid).SetValueAsync(new Dictionary<string, object> { { "reason", "<b>cheating</b>" } }).Wait();

            OpenTitle();
            Game.RunUntil(() => ShownMessage() != null, 30);

            // The angle brackets come back as full-width characters, so the reason is shown as
            // plain text instead of being read as bold markup.
            Assert.Equal("＜b＞cheating＜/b＞", MessageText(ShownMessage()));
            Assert.Null(FirebaseAuth.DefaultInstance.CurrentUser);
            Assert.False(Singleton<BackendManager>.Instance.IsLoadComplete);
            Assert.Null(Singleton<DataManager>.Instance.ActiveChartGeneration);
            // No session was registered for the banned uid, and sign-out left no current user.
            Assert.False(Root.Child("sessions").Child(uid).GetValueAsync().Result.Exists);

            // Confirming the message leads back to the login choice, not into the game.
            ShownMessage().ClickYes();
            Game.RunUntil(() => Game.Find<PopupLogin>() != null, 5);
            Assert.False(Singleton<BackendManager>.Instance.IsLoadComplete);
        }

        [Fact]
        public void Login_GoogleAndAppleAreRefusedAndTheGuestButtonStillSignsIn()
        {
            // A player who signed out last time gets the login choice.
            Game.NewWorld();
            // The stored sign-out flag makes Title show the login choice instead of signing in
            // automatically.
            PlayerPrefs.SetInt("IS_SIGN_OUT", 1);
            OpenTitle();
            Game.RunUntil(() => Game.Find<PopupLogin>() != null, 30);

            Game.Find<PopupLogin>().ClickGoogle();
            Game.RunUntil(() => ShownMessage() != null, 10);
            // Each refused provider shows its own failure text and leaves no signed-in user;
            // ClickYes dismisses it so the next button can be tried.
            Assert.Equal(TextManager.Get("MainTitle/GoogleLoginFail/Desc"), MessageText(ShownMessage()));
            Assert.Null(FirebaseAuth.DefaultInstance.CurrentUser);
            ShownMessage().ClickYes();

            Game.Find<PopupLogin>().ClickApple();
            Game.RunUntil(() => ShownMessage() != null, 10);
            Assert.Equal(TextManager.Get("MainTitle/AppleLoginFail/Desc"), MessageText(ShownMessage()));
            Assert.Null(FirebaseAuth.DefaultInstance.CurrentUser);
            ShownMessage().ClickYes();

            Game.Find<PopupLogin>().ClickGuest();
            Game.RunUntil(() => ShownMessage() != null, 10);
            // The guest button first asks for confirmation; only ClickYes starts the sign-in and
            // the backend load.
            Assert.Equal(TextManager.Get("MainTitle/LoginCheck/Desc"), MessageText(ShownMessage()));
            ShownMessage().ClickYes();
            Game.RunUntil(() => Singleton<BackendManager>.Instance.IsLoadComplete, 30);
            Assert.NotNull(FirebaseAuth.DefaultInstance.CurrentUser);
            // A successful guest sign-in resets the sign-out flag to 0.
            Assert.Equal(0, PlayerPrefs.GetInt("IS_SIGN_OUT", -1));
        }
    }
}
