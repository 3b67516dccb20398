using System;
using System.Reflection;
using Firebase.Auth;
using Firebase.Database;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Job 22: nickname, account link, log out and delete account.</summary>
    public class AccountTests
    {
        static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        [Fact]
        public void Account_NicknameChangeIsCheckedThenRefundedWhenTheServerCallFails()
        {
            Game.StartToTitle();
            FirebaseDatabase.DefaultInstance.RootReference.Child("nicknames").Child("Taken1").SetValueAsync("someone-else").Wait();
            DataManager.Instance.ChargeCost(Chart.CostType.Mileage, 100);
            double mileage = DataManager.Instance.GetCurrentCost(Chart.CostType.Mileage);

            PopupNickname popup = null;
            Singleton<PopupManager>.Instance.Open<PopupNickname>(p => { p.SetData(false); popup = p; });
            Game.RunUntil(() => popup != null, 10);
            InputField input = Field<InputField>(popup, "inputField");
            Text error = Field<Text>(popup, "errorText");
            Func<string, string> submit = name =>
            {
                error.text = "";
                input.text = name;
                popup.ClickChangeNick();
                Game.RunUntil(() => error.text != "", 10);
                return error.text;
            };

            Assert.Equal(TextManager.Get("MainTitle/NickName/Unavailable/Desc/Text_Limit"), submit(" a "));
            Assert.Equal(TextManager.Get("MainTitle/NickName/Unavailable/Desc/Null"), submit("my name"));
            Assert.Equal(TextManager.Get("MainTitle/NickName/Unavailable/Desc/ForbiddenWord"), submit("xBadWordx"));
            Assert.Equal(TextManager.Get("MainTitle/NickName/Unavailable/Desc/Already_Exists"), submit("Taken1"));
            Assert.Equal(mileage, DataManager.Instance.GetCurrentCost(Chart.CostType.Mileage));

            // A free name is paid for, sent to changeNickname (not on this server), and the price is given back.
            Assert.Equal(TextManager.Get("Popup/SystemMsg/Network_Error/Desc"), submit("Hero1"));
            Assert.Equal(mileage, DataManager.Instance.GetCurrentCost(Chart.CostType.Mileage));
            Assert.NotEqual("Hero1", BackendManager.Instance.nickName);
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
            // No Google sign-in here: the link stops and the guest stays signed in.
            Assert.Contains("Google Sign-In is not available", failed);
            Assert.Equal(uid, FirebaseAuthManager.Instance.UserId);

            DataManager.Instance.ChargeCost(Chart.CostType.Gold, 1234);
            bool? saved = null;
            BackendManager.Instance.LogOut(ok => saved = ok);
            Game.RunUntil(() => saved.HasValue, 20);
            Assert.True(saved.Value);
            DataSnapshot gold = FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("data")
                .Child("CoinData").Child("hasCoin").Child("Gold").GetValueAsync().Result;
            Assert.Equal(1234L, Convert.ToInt64(gold.Value));

            BackendManager.Instance.GoTitle();
            Assert.Equal(1, PlayerPrefs.GetInt("IS_SIGN_OUT"));
            Assert.Null(FirebaseAuth.DefaultInstance.CurrentUser);
            // Back on the title the sign-out flag asks for a login instead of a silent guest login.
            Game.RunUntil(() => Game.Find<PopupLogin>() != null, 30);
        }

        [Fact]
        public void Account_DeleteAccountEndsInItsErrorPath()
        {
            Game.StartToTitle();
            string uid = FirebaseAuthManager.Instance.UserId;
            PopupMessage message = Field<PopupMessage>(Singleton<PopupManager>.Instance, "messageObj");
            BackendManager.Instance.DrawAccount();
            Game.RunUntil(() => FirebaseUserDataManager.Instance.HasUnconfirmedAccountWithdrawal && message.gameObject.activeSelf, 10);
            // The deletion reaches the server call (deleteOwnAccount), which is not here: the withdrawal stays
            // unconfirmed, the player goes back to the title still signed in, and the data is kept.
            Assert.NotNull(Game.Find<TitleManager>());
            Assert.Equal(uid, FirebaseAuthManager.Instance.UserId);
            Assert.NotEqual(1, PlayerPrefs.GetInt("IS_SIGN_OUT"));
            Assert.True(FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("data")
                .Child("PlayerData").GetValueAsync().Result.Exists);
        }
    }
}
