using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Headless;
using Xunit;

namespace Crow.Tests
{
    /// <summary>Rewarded ads (none is ever available here) and the ad consent (ADManager).</summary>
    public class AdsTests
    {
        static DataManager Data => Singleton<DataManager>.Instance;
        static double Gems => Data.GetCurrentCost(Chart.CostType.Gem);

        static void Wait(double seconds) => Engine.RunUntil(() => false, seconds);

        /// <summary>The message box when it is asking the player something (it holds an answer callback).</summary>
        static PopupMessage ShownMessage()
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            var message = (PopupMessage)typeof(PopupManager).GetField("messageObj", Private).GetValue(Singleton<PopupManager>.Instance);
            return message.isActiveAndEnabled && typeof(PopupMessage).GetField("messageCallback", Private).GetValue(message) != null ? message : null;
        }

        /// <summary>Game.StartToTitle, with the player's earlier choices already on the device.</summary>
        static void StartToTitleWith(Action devicePrefs)
        {
            Game.NewWorld();
            devicePrefs();
            Crow.HotUpdate.HotUpdateEntry.Main();
            Engine.LoadScene("Title");
            Game.RunUntil(() => Game.Find<PopupTerms>() != null);
            Game.Find<PopupTerms>().ClickAllOk();
            Game.RunUntil(() => Singleton<BackendManager>.Instance.IsLoadComplete);
        }

        [Fact]
        public void Ads_NoAdEverPlaysSoTheDoubleRewardOfferPaysTheBaseOnly()
        {
            Game.StartToMain();
            var reward = new CostItem.Data { type = CostItem.Type.COST, costType = Chart.CostType.Gem, amount = 40 };
            Singleton<PopupManager>.Instance.Open<PopupAdvertiseReward>(x => x.SetData(reward));
            Game.RunUntil(() => Singleton<PopupManager>.Instance.GetCurrentPopup<PopupAdvertiseReward>() != null, 10);
            double before = Gems;

            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupAdvertiseReward>().ClickReward();
            // The ad fails to load: the player is asked whether to try again, and nothing is paid yet.
            PopupMessage retry = null;
            Game.RunUntil(() => (retry = ShownMessage()) != null, 10);
            Assert.Equal(before, Gems);

            // Trying again fails the same way.
            retry.ClickYes();
            Game.RunUntil(() => (retry = ShownMessage()) != null, 10);
            Assert.Equal(before, Gems);

            // Giving up answers the caller "not rewarded": only the base amount, never the doubled one.
            retry.ClickNo();
            Game.RunUntil(() => Gems != before, 10);
            Assert.Equal(before + 40, Gems);
        }

        [Fact]
        public void Ads_ConsentIsStoredAsDeniedAtFirstStartAndAnEarlierChoiceIsKept()
        {
            Game.StartToTitle();
            Assert.Equal(1, PlayerPrefs.GetInt("AD_CONSENT_DECIDED", 0));
            Assert.Equal(0, PlayerPrefs.GetInt("AD_CONSENT_GRANTED", -1));
            Assert.False(Singleton<ADManager>.Instance.ConsentGranted);

            StartToTitleWith(() =>
            {
                PlayerPrefs.SetInt("AD_CONSENT_DECIDED", 1);
                PlayerPrefs.SetInt("AD_CONSENT_GRANTED", 1);
            });
            Assert.Equal(1, PlayerPrefs.GetInt("AD_CONSENT_GRANTED", -1));
            Assert.True(Singleton<ADManager>.Instance.ConsentGranted);

            Singleton<ADManager>.Instance.SetConsentDecision(false);
            Assert.Equal(0, PlayerPrefs.GetInt("AD_CONSENT_GRANTED", -1));
            Assert.True(Singleton<ADManager>.Instance.HasConsentDecision);
        }

        [Fact]
        public void Ads_ABusyRequestIsRefusedAndRemovedAdsRewardAtOnce()
        {
            Game.StartToMain();
            Wait(0.5);
            // A second request while one is loading is refused.
            bool? first = null, second = null;
            Singleton<ADManager>.Instance.ShowReward(x => first = x);
            Singleton<ADManager>.Instance.ShowReward(x => second = x);
            Assert.False(second);
            Assert.Null(first);

            // Once the ad-removal product is owned, every ad reward is granted without an ad.
            Data.GetTable<User.PeriodData>("PeriodicData").IsRemoveAdvertise = true;
            bool? removed = null;
            Singleton<ADManager>.Instance.ShowReward(x => removed = x);
            Assert.True(removed);
        }
    }
}
