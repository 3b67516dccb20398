/*
 * These tests drive the game headlessly through the Game helpers. Each test starts from
 * Game.StartToTitle and acts through popups and managers. Because the work is asynchronous, every
 * step polls with Game.RunUntil until it settles, then asserts on in-game state and on the
 * Firebase Realtime Database. Private popup fields are read by reflection. Game.KillAndStartAgain
 * restarts the game to show that changes outlast a restart.
 */
using System;
using System.Reflection;
using Firebase.Auth;
using Firebase.Database;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Nickname, account link, log out and delete account.</summary>
    public class AccountTests
    {
        /// <summary>
        /// Field reads a non-public instance field by name. A field that has been renamed makes
        /// GetField return null, so the test throws NullReferenceException; a wrong T throws
        /// InvalidCastException on the cast.
        /// </summary>
        static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        [Fact]
        public void Account_NicknameIsCheckedThenChangedAndKeptAfterARestart()
        {
            Game.StartToTitle();
            // The nicknames node maps a name to its owner's uid. Giving Taken1 to someone else
            // makes that name count as already taken.
            FirebaseDatabase.DefaultInstance.RootReference.Child("nicknames").Child("Taken1").SetValueAsync("someone-else").Wait();
            // Mileage is topped up before the balance is read, so later checks compare against the
            // balance after the top-up.
            DataManager.Instance.ChargeCost(Chart.CostType.Mileage, 100);
            double mileage = DataManager.Instance.GetCurrentCost(Chart.CostType.Mileage);

            PopupNickname popup = null;
            // The popup opens asynchronously, so it can only be used once the callback has stored
            // it. This test passes false; the next test passes true and expects no charge.
            Singleton<PopupManager>.Instance.Open<PopupNickname>(p => { p.SetData(false); popup = p; });
            Game.RunUntil(() => popup != null, 10);
            InputField input = Field<InputField>(popup, "inputField");
            Text error = Field<Text>(popup, "errorText");
            // submit clears errorText first so the wait ends only on this attempt's message. If a
            // rejection gave the same text as the previous one, it would not be noticed otherwise.
            Func<string, string> submit = name =>
            {
                error.text = "";
                input.text = name;
                popup.ClickChangeNick();
                Game.RunUntil(() => error.text != "", 10);
                return error.text;
            };

            // The four rejections are a name with padding spaces, a name with an inner space, a
            // name with a forbidden word inside it, and the name seeded as taken. Each one is
            // matched against its localized text key.
            Assert.Equal(TextManager.Get("MainTitle/NickName/Unavailable/Desc/Text_Limit"), submit(" a "));
            Assert.Equal(TextManager.Get("MainTitle/NickName/Unavailable/Desc/Null"), submit("my name"));
            Assert.Equal(TextManager.Get("MainTitle/NickName/Unavailable/Desc/ForbiddenWord"), submit("xBadWordx"));
            Assert.Equal(TextManager.Get("MainTitle/NickName/Unavailable/Desc/Already_Exists"), submit("Taken1"));
            // No rejected attempt may spend mileage.
            Assert.Equal(mileage, DataManager.Instance.GetCurrentCost(Chart.CostType.Mileage));

            // A free name is paid for and taken by changeNickname; it is the player's name after a restart.
            string uid = FirebaseAuthManager.Instance.UserId;
            error.text = "";
            input.text = "Hero1";
            popup.ClickChangeNick();
            // A successful change shows no error text, so success is detected by the backend
            // nickname changing and the popup closing.
            Game.RunUntil(() => BackendManager.Instance.nickName == "Hero1" && !popup.gameObject.activeSelf, 10);
            Assert.Equal("", error.text);
            // The balance must drop by exactly Nickname_Change_Price from the captured value. For
            // example, a balance of 100 with a price of 30 must end at 70.
            Assert.Equal(mileage - DataManager.Instance.GetConstValue("Nickname_Change_Price"), DataManager.Instance.GetCurrentCost(Chart.CostType.Mileage));
            Assert.Equal(uid, FirebaseDatabase.DefaultInstance.RootReference.Child("nicknames").Child("Hero1").GetValueAsync().Result.Value);
            // After the restart, the same uid and the name Hero1 must come back from stored data
            // once loading completes.
            Game.KillAndStartAgain();
            Game.RunUntil(() => Singleton<BackendManager>.Instance.IsLoadComplete);
            Assert.Equal(uid, FirebaseAuthManager.Instance.UserId);
            Assert.Equal("Hero1", BackendManager.Instance.nickName);
        }

        [Fact]
        public void Account_NicknameCreationAfterAChangeIsNotCharged()
        {
            Game.StartToTitle();
            DataManager.Instance.ChargeCost(Chart.CostType.Mileage, 100);
            double mileage = DataManager.Instance.GetCurrentCost(Chart.CostType.Mileage);

            // The change popup is closed unused; the pooled popup is then opened to create a name.
            PopupNickname popup = null;
            Singleton<PopupManager>.Instance.Open<PopupNickname>(p => { p.SetData(false); popup = p; });
            Game.RunUntil(() => popup != null, 10);
            // The popup is closed and then reopened in creation mode, to show that the earlier
            // change mode leaves no charge behind.
            popup.Close();
            popup = null;
            Singleton<PopupManager>.Instance.Open<PopupNickname>(p => { p.SetData(true); popup = p; });
            Game.RunUntil(() => popup != null, 10);
            Field<InputField>(popup, "inputField").text = "Hero2";
            popup.ClickChangeNick();
            Game.RunUntil(() => BackendManager.Instance.nickName == "Hero2" && !popup.gameObject.activeSelf, 10);
            Assert.Equal(mileage, DataManager.Instance.GetCurrentCost(Chart.CostType.Mileage));
        }

        [Fact]
        public void Account_LinkIsRefusedAndLogOutSavesAndSignsOut()
        {
            Game.StartToTitle();
            string uid = FirebaseAuthManager.Instance.UserId;
            string failed = null;
            AccountLinkManager.Instance.onLinkFailed += message => failed = message;
            AccountLinkManager.Instance.LinkToSocial(AccountLinkManager.SocialProvider.Google);
            Game.RunUntil(() => failed != null, 20);
            // No Google sign-in here: the link stops, the account transition ends and the guest stays signed in.
            Assert.False(FirebaseUserDataManager.Instance.IsAccountTransitionInProgress);
            Assert.Equal(uid, FirebaseAuthManager.Instance.UserId);

            DataManager.Instance.ChargeCost(Chart.CostType.Gold, 1234);
            bool? saved = null;
            // A nullable bool tells a callback that has not answered yet apart from a failed save.
            BackendManager.Instance.LogOut(ok => saved = ok);
            Game.RunUntil(() => saved.HasValue, 20);
            Assert.True(saved.Value);
            // Convert.ToInt64 compares the value whatever numeric type the snapshot returns.
            // Expecting exactly 1234 assumes the new account held no other gold.
            DataSnapshot gold = FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("data")
                .Child("CoinData").Child("hasCoin").Child("Gold").GetValueAsync().Result;
            Assert.Equal(1234L, Convert.ToInt64(gold.Value));

            BackendManager.Instance.GoTitle();
            // These checks run right after GoTitle without waiting, so the sign-out flag and the
            // Firebase sign-out must happen synchronously.
            Assert.Equal(1, PlayerPrefs.GetInt("IS_SIGN_OUT"));
            Assert.Null(FirebaseAuth.DefaultInstance.CurrentUser);
            // Back on the title the sign-out flag asks for a login instead of a silent guest login.
            Game.RunUntil(() => Game.Find<PopupLogin>() != null, 30);
        }

        [Fact]
        public void Account_DeleteAccountRemovesTheDataAndTheNextStartIsANewGuest()
        {
            Game.StartToTitle();
            string uid = FirebaseAuthManager.Instance.UserId;
            DatabaseReference root = FirebaseDatabase.DefaultInstance.RootReference;
            // A nickname is tied to this uid so the deletion is also checked against nickname
            // entries the user owns.
            root.Child("nicknames").Child("Gone1").SetValueAsync(uid).Wait();
            PopupMessage message = Field<PopupMessage>(Singleton<PopupManager>.Instance, "messageObj");
            BackendManager.Instance.DrawAccount();
            // The wait needs both the signed-out user and the shown message box.
            Game.RunUntil(() => FirebaseAuth.DefaultInstance.CurrentUser == null && message.gameObject.activeSelf, 20);
            Assert.False(root.Child("users").Child(uid).GetValueAsync().Result.Exists);
            Assert.False(root.Child("sessions").Child(uid).GetValueAsync().Result.Exists);
            Assert.False(root.Child("nicknames").Child("Gone1").GetValueAsync().Result.Exists);
            message.ClickYes();

            // The next start asks for a login; the guest button signs in a new user with new data.
            Game.KillAndStartAgain();
            Game.RunUntil(() => Game.Find<PopupLogin>() != null, 30);
            Game.Find<PopupLogin>().ClickGuest();
            // The message box is read again after the restart instead of reusing the reference
            // taken before it.
            message = Field<PopupMessage>(Singleton<PopupManager>.Instance, "messageObj");
            Game.RunUntil(() => message.gameObject.activeSelf, 10);
            message.ClickYes();
            Game.RunUntil(() => Singleton<BackendManager>.Instance.IsLoadComplete, 30);
            Assert.NotEqual(uid, FirebaseAuthManager.Instance.UserId);
            // The new guest's uid must differ from the deleted one, and it must have freshly
            // created PlayerData.
            Assert.True(FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(FirebaseAuthManager.Instance.UserId).Child("data").Child("PlayerData").GetValueAsync().Result.Exists);
        }
    }
}
