/*
 * Tells the player how to get a currency they lack and lists the places where it can be earned;
 * clicking an entry navigates there. SetData has two paths. Guild stage tickets get a fixed
 * two-entry list and a description kept current by a GuildTicketCurrency subscription. Other cost
 * types read their entries from the "Coin" chart, drop retired summon entries and show the
 * shortfall. SetGuildTicketPresentation captures the title and description settings once, then
 * switches between guild and ordinary styling. Close and OnDisable dispose the subscription and
 * restore ordinary styling, so a later SetData for another cost type starts from the captured
 * settings.
 */
using static Chart;
using Crow.Guild;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UniRx;

public class PopupCostClaim : Popup {
    [SerializeField]
    private CostItem costItem;
    [SerializeField]
    private Text costDescText;
    [SerializeField]
    private GameObject claimDesc;
    [SerializeField]
    private CostClaimList claimList;
    [SerializeField]
    private Transform claimListParent;
    [SerializeField]
    private GameObject claimResourceObj;
    /// <summary>
    /// Found on first use as the first child Text named "title", inactive children included; it
    /// stays null if there is none.
    /// </summary>
    private Text acquisitionTitle;
    private TextSetter acquisitionTitleSetter;
    /// <summary>
    /// Originals captured once by SetGuildTicketPresentation and reapplied whenever ordinary
    /// styling is restored.
    /// </summary>
    private string originalTitle;
    private bool originalTitleSetterEnabled;
    private bool presentationCaptured;
    private int originalDescriptionMinSize;
    private bool originalDescriptionRichText;
    /// <summary>
    /// Live while a guild ticket description is shown; disposed by the next SetData, Close,
    /// OnDisable and OnDestroy.
    /// </summary>
    private IDisposable guildTicketSubscription;

    private void Start() {
        // Registers the click handler once for every list item the list later builds.
        claimList.SetEvent(ClickListItem);
    }

    public override void Open() {
        base.Open();
    }

    /// <summary>
    /// Claim types filtered out of chart-driven lists in SetData.
    /// </summary>
    private static bool IsRetiredClaim(ClaimContents claim) {
        return claim == ClaimContents.Summon_Weapon ||
            claim == ClaimContents.Summon_Core ||
            claim == ClaimContents.Summon_Ring ||
            claim == ClaimContents.Summon_Costume;
    }

    /// <summary>
    /// Fills the popup for a currency the player needs needVal of. The chart path closes the popup
    /// when no usable claim entries remain.
    /// </summary>
    public void SetData(CostType costType, double needVal) {
        // Drops any earlier subscription so repeated calls don't leave several handlers writing
        // into costDescText.
        guildTicketSubscription?.Dispose();
        guildTicketSubscription = null;
        // Styling is switched before branching, so the chart path always starts from the captured
        // ordinary settings.
        SetGuildTicketPresentation(costType == CostType.GuildStageTicket);
        if (costType == CostType.GuildStageTicket) {
            claimDesc.SetActive(true);
            claimList.gameObject.SetActive(true);
            claimList.UpdateList(new List<CostClaimList.Data> {
                new CostClaimList.Data{costType=costType, claimType=ClaimContents.Daily_Reset},
                new CostClaimList.Data{costType=costType, claimType=ClaimContents.GuildShop},
            });
            costItem.Set(costType);
            // Each emitted state rewrites the description; needVal is not used on this path.
            guildTicketSubscription = GuildTicketCurrency.Observe().Subscribe(state => {
                costDescText.text = GuildTicketPresentation.AcquisitionSummary(state);
            });
            // The refresh is requested after subscribing, so its result reaches the handler
            // already registered.
            GuildTicketCurrency.RequestRefresh();
            return;
        }
        // SingleOrDefault gives null when no row matches and throws if two rows share the same
        // title.
        var costData = Singleton<DataManager>.Instance.GetChart<CoinTable>("Coin").rows.SingleOrDefault(x => x.CoinTable_Title == costType);
        // An empty Claim_Contents, or one whose first entry is 0, counts as having no claims, and
        // the popup closes.
        if (costData != null && costData.Claim_Contents.Length > 0 && costData.Claim_Contents[0] != 0) {
            var dataList = new List<CostClaimList.Data>();
            for (int i = 0; i < costData.Claim_Contents.Length; i++) {
                // For example, [Summon_Weapon, Mission] yields one Mission entry; if every entry
                // is retired, the list is empty and the popup closes.
                if (IsRetiredClaim(costData.Claim_Contents[i])) {
                    continue;
                }
                dataList.Add(new CostClaimList.Data() {
                    claimType = costData.Claim_Contents[i],
                    costType = costData.CoinTable_Title,
                });
            }
            if (dataList.Count == 0) {
                // Returns before costItem and the description are set.
                Close();
                return;
            }
            claimDesc.SetActive(true);
            claimList.gameObject.SetActive(true);
            claimList.UpdateList(dataList);
        }
        else {
            Close();
            return;
        }

        // Reached only on the chart path with a matching row.
        var data = new CostItem.Data {
            type = CostItem.Type.COST,
            costType = costType
        };
        costItem.SetData(data);
        var val = Singleton<DataManager>.Instance.GetCurrentCost(costType);
        // The shortfall is needVal minus the current amount, for example 1500 − 1000 shows 500. If
        // the player already has enough, the difference is zero or negative and is shown as it is.
        costDescText.text = string.Format(TextManager.Get("Cost_Insufficient/Desc"), TextManager.Get(costData.Coin_Name), (needVal - val).ToCurrencyString(0));
    }

    /// <summary>
    /// The first call records the original title text, the TextSetter state, the description
    /// minimum size and the rich-text flag, even before guild styling is applied. Later calls only
    /// apply guild or ordinary styling from those recorded values.
    /// </summary>
    private void SetGuildTicketPresentation(bool guild) {
        if (!presentationCaptured) {
            acquisitionTitle = GetComponentsInChildren<Text>(true).FirstOrDefault(text => text.name == "title");
            if (acquisitionTitle != null) {
                originalTitle = acquisitionTitle.text;
                acquisitionTitleSetter = acquisitionTitle.GetComponent<TextSetter>();
                // Records whether a setter existed and was enabled, so restoring never enables a
                // setter that was off.
                originalTitleSetterEnabled = acquisitionTitleSetter != null && acquisitionTitleSetter.enabled;
            }
            // Captured even when no title is found, so the description can be restored
            // independently of the title.
            originalDescriptionMinSize = costDescText.resizeTextMinSize;
            originalDescriptionRichText = costDescText.supportRichText;
            presentationCaptured = true;
        }
        if (acquisitionTitle != null) {
            if (guild) {
                if (acquisitionTitleSetter != null) {
                    // The setter is turned off while the guild title is shown. On restore it is
                    // turned back on and UpdateText is called, which sets the title through the
                    // setter again.
                    acquisitionTitleSetter.enabled = false;
                }
                // The title text is passed through GuildLocalization.T rather than TextManager.
                acquisitionTitle.text = GuildLocalization.T("획득 방법");
            }
            else if (acquisitionTitleSetter != null) {
                acquisitionTitleSetter.enabled = originalTitleSetterEnabled;
                if (originalTitleSetterEnabled) {
                    // When the setter was originally on, the title is regenerated by the setter
                    // instead of copied back.
                    acquisitionTitleSetter.UpdateText();
                }
                else {
                    acquisitionTitle.text = originalTitle;
                }
            }
            else {
                acquisitionTitle.text = originalTitle;
            }
        }
        // Guild styling uses a fixed minimum size of 24 and always turns rich text off. Ordinary
        // styling reapplies the captured values.
        costDescText.resizeTextMinSize = guild ? 24 : originalDescriptionMinSize;
        costDescText.supportRichText = !guild && originalDescriptionRichText;
    }

    private void RestoreOrdinaryPresentation() {
        // Before the first capture nothing has been changed, and the fields still hold defaults
        // such as a minimum size of 0; restoring then would overwrite the real settings.
        if (presentationCaptured) {
            SetGuildTicketPresentation(false);
        }
    }

    private void OnDisable() {
        // Same cleanup as Close, covering deactivation that happens without Close being called.
        guildTicketSubscription?.Dispose();
        guildTicketSubscription = null;
        RestoreOrdinaryPresentation();
    }

    private void OnDestroy() {
        // Only disposes; the styling is not restored because the object is being destroyed.
        guildTicketSubscription?.Dispose();
    }

    public override void Close() {
        // Subscription and styling are reset before the base Close runs.
        guildTicketSubscription?.Dispose();
        guildTicketSubscription = null;
        RestoreOrdinaryPresentation();
        base.Close();
    }

    /// <summary>
    /// Most cases check an unlock flag, close every popup and the UI popup, then open the
    /// destination. A locked check returns early and leaves this popup open. Claim types without a
    /// case do nothing.
    /// </summary>
    private void ClickListItem(CostClaimList.Data data) {
        switch (data.claimType) {
            case ClaimContents.GuildShop: {
                // Guild shop uses GuildManager's own open check instead of an unlock flag.
                if (!GuildManager.CanOpenPopup(typeof(PopupGuildEconomy))) {
                    return;
                }
                // Closes only this popup, not all popups, before opening the economy popup on its
                // shop page.
                Close();
                Singleton<PopupManager>.Instance.OpenUnique<PopupGuildEconomy>(popup => popup.SelectShop(true));
                break;
            }
            case ClaimContents.Main: {
                // Only closes everything, leaving no destination open.
                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                break;
            }
            case ClaimContents.OfflineReward: {
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.OfflineReward, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<PopupManager>.Instance.Open<PopupOfflineReward>();
                break;
            }
            case ClaimContents.StageMission: {
                // Both the stage main unlock and the stage mission sub-unlock are required.
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Stage, ContentsSubCategory.Main)) return;
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Stage, ContentsSubCategory.StageMission)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenStageMissionBox();
                break;
            }
            // Mission opens the default tab; the daily, weekly and repeat cases below open tabs 1,
            // 2 and 3 under the same unlock check.
            case ClaimContents.Mission: {
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Mission, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<PopupManager>.Instance.Open<PopupMission>();
                break;
            }
            case ClaimContents.Mission_Daily: {
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Mission, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<PopupManager>.Instance.Open<PopupMission>(x => x.ClickTab(1));
                break;
            }
            case ClaimContents.Mission_Weekly: {
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Mission, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<PopupManager>.Instance.Open<PopupMission>(x => x.ClickTab(2));
                break;
            }
            case ClaimContents.Mission_Repeat: {
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Mission, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<PopupManager>.Instance.Open<PopupMission>(x => x.ClickTab(3));
                break;
            }
            case ClaimContents.Shop_Cost: {
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Shop, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                // Opens the shop on tab 3.
                Singleton<UIManager>.Instance.OpenPopup<MainPopupShop>(x=>x.ClickTab(3));
                break;
            }

            // 소환
            case ClaimContents.Summon_Weapon:
            // These four share one handler gated by the Gacha unlock. Summon_Weapon and
            // Summon_Core never reach it from chart lists because IsRetiredClaim filters them out.
            case ClaimContents.Summon_Core:
            case ClaimContents.Summon_Reward_Weapon:
            case ClaimContents.Summon_Reward_Core: {
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Gacha, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenPopup<MainPopupSummon>();
            }
            break;

            // Gacha opens the same summon popup as the cases above, without an unlock check.
            case ClaimContents.Gacha: {
                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenPopup<MainPopupSummon>();
            }
            break;

            case ClaimContents.Compose_Weapon: {
                // Composition needs both the bag main unlock and the matching sub-unlock. Weapon
                // opens equipment tab 1 and core opens tab 2.
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Bag, ContentsSubCategory.Main)) return;
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Bag, ContentsSubCategory.Weapon)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x=>x.ClickEquipmentTab(1));
            }
            break;

            case ClaimContents.Compose_Core: {
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Bag, ContentsSubCategory.Main)) return;
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Bag, ContentsSubCategory.Core)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenPopup<MainPopupEquipment>(x=>x.ClickEquipmentTab(2));
            }
            break;

            case ClaimContents.Skill_Break: {
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Skill, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                // Opens the skill popup on tab 0.
                Singleton<UIManager>.Instance.OpenPopup<MainPopupSkill>(x=>x.ClickTab(0));
            }
            break;

            case ClaimContents.AccountLevel: {
                // Only closes popups; no destination is opened.
                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
            }
            break;

            case ClaimContents.Pass: {
                if (!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Pass, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<PopupManager>.Instance.Open<PopupPass>();
            }
            break;
            
            case ClaimContents.Attendance: {
                if(!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Attendance, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                // Attendance uses OpenUnique, while the other PopupManager cases use Open.
                Singleton<PopupManager>.Instance.OpenUnique<PopupAttendance>();
            }
            break;
            
            // All dungeon cases share the dungeon main unlock and differ only in the id passed to
            // ClickDungeon.
            case ClaimContents.Dungeon_Avatar: {
                if (!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Dungeon, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenPopup<MainPopupDungeon>(x=>x.ClickDungeon(21));
            }
            break;

            case ClaimContents.Dungeon_Coin: {
                if (!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Dungeon, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenPopup<MainPopupDungeon>(x=>x.ClickDungeon(12));
            }
            break;

            case ClaimContents.Dungeon_Skill: {
                if (!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Dungeon, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenPopup<MainPopupDungeon>(x=>x.ClickDungeon(11));
            }
            break;
            
            case ClaimContents.Dungeon_Job: {
                if (!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Dungeon, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenPopup<MainPopupDungeon>(x=>x.ClickDungeon(23));
            }
            break;

            case ClaimContents.Dungeon_Rune: {
                if (!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Dungeon, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenPopup<MainPopupDungeon>(x=>x.ClickDungeon(14));
            }
            break;
            
            case ClaimContents.Dungeon_Equipment: {
                if (!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Dungeon, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenPopup<MainPopupDungeon>(x=>x.ClickDungeon(13));
            }
            break;

            case ClaimContents.Dungeon_Costume: {
                if (!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Dungeon, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<UIManager>.Instance.OpenPopup<MainPopupDungeon>(x=>x.ClickDungeon(22));
            }
            break;

            case ClaimContents.EventMission: {
                if (!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Event, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<PopupManager>.Instance.Open<PopupEvent>(x => 
                {
                    // The active event id is set before the tab is selected; the event shop case
                    // below does the same with ClickTab(3).
                    x.SetEventId(Singleton<DataManager>.Instance.GetActivateEventId());
                    x.ClickPassTab(1);
                });
            }
            break;

            case ClaimContents.EventShop: {
                if (!Singleton<DataManager>.Instance.IsUnlockContents(ContentsCategory.Event, ContentsSubCategory.Main)) return;

                Singleton<PopupManager>.Instance.CloseAll();
                Singleton<UIManager>.Instance.ClosePopup();
                Singleton<PopupManager>.Instance.Open<PopupEvent>(x => 
                {
                    x.SetEventId(Singleton<DataManager>.Instance.GetActivateEventId());
                    x.ClickTab(3);
                });
            }
            break;
        }
    }
}
