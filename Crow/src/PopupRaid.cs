/*
 * Drives the raid popup, whose main tab is 1 for matching against a raid boss with other players,
 * 2 for managing knight parts and 3 for the knight parts shop. Init wires every tab, list and
 * button callback once. After that, Open and every state change call UpdatePopup, which forces the
 * match tab while a waiting room is joined, redraws only the current tab through UpdateMatch,
 * UpdateEquipment or UpdateShop, and refreshes the alert badges. Matching state is read from
 * BackendMatchManager on each redraw, while the popup keeps only selections such as currentTab,
 * currentSkillSet, currentEquipmentTab, currentSelectData and inviteIdx. Knight parts are read and
 * changed through userData, which is loaded on the first equipment redraw, and each change is
 * followed by UpdatePopup.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.Events;
using System.Collections;
using System.Collections.Generic;
using Spine.Unity;
using Chart;
using System.Linq;
using System.Text;
using UniRx;
using Newtonsoft.Json;

public class PopupRaid : Popup
{
    [SerializeField]
    private TabButtonParent tab;
    [SerializeField]
    private GameObject[] tabObjs;
    /// <summary>
    /// Selected main tab, dispatched in UpdatePopup: 1 is matching, 2 is equipment and 3 is the
    /// shop.
    /// </summary>
    private int currentTab;

    [Header("Alert")]
    [SerializeField]
    private GameObject matchAlert;
    [SerializeField]
    private GameObject equipAlert;
    [SerializeField]
    private GameObject shopAlert;
    [SerializeField]
    private GameObject equipHelmetAlert;
    [SerializeField]
    private GameObject equipArmorAlert;
    [SerializeField]
    private GameObject equipGuntletAlert;

    [Header("Match")]
    [SerializeField]
    private SkeletonGraphic bossSkeleton;
    [SerializeField]
    private Image resistSkillImage1;
    [SerializeField]
    private Image resistSkillImage2;
    [SerializeField]
    private Text remainTimeText;
    [SerializeField]
    private Text remainTimeValue;
    /// <summary>
    /// UpdateMatch indexes these Spine skin names directly by the raid chapter number, so there
    /// must be an element at every chapter index used; chapter 3, for example, needs a length of at
    /// least 4.
    /// </summary>
    [SerializeField]
    private string[] skinNames;
    [SerializeField]
    private CostItem stageTicketCostItem;
    [SerializeField]
    private ButtonUtil joinWaitRoomButton;
    [SerializeField]
    private ButtonUtil matchButton;
    [SerializeField]
    private GameObject notJoinWaitingRoom;
    [SerializeField]
    private GameObject joinedWaitingRoom;
    [SerializeField]
    private ButtonUtil joinRoomButton;
    [SerializeField]
    private RaidUserList userList;
    [SerializeField]
    private Text notJoinEnemyNameText;
    [SerializeField]
    private Text notJoinRewardTypeText;
    [SerializeField]
    private Text battleState;
    [SerializeField]
    private GameObject friendListObj;
    [SerializeField]
    private FriendList friendList;
    [SerializeField]
    private GameObject noFriendObj;
    /// <summary>
    /// Skill set number stored for the RaidStage battle type; UpdateMatch rereads it from
    /// DataManager on every match redraw.
    /// </summary>
    private int currentSkillSet;
    /// <summary>
    /// Index of the waiting room slot that was tapped in userList; InviteFriend writes it into the
    /// new invited entry.
    /// </summary>
    private int inviteIdx;
    /// <summary>
    /// Handle of the running countdown. UpdateMatch stops it before starting another, so only one
    /// countdown writes remainTimeValue at a time.
    /// </summary>
    private Coroutine timeCheckCoroutine;
    /// <summary>
    /// Set on each match redraw; ClickReward reads its chapter, so it holds a value only after
    /// UpdateMatch has run.
    /// </summary>
    private Chart.RaidStageInfo currentRaidStageInfo;
    [SerializeField]
    private CostItem matchRewardItem;
    [SerializeField]
    private TabButtonParent skillTab;
    [SerializeField]
    private SkillList skillList;

    [Header("Equipment")]
    [SerializeField]
    private TabButtonParent equipmentTab;
    /// <summary>
    /// Selected parts tab, also cast to Chart.KnightPartsType: 1 is helmet, 2 is armor and 3 is
    /// guntlet, matching the box cases in UpdateEquipment.
    /// </summary>
    private int currentEquipmentTab;
    [SerializeField]
    private CostItem costItem1;        // 파츠 정제
    [SerializeField]
    private CostItem costItem2;        // 파츠 효과 정제
    [SerializeField]
    private CostItem costItem3;        // 파츠 연마
    [SerializeField]
    private KnightPartsListItem currentSelectedItem;
    [SerializeField]
    private ButtonUtil equipmentButton;
    [SerializeField]
    private ButtonUtil levelupButton;
    [SerializeField]
    private ButtonUtil breakButton;
    [SerializeField]
    private TabButtonParent presetTab;
    [SerializeField]
    private KnightPartsListItem presetItemHelmet;
    [SerializeField]
    private KnightPartsListItem presetItemArmor;
    [SerializeField]
    private KnightPartsListItem presetItemGuntlet;
    [SerializeField]
    private GameObject equipStatObj;
    [SerializeField]
    private GameObject equipNoneObj;
    [SerializeField]
    private GameObject lockButton;
    [SerializeField]
    private GameObject unlockButton;
    [SerializeField]
    private Text equipStatTypeText;
    [SerializeField]
    private Text equipStatValText;
    [SerializeField]
    private Text bonusStatTypeText;
    [SerializeField]
    private Text bonusStatValText;
    [SerializeField]
    private Text specialStatTypeText;
    [SerializeField]
    private Text specialStatValText;
    [SerializeField]
    private GameObject equipSetEffectObj;
    /// <summary>
    /// Holds one entry per set bonus step. UpdateEquipment reads Set_Skill and Set_Skill_Value at
    /// the same indexes, so those arrays need at least as many elements as this one.
    /// </summary>
    [SerializeField]
    private StatAbilityListItem[] setEffectItems;
    [SerializeField]
    private Text setEffectNameText1;
    [SerializeField]
    private Text setEffectValeText1;
    [SerializeField]
    private Text setEffectNameText2;
    [SerializeField]
    private Text setEffectValeText2;
    [SerializeField]
    private Text setEffectNameText3;
    [SerializeField]
    private Text setEffectValeText3;
    [SerializeField]
    private KnightPartsPotenList potenList;
    [SerializeField]
    private KnightPartsList equipmentList;
    /// <summary>
    /// Part shown in the detail panel; null means nothing is selected and the panel shows its empty
    /// state.
    /// </summary>
    private KnightPartsList.Data currentSelectData;
    /// <summary>
    /// Loaded lazily by UpdateEquipment, so it stays null until the equipment tab has been drawn
    /// once.
    /// </summary>
    private User.KnightPartsData userData;
    [SerializeField]
    private GameObject noEquip;
    [SerializeField]
    private Text partsCountText;
    [SerializeField]
    private ButtonUtil breakAllButton;

    [Header("Shop")]
    [SerializeField]
    private CostItem shopCost1;
    [SerializeField]
    private CostItem shopCost2;     // 파츠 정제
    [SerializeField]
    private CostItem shopCost3;     // 노블 다이아
    [SerializeField]
    private ShopList packageList;        // 패키지 상품
    [SerializeField]
    private ShopCostList costList;      // 비용 상품
    [SerializeField]
    private TabButtonParent shopTab;
    /// <summary>
    /// Selected shop tab: 1 lists package products, and any other value lists material products.
    /// </summary>
    private int currentShopTab;

    protected override void Init()
    {
        base.Init();

        stageTicketCostItem.Set(CostType.RaidKnightStageTicket);

        // Choosing a skill set refreshes the list and stores the number for raid battles right
        // away, then pushes it to the skill player data.
        skillTab.SetClickEvent((x) =>
        {
            currentSkillSet = x;

            skillList.UpdateList(DataManager.Instance.GetCurrentSkillDatas(x));

            DataManager.Instance.SetSkillSetNum(BattleManager.Type.RaidStage, currentSkillSet);
            DataManager.Instance.UpdateSkillPlayerData();
        });

        // Leaving the match tab while inside a waiting room needs confirmation. On confirm the tab
        // switches, the room is left and the popup redraws. On refusal, ClickSkip(1) puts the tab
        // selection back on the match tab.
        tab.SetClickEvent((x)=>
        {
            if (currentTab == 1 && BackendMatchManager.Instance.isJoinWaitingRoom)
            {
                PopupManager.Instance.Message(TextManager.Get("Popup/Message/AskLeaveWaitRoom"), true, (isConfirm) =>
                {
                    if (isConfirm)
                    {
                        currentTab = x;

                        for(int i=0;i<tabObjs.Length; ++i)
                        {
                            if(tabObjs[i] != null)
                            {
                                tabObjs[i].SetActive(i == x);
                            }
                        }

                        BackendMatchManager.Instance.LeaveMatchRoom();

                        UpdatePopup();
                    }
                    else
                    {
                        tab.ClickSkip(1);
                    }
                });

                return;
            }

            currentTab = x;

            for (int i = 0; i < tabObjs.Length; ++i)
            {
                if (tabObjs[i] != null)
                {
                    tabObjs[i].SetActive(i == x);
                }
            }

            UpdatePopup();
        });

        // Switching the parts type clears the selection, so a part of another type never stays in
        // the detail panel.
        equipmentTab.SetClickEvent((x)=>
        {
            currentSelectData = null;
            currentEquipmentTab = x;

            UpdatePopup();

            DataManager.Instance.CompleteLevelup();
        });
        // The field is also set directly, so the helmet tab (1) is current whether or not
        // ClickSkip runs the handler.
        equipmentTab.ClickSkip(1);
        currentEquipmentTab = 1;

        // Preset numbers are 1-based, because UpdateEquipmentPreset subtracts one from
        // PresetNumber to index Preset.
        presetTab.SetClickEvent((x)=>
        {
            userData.PresetNumber = x;
            UpdatePopup();
        });

        // This click goes through the tab handler and draws the match tab. It runs before the cost
        // items and the list callbacks below are set up.
        tab.Click(1);


        costItem1.Set(CostType.KnightPartsMTL);
        costItem2.Set(CostType.KnightPartsPotenMTL);
        costItem3.Set(CostType.EquipMTL);

        // An entry whose boxType is not None is the unopened-box entry that UpdateEquipment puts
        // at the head of the list. Tapping it opens a box; tapping any other entry selects that
        // part.
        equipmentList.SetEvent((x) =>
        {
            if(x.boxType != Chart.KnightPartsType.None)
            {
                // Only parts of the current type count toward GameManager.KnightPartsMaxCount;
                // once that limit is reached, no box is opened.
                int count = userData.GetDatas().Where((b) => { return b.info.Parts_Type == (Chart.KnightPartsType)currentEquipmentTab; }).ToArray().Length;

                if(count >= GameManager.KnightPartsMaxCount)
                {
                    PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/KnightParts/WarningMaxCount"));
                    return;
                }

                // When OpenBox returns null, no reward popup is shown, but the list is still
                // redrawn below.
                KnightPartsList.Data newData = userData.OpenBox(x.boxType);

                if(newData != null)
                {
                    // The reward popup shows the new part as a single KNIGHTPARTS_EQUIP item
                    // carrying its table id.
                    CostItem.Data costData = new CostItem.Data();

                    costData.type = CostItem.Type.KNIGHTPARTS_EQUIP;
                    costData.typeId = newData.info.KnightPartsTable_Id;
                    costData.amount = 1d;

                    PopupManager.Instance.Open<PopupReward>((popup) =>
                    {
                        popup.SetData(costData, TextManager.Get("KnightEquip/Open/Title"));
                    });

                    UIManager.Instance.UpdateAlertRaid();
                }

                UpdatePopup();
            }
            else
            {
                currentSelectData = x;
                UpdatePopup();
            }
        });

        // Focus(-1) clears the highlighted entry in the list.
        equipmentList.Focus(-1);

        shopTab.SetClickEvent((x) =>
        {
            currentShopTab = x;

            UpdatePopup();
        });

        // As with the equipment tab, the field is set directly so the package tab is current from
        // the start.
        shopTab.ClickSkip(1);
        currentShopTab = 1;        
        
        shopCost2.Set(CostType.KnightPartsMTL);
        shopCost3.Set(CostType.Gem);

        // Tapping a waiting room slot remembers that slot's index and opens the friend list, so a
        // friend can be invited into it.
        userList.SetEvent((x) =>
        {
            inviteIdx = x.idx;
            ClickFriendList();
        });
    }
    
    public override void Open()
    {
        base.Open();

        UpdatePopup();
    }

    public void ClickMathInfo()
    {
        PopupManager.Instance.Open<PopupTip>((popup) =>
        {
            popup.SetData(TextManager.Get("RaidKnight/Rule/Title"),TextManager.Get("RaidKnight/Rule/Desc"), TextAnchor.UpperLeft);
        });
    }
    
    public void ClickTab(int idx)
    {
        tab.Click(idx);
    }

    /// <summary>
    /// Counts down once per second from remainTime through 0, showing each value, then redraws.
    /// With remainTime 2 it shows 2, 1 and 0, and calls UpdatePopup about three seconds later. The
    /// redraw then reevaluates whether the raid is running and starts the next countdown.
    /// </summary>
    IEnumerator CheckRemainTime(int remainTime)
    {
        while(remainTime >= 0)
        {
            remainTimeValue.text = Util.GetTimeHourString(remainTime);

            yield return Yielders.Get(1f);

            --remainTime;
        }

        // The handle is cleared before the redraw, so UpdateMatch does not try to stop a coroutine
        // that has already finished.
        timeCheckCoroutine = null;

        UpdatePopup();
    }

    public void ClickReward()
    {
        // Uses the chapter of the stage last drawn by UpdateMatch.
        PopupManager.Instance.Open<PopupRaidRewards>((popup) =>
        {
            popup.SetData(currentRaidStageInfo.Chapter_Info);
        });
    }

    public override void UpdatePopup()
    {
        base.UpdatePopup();

        // While a waiting room is joined, only the match tab may be shown. Click(1) goes through
        // the tab handler, which redraws by itself, so this call returns without drawing.
        if (BackendMatchManager.Instance.isJoinWaitingRoom && currentTab != 1)
        {
            tab.Click(1);
            return;
        }

        switch (currentTab)
        {
            case 1: UpdateMatch(); break;
            case 2: UpdateEquipment(); break;
            case 3: UpdateShop(); break;
        }

        // Alert badges are refreshed on every redraw, whichever tab is shown.
        matchAlert.SetActive(AlertManager.Instance.IsRaidMatchAlert());
        equipAlert.SetActive(AlertManager.Instance.IsRaidEquipAlert());
        equipHelmetAlert.SetActive(AlertManager.Instance.IsRaidEquipHelmetAlert());
        equipArmorAlert.SetActive(AlertManager.Instance.IsRaidEquipArmorAlert());
        equipGuntletAlert.SetActive(AlertManager.Instance.IsRaidEquipGuntletAlert());
        shopAlert.SetActive(AlertManager.Instance.IsRaidShopAlert());
    }

    void UpdateMatch()
    {        
        currentRaidStageInfo = DataManager.Instance.GetCurrentRaidStageInfo();
        
        Debug.Log(currentRaidStageInfo.Chapter_Info);

        // First() throws when the array is empty, so the stage needs at least one reward to show.
        CostItem.Data[] reward = currentRaidStageInfo.GetShowRewardDatas();

        CostItem.Data showItem = reward.First();

        Debug.Log("ShowRewardData.type : " + showItem.type.ToString() + " | " + showItem.costType.ToString());

        matchRewardItem.SetData(showItem);

        bossSkeleton.Skeleton.TrySetSkin(skinNames[currentRaidStageInfo.Chapter_Info]);
        // Records the drawn chapter on GameManager as the currently selected raid chapter.
        GameManager.Instance.CurrentSelectRaidChapter = currentRaidStageInfo.Chapter_Info;

        // Skill_Resistance needs at least two entries, since both resistance images are always
        // set.
        SkillAttributeInfo attribute1 = GameManager.Instance.GetSkillAttributeInfo(currentRaidStageInfo.Skill_Resistance[0]);
        SkillAttributeInfo attribute2 = GameManager.Instance.GetSkillAttributeInfo(currentRaidStageInfo.Skill_Resistance[1]);

        resistSkillImage1.sprite = attribute1.sprite;
        resistSkillImage2.sprite = attribute2.sprite;

        RaidTimeTable timeInfo = DataManager.Instance.GetChart<RaidTimeTable>("RaidKnightInfo");

        // A chapter other than 1 to 3 leaves the boss name and reward type texts unchanged.
        switch (currentRaidStageInfo.Chapter_Info)
        {
            case 1:
                {
                    notJoinEnemyNameText.text = TextManager.Get("RaidKnight/EnemyName/Boss1");
                    notJoinRewardTypeText.text = TextManager.Get("RaidKnight/Reward/Type1");
                }break;

            case 2:
                {
                    notJoinEnemyNameText.text = TextManager.Get("RaidKnight/EnemyName/Boss2");
                    notJoinRewardTypeText.text = TextManager.Get("RaidKnight/Reward/Type2");
                }break;

            case 3:
                {
                    notJoinEnemyNameText.text = TextManager.Get("RaidKnight/EnemyName/Boss3");
                    notJoinRewardTypeText.text = TextManager.Get("RaidKnight/Reward/Type3");
                }break;
        }

        // While the raid is active, the countdown runs to the next reset. Otherwise it runs to the
        // start time, and any joined room is left in the else branch.
        if (timeInfo.IsActivateRaid(ACManager.Instance.dateTime))
        {
            remainTimeText.text = TextManager.Get("RaidKnight/Rule/Reset_Time");

            int remainTime = timeInfo.NextRemainTime(ACManager.Instance.dateTime);

            if(timeCheckCoroutine != null)
            {
                StopCoroutine(timeCheckCoroutine);
            }

            timeCheckCoroutine = StartCoroutine(CheckRemainTime(remainTime));

            // A connected client shows either the joined room or the join prompt. The join button
            // is usable only with at least one stage ticket.
            if(BackendMatchManager.Instance.isConnect)
            {
                if(BackendMatchManager.Instance.isJoinWaitingRoom)
                {
                    notJoinWaitingRoom.SetActive(false);
                    joinedWaitingRoom.SetActive(true);

                    // 이미 대기실에 참가 중이고, 던전 입장권이 없으면 대기실에서 나간다
                    if (!DataManager.Instance.HasCost(CostType.RaidKnightStageTicket, 1d) && BackendMatchManager.Instance.isJoinWaitingRoom)
                    {
                        BackendMatchManager.Instance.LeaveMatchRoom();
                    }
                }
                else
                {
                    notJoinWaitingRoom.SetActive(true);
                    joinedWaitingRoom.SetActive(false);

                    if(DataManager.Instance.HasCost(CostType.RaidKnightStageTicket, 1d))
                    {
                        joinWaitRoomButton.Enable();
                    }
                    else
                    {
                        joinWaitRoomButton.Disable();
                    }
                }
            }
            else
            {
                // Without a connection, this starts joining the match server, and the join button
                // stays disabled for this draw.
                BackendMatchManager.Instance.JoinMatchServer();

                notJoinWaitingRoom.SetActive(true);
                joinedWaitingRoom.SetActive(false);
                joinWaitRoomButton.Disable();
            }

            battleState.text = TextManager.Get("RaidKnight/RaidCondition/Battle");

            // Starting a match needs all three conditions together: a joined room, the host role
            // and one stage ticket.
            if (BackendMatchManager.Instance.isJoinWaitingRoom && BackendMatchManager.Instance.isWaitingRoomHost && DataManager.Instance.HasCost(CostType.RaidKnightStageTicket, 1d))
            {
                matchButton.Enable();
            }
            else
            {
                matchButton.Disable();
            }
        }
        else
        {
            if(BackendMatchManager.Instance.isJoinWaitingRoom)
            {
                BackendMatchManager.Instance.LeaveMatchRoom();
            }

            remainTimeText.text = TextManager.Get("RaidKnight/Rule/Start_Time");
            int remainTime = timeInfo.NextRemainTime(ACManager.Instance.dateTime);

            if (timeCheckCoroutine != null)
            {
                StopCoroutine(timeCheckCoroutine);
            }

            timeCheckCoroutine = StartCoroutine(CheckRemainTime(remainTime));

            notJoinWaitingRoom.SetActive(true);
            joinedWaitingRoom.SetActive(false);
            
            joinWaitRoomButton.Disable();
            
            // Outside raid time the skill tab is synced here, and it is synced again after the
            // branch.
            currentSkillSet = DataManager.Instance.GetSkillSetNum(BattleManager.Type.RaidStage);
            skillTab.ClickSkip(currentSkillSet);
            matchButton.Disable();
            DataManager.Instance.UpdateSkillPlayerData();

            battleState.text = TextManager.Get("RaidKnight/RaidCondition/Wait");
        }

        // Rereading the saved raid skill set in both states keeps the skill tab and list in step
        // with DataManager, not with a value left by an earlier click.
        currentSkillSet = DataManager.Instance.GetSkillSetNum(BattleManager.Type.RaidStage);
        skillTab.ClickSkip(currentSkillSet);

        skillList.UpdateList(DataManager.Instance.GetCurrentSkillDatas(currentSkillSet));
        skillList.CheckContentsLock();

        // The waiting room user list is redrawn even when no room is joined.
        userList.UpdateList(BackendMatchManager.Instance.GetWaitingRoomUsers());
        
        DataManager.Instance.UpdateSkillPlayerData();
    }

    public void ClickJoinServer()
    {
        BackendMatchManager.Instance.JoinMatchServer();
    }

    public void ClickWaitingRoom()
    {
        // The ticket is checked before the raid time. A player without a ticket is therefore sent
        // to the cost claim popup even outside raid hours, and a room is created only when both
        // checks pass.
        if (!DataManager.Instance.HasCost(CostType.RaidKnightStageTicket, 1d))
        {
            PopupManager.Instance.Open<PopupCostClaim>((popup) =>
           {
               popup.SetData(CostType.RaidKnightStageTicket, 1d);
           });
            return;
        }

        if (!DataManager.Instance.GetChart<Chart.RaidTimeTable>("RaidKnightInfo").IsActivateRaid(ACManager.Instance.dateTime))
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/RaidKnight/WaitTime"));
            return;
        }

        BackendMatchManager.Instance.CreateRoom();
    }

    public void ClickLeaveWaitingRoom()
    {
        BackendMatchManager.Instance.LeaveMatchRoom();
    }

    public void ClickMatch()
    {
        // Checks run in this order: raid time, room membership, host role, ticket. Without a room,
        // it falls back to ClickWaitingRoom, which creates a room instead of matching.
        if (!DataManager.Instance.GetChart<Chart.RaidTimeTable>("RaidKnightInfo").IsActivateRaid(ACManager.Instance.dateTime))
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/RaidKnight/WaitTime"));
            return;
        }

        if (!BackendMatchManager.Instance.isJoinWaitingRoom)
        {
            ClickWaitingRoom();
            return;
        }

        if(!BackendMatchManager.Instance.isWaitingRoomHost)
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/RaidKnight/Match/OnlyHost"));
            return;
        }

        if (!DataManager.Instance.HasCost(CostType.RaidKnightStageTicket, 1d))
        {
            PopupManager.Instance.Open<PopupCostClaim>((popup) =>
            {
                popup.SetData(CostType.RaidKnightStageTicket, 1d);
            });
            return;
        }

        BackendMatchManager.Instance.RequestMatchMaking();
    }

    public void ClickFriendList()
    {
        // Only the host may invite, and only while holding a stage ticket.
        if (!BackendMatchManager.Instance.isWaitingRoomHost)
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/RaidKnight/Invite/OnlyHost"));
            return;
        }

        if (!DataManager.Instance.HasCost(CostType.RaidKnightStageTicket, 1d))
        {
            PopupManager.Instance.Open<PopupCostClaim>((popup) => {
                popup.SetData(CostType.RaidKnightStageTicket, 1d);
            });

            return;
        }

        // The panel is shown before the friend request returns.
        friendListObj.SetActive(true);

        // When the friend request calls back, the shown entries come from BackendMatchManager's
        // invite list. A null or empty list shows noFriendObj instead.
        BackendManager.Instance.GetFriendList((list) =>
        {
            var inviteList = BackendMatchManager.Instance.GetInviteList();

            if(inviteList != null && inviteList.Length > 0)
            {
                friendList.gameObject.SetActive(true);
                noFriendObj.SetActive(false);

                friendList.UpdateList(inviteList);
            }
            else
            {
                friendList.gameObject.SetActive(false);
                noFriendObj.SetActive(true);
            }
        });
    }

    public void ClickGoFriends()
    {
        // Acts only on the match tab inside a waiting room. After confirmation it closes the
        // friend panel and this popup through base.Close, which skips the override's own
        // confirmation, then leaves the room and opens the friends popup.
        if(currentTab == 1 && BackendMatchManager.Instance.isJoinWaitingRoom)
        {
            PopupManager.Instance.Message(TextManager.Get("Popup/Message/AskLeaveWaitRoom"), true, (isConfirm) =>
            {
                if(isConfirm)
                {
                    CloseFriendList();
                    base.Close();

                    BackendMatchManager.Instance.LeaveMatchRoom();

                    PopupManager.Instance.Open<PopupFriend>();
                }
            });

            return;
        }
    }
    public void InviteFriend(FriendList.Data data)
    {
        // Builds a waiting entry for the slot stored in inviteIdx from the chosen friend's inDate
        // and nickname. It adds the entry through BackendMatchManager, redraws the user list and
        // hides the friend panel.
        RaidUserList.Data raidUser = new RaidUserList.Data();

        raidUser.idx = inviteIdx;
        raidUser.inDate = data.inDate.S;
        raidUser.nickName = data.nickname.S;
        raidUser.isWaiting = true;

        BackendMatchManager.Instance.AddWaitRoomInvited(raidUser);
        userList.UpdateList(BackendMatchManager.Instance.GetWaitingRoomUsers());
        friendListObj.SetActive(false);
    }

    public void FinishWaitInviteFriend(RaidUserList.Data data)
    {
        // Entries are removed by nickname, not by slot index.
        BackendMatchManager.Instance.RemoveWaitRoomUser(data.nickName);

        userList.UpdateList(BackendMatchManager.Instance.GetWaitingRoomUsers());
    }

    public void CloseFriendList()
    {
        friendListObj.SetActive(false);
    }

    public void ClickMatchResult()
    {
        BackendMatchManager.Instance.MatchResult();
    }

    public override void Close()
    {
        // base.Close runs before LeaveMatchRoom. Refusing the confirmation keeps the popup open
        // and the room joined.
        if (currentTab == 1 && BackendMatchManager.Instance.isJoinWaitingRoom)
        {
            PopupManager.Instance.Message(TextManager.Get("Popup/Message/AskLeaveWaitRoom"), true, (isConfirm) =>
            {
                if(isConfirm)
                {
                    base.Close();
                    BackendMatchManager.Instance.LeaveMatchRoom();
                }
            });

            return;
        }

        base.Close();
    }

    // 장비 프리셋 설정
    public void ClickPreset()
    {
        // Opens the preset popup for the RaidStage battle type.
        PopupManager.Instance.Open<PopupPreset>((popup) =>
        {
            popup.SetType(BattleManager.Type.RaidStage);
        });
    }

    public void ShowEquipment(KnightPartsList.Data data)
    {
        // Switches to the parts type of data and selects it. Only the equipment section is
        // redrawn, so the tab buttons and alert badges keep their current state.
        currentEquipmentTab = (int)data.info.Parts_Type;
        currentSelectData = data;
        equipmentList.Focus(data);

        UpdateEquipment();
    }

    public void ClickPartsArmor()
    {
        ClickParts(Chart.KnightPartsType.Armor);
    }

    public void ClickPartsHelmet()
    {
        ClickParts(Chart.KnightPartsType.Helmet);
    }

    public void ClickPartsGuntlet()
    {
        ClickParts(Chart.KnightPartsType.Guntlet);
    }

    public void ClickParts(Chart.KnightPartsType type)
    {
        // Selects the part equipped in that slot. When nothing is equipped there,
        // currentSelectData becomes null and UpdateEquipment shows the empty detail panel.
        KnightPartsList.Data equipParts = userData.GetEquipParts(type);

        currentEquipmentTab = (int)type;
        currentSelectData = equipParts;

        UpdateEquipment();

        if(equipParts != null)
        {
            equipmentList.Focus(equipParts);
        }
    }

    void UpdateEquipment()
    {
        // The first call loads the parts table and selects its saved preset in presetTab.
        if(userData == null)
        {
            userData = DataManager.Instance.GetTable<User.KnightPartsData>("KnightPartsData");

            presetTab.ClickSkip(userData.PresetNumber);
        }

        UpdateEquipmentPreset();

        List<KnightPartsList.Data> list = userData.GetDatas().Where((x) => { return x.info.Parts_Type == (Chart.KnightPartsType)currentEquipmentTab; }).ToList();

        // When unopened boxes of the current type exist, one entry carrying their count goes
        // first. For example, with 2 helmet boxes and 5 helmets the list has 6 entries, the first
        // with boxType Helmet and count 2.
        switch (currentEquipmentTab)
        {
            case 1:
                if (userData.HasCountHelmet > 0)
                {
                    KnightPartsList.Data box = new KnightPartsList.Data();

                    box.boxType = Chart.KnightPartsType.Helmet;
                    box.count = userData.HasCountHelmet;

                    list.Insert(0, box);
                }

                break;

            case 2:
                if (userData.HasCountArmor > 0)
                {
                    KnightPartsList.Data box = new KnightPartsList.Data();

                    box.boxType = Chart.KnightPartsType.Armor;
                    box.count = userData.HasCountArmor;

                    list.Insert(0, box);
                }

                break;

            case 3:
                if (userData.HasCountGuntlet > 0)
                {
                    KnightPartsList.Data box = new KnightPartsList.Data();

                    box.boxType = Chart.KnightPartsType.Guntlet;
                    box.count = userData.HasCountGuntlet;

                    list.Insert(0, box);
                }

                break;
        }

        // 무조건 맨 앞이 있다면 뽑기 있음

        int havePartsCount = list.Count > 0 && list[0].boxType != Chart.KnightPartsType.None ? list.Count - 1 : list.Count;

        // The counter leaves the box entry out: for that list of 6 it shows 5, a slash, then
        // GameManager.KnightPartsMaxCount.
        partsCountText.text = new StringBuilder().Append(havePartsCount).Append("/").Append(GameManager.KnightPartsMaxCount).ToString();

        if (list.Count > 0)
        {
            noEquip.SetActive(false);
            equipmentList.gameObject.SetActive(true);

            equipmentList.UpdateList(list);

            // Break-all is usable when at least one real part (boxType None) is unlocked and in no
            // preset, the same filter that ClickBreakAll applies.
            bool isDeletableAll = list.Exists((element) => { return element.boxType == Chart.KnightPartsType.None && !element.presetEquip.ToList().Contains(true) && !element.isLock; });

            if (isDeletableAll)
            {
                breakAllButton.Enable();
            }
            else
            {
                breakAllButton.Disable();
            }
        }
        else
        {
            noEquip.SetActive(true);
            equipmentList.gameObject.SetActive(false);
        }
        
        // With no selection, the action buttons and stat panel are hidden and the list highlight
        // is cleared.
        if (currentSelectData == null)
        {
            currentSelectedItem.SetData(null);

            equipmentButton.gameObject.SetActive(false);
            levelupButton.gameObject.SetActive(false);
            breakButton.gameObject.SetActive(false);
            equipStatObj.SetActive(false);
            equipNoneObj.SetActive(true);

            equipmentList.Focus(-1);

            return;
        }

        currentSelectedItem.SetData(currentSelectData);

        equipmentButton.gameObject.SetActive(true);
        levelupButton.gameObject.SetActive(true);

        // Level up is enabled only below Max_Level and with the level-up cost already held.
        if(currentSelectData.level < currentSelectData.info.Max_Level && DataManager.Instance.HasCost(currentSelectData.GetLevelupCost()))
        {
            levelupButton.Enable();
        }
        else
        {
            levelupButton.Disable();
        }

        breakButton.gameObject.SetActive(true);

        // A part that is locked, or that is placed in any preset, cannot be broken.
        if (currentSelectData.presetEquip.ToList().Contains(true) || currentSelectData.isLock)
        {
            breakButton.Disable();
        }
        else
        {
            breakButton.Enable();
        }

        equipStatObj.SetActive(true);
        equipNoneObj.SetActive(false);

        equipmentList.Focus(currentSelectData);

        // An equipped part shows the unequip label, but the button is disabled.
        if (userData.IsEquip(currentSelectData))
        {
            equipmentButton.Disable();
            equipmentButton.SetText(TextManager.Get("Skill/Active/Btn/UnEquip"));
        }
        else
        {
            equipmentButton.Enable();
            equipmentButton.SetText(TextManager.Get("Skill/Active/Btn/Equip"));
        }

        lockButton.SetActive(currentSelectData.isLock);
        unlockButton.SetActive(!currentSelectData.isLock);

        levelupButton.SetCost(currentSelectData.GetLevelupCost());

        equipStatTypeText.text = TextManager.Get(currentSelectData.equipStat.type.ToString());
        equipStatValText.text = currentSelectData.equipStat.value.ToStatString(currentSelectData.equipStat.type);

        bonusStatTypeText.text = TextManager.Get(currentSelectData.bonusStat.type.ToString());
        bonusStatValText.text = currentSelectData.bonusStat.value.ToStatString(currentSelectData.bonusStat.type);

        specialStatTypeText.text = TextManager.Get(currentSelectData.specialStat.type.ToString());
        specialStatValText.text = currentSelectData.specialStat.value.ToStatString(currentSelectData.specialStat.type);

        // A Set_Group_Id above 0 marks a set part. Only such parts show the set effect panel.
        if (currentSelectData.info.Set_Group_Id > 0)
        {
            equipSetEffectObj.SetActive(true);

            int setNum = userData.SetEffect(currentSelectData);

            for (int i=0;i<setEffectItems.Length;++i)
            {
                StatAbilityList.Data setData = new StatAbilityList.Data();

                setData.setNum = i+1;
                setData.type = currentSelectData.info.Set_Skill[i];
                setData.value = currentSelectData.info.Set_Skill_Value[i];
                // An entry is a preview when its index is at or above the value SetEffect returns.
                // With 2, the first two entries (setNum 1 and 2) show as active and the rest as
                // previews.
                setData.isPreview = setNum <= i;

                setEffectItems[i].SetData(setData);
            }
        }
        else
        {
            equipSetEffectObj.SetActive(false);
        }

        potenList.UpdateList(currentSelectData.potenDatas);
    }

    void UpdateEquipmentPreset()
    {
        // Reads the three slot ids of the current preset at row PresetNumber-1: column 0 is
        // helmet, 1 is armor and 2 is guntlet. An id of 0 or less shows an empty slot of that
        // type. SingleOrDefault throws if two parts share the id.
        int helmetId = userData.Preset[userData.PresetNumber-1][0];

        if (helmetId > 0)
        {
            presetItemHelmet.SetData(userData.GetDatas().SingleOrDefault((x) => { return x.id == helmetId; }));
        }
        else
        {
            presetItemHelmet.SetNoneType(Chart.KnightPartsType.Helmet);
        }

        int armorId = userData.Preset[userData.PresetNumber-1][1];

        if (armorId > 0)
        {
            presetItemArmor.SetData(userData.GetDatas().SingleOrDefault((x) => { return x.id == armorId; }));
        }
        else
        {
            presetItemArmor.SetNoneType(Chart.KnightPartsType.Armor);
        }

        int guntletId = userData.Preset[userData.PresetNumber-1][2];

        if (guntletId > 0)
        {
            presetItemGuntlet.SetData(userData.GetDatas().SingleOrDefault((x) => { return x.id == guntletId; }));
        }
        else
        {
            presetItemGuntlet.SetNoneType(Chart.KnightPartsType.Guntlet);
        }
    }

    public void ClickEquip()
    {
        // Needs a selected part. After equipping, the popup redraws and CompleteLevelup is called.
        userData.Equip(currentSelectData);

        UpdatePopup();

        DataManager.Instance.CompleteLevelup();
    }

    public void ClickLevelup()
    {
        if(currentSelectData.level >= currentSelectData.info.Max_Level)
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Bag/Avatar/Levelup/Info/Max_Level_Achieve"));
            return;
        }

        // Levelup runs only when UseCost returns true. The redraw then updates the button state
        // and the next cost.
        if(currentSelectData.level < currentSelectData.info.Max_Level && DataManager.Instance.UseCost(currentSelectData.GetLevelupCost()))
        {
            userData.Levelup(currentSelectData);

            UpdatePopup();
        }
    }

    public void ClickLevelupComplete()
    {
        // ClickLevelup does not call CompleteLevelup itself. It is called here, from the equipment
        // tab handler and from ClickEquip.
        DataManager.Instance.CompleteLevelup();
    }

    public void ClickkBreak()
    {
        if (currentSelectData.isLock)
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/KnightParts/Break/LockItem"));
            return;
        }

        if (currentSelectData.presetEquip.ToList().Contains(true))
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/KnightParts/Break/EquipItem"));
            return;
        }

        // The amount shown in the confirmation comes from GetBreakReward before anything changes.
        // The part is broken only after confirmation.
        CostItem.Data result = currentSelectData.GetBreakReward();

        StringBuilder buider = new StringBuilder();
        buider.AppendFormat(TextManager.Get("KnightEquip/Disassemble/Desc"), result.amount.ToCurrencyString(0));

        PopupManager.Instance.Message(buider.ToString(), true, (isConfirm)=>
        {
            if (isConfirm)
            {
                CostItem.Data reward = userData.Break(currentSelectData);

                // When Break returns null, the log, reward popup, save and redraw are all skipped.
                if (reward != null)
                {
                    List<CostItem.Data> temp = new List<CostItem.Data>();
                    temp.Add(reward);

                    FirebaseManager.RewardLog newLog = Util.GetFBRewardLog(temp);
                    // The log records the grade text of the broken part, a quantity of 1, and the
                    // before, reward and after values built by Util.GetFBRewardLog.
                    Singleton<FirebaseManager>.Instance.Log("log_parts_dis", new FirebaseManager.LogParam("used_type", GameManager.Instance.GetGradeInfo(currentSelectData.info.Parts_Grade).text),
                                                                             new FirebaseManager.LogParam("used_quan", "1"),
                                                                             new FirebaseManager.LogParam("reward_type", newLog.types),
                                                                             new FirebaseManager.LogParam("before_quan", newLog.before),
                                                                             new FirebaseManager.LogParam("reward_quan", newLog.amount),
                                                                             new FirebaseManager.LogParam("after_quan", newLog.after));


                    PopupManager.Instance.Open<PopupReward>((x) =>
                    {
                        x.SetData(reward);
                    });

                    userData.SaveData(dataBlockChain: true);

                    // The broken part no longer exists, so the selection is cleared before the
                    // redraw.
                    currentSelectData = null;

                    UpdatePopup();
                }
            }
        });
    }

    public void ClickLock()
    {
        // Passes the selected part to LockData. The redraw then shows lockButton or unlockButton
        // from isLock and updates the break button state.
        userData.LockData(currentSelectData);

        UpdatePopup();
    }

    public void ClickPotential()
    {
        PopupManager.Instance.Open<PopupKnightPartsPoten>((popup) =>
        {
            popup.SetData(currentSelectData);
        });
    }

    public void ClickPotentialRate()
    {
        PopupManager.Instance.Open<PopupKnightPartsPotenRate>((popup) =>
        {
            popup.SetType(currentSelectData.info.Parts_Type);
        });
    }

    public void ClickSort()
    {
        // Sorts the stored parts, then redraws so the list follows the new order.
        userData.Sort();
        
        UpdatePopup();
    }

    public void ClickBreakAll()
    {
        // Same filter as the break-all button: parts of the current type that are unlocked and in
        // no preset.
        KnightPartsList.Data[] breakList = userData.GetDatas().Where((x) => { return x.info.Parts_Type == (Chart.KnightPartsType)currentEquipmentTab; })
                                                              .Where((x) => { return !x.isLock; })
                                                              .Where((x) => { return !x.presetEquip.ToList().Contains(true); })
                                                              .ToArray();

        if (breakList == null || breakList.Length == 0)
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/KnightParts/Break/NoItem"));
            return;
        }

        // The confirmation shows the sum of each part's break reward amount. For example, three
        // parts worth 10 each show 30.
        double val = breakList.Select((x) => { return x.GetBreakReward(); }).Sum((x) => { return x.amount; });

        StringBuilder buider = new StringBuilder();
        buider.AppendFormat(TextManager.Get("KnightEquip/Disassemble/Desc"), val.ToCurrencyString(0));

        PopupManager.Instance.Message(buider.ToString(), true, (isConfirm) =>
        {
            if (isConfirm)
            {
                // The list is gathered again at confirmation and used only for the log, since
                // BreakAll selects its parts by type on its own.
                KnightPartsList.Data[] datas = userData.GetDatas().Where((x) => { return x.info.Parts_Type == (Chart.KnightPartsType)currentEquipmentTab; })
                                                                  .Where((x) => { return !x.isLock; })
                                                                  .Where((x) => { return !x.presetEquip.ToList().Contains(true); })
                                                                  .ToArray();

                List<CostItem.Data> reward = userData.BreakAll((KnightPartsType)currentEquipmentTab);

                if (reward != null && reward.Count > 0)
                {
                    FirebaseManager.RewardLog newLog = Util.GetFBRewardLog(reward);
                    // Groups the broken parts by grade for the log. Two groups of 2 and 3 parts
                    // give used_type as their two grade texts joined by a comma, and used_quan "2,
                    // 3".
                    IEnumerable<IGrouping<int, KnightPartsList.Data>> gridParts = datas.GroupBy((x) => { return x.info.Parts_Grade; });

                    StringBuilder gradeText = new StringBuilder();
                    StringBuilder countText = new StringBuilder();

                    foreach(IGrouping<int, KnightPartsList.Data> group in gridParts)
                    {
                        if (!string.IsNullOrEmpty(gradeText.ToString()))
                        {
                            gradeText.Append(", ");
                        }

                        if(!string.IsNullOrEmpty(countText.ToString()))
                        {
                            countText.Append(", ");
                        }

                        gradeText.Append(GameManager.Instance.GetGradeInfo(group.Key).text);
                        countText.Append(group.Count());
                    }

                    Singleton<FirebaseManager>.Instance.Log("log_parts_dis", new FirebaseManager.LogParam("used_type", gradeText.ToString()),
                                                                             new FirebaseManager.LogParam("used_quan", countText.ToString()),
                                                                             new FirebaseManager.LogParam("reward_type", newLog.types),
                                                                             new FirebaseManager.LogParam("before_quan", newLog.before),
                                                                             new FirebaseManager.LogParam("reward_quan", newLog.amount),
                                                                             new FirebaseManager.LogParam("after_quan", newLog.after));

                    PopupManager.Instance.Open<PopupReward>((x) =>
                    {
                        x.SetData(reward);
                    });

                    // The save comes after the reward popup opens; the selection is cleared
                    // because the selected part may have been broken.
                    userData.SaveData(dataBlockChain: true);

                    currentSelectData = null;

                    UpdatePopup();
                }
            }
        });


    }

    public void ClickCollection()
    {
        PopupManager.Instance.Open<PopupKnightPartsCollection>();
    }

    void UpdateShop()
    {
        Chart.ShopInfo[] shopDatas = DataManager.Instance.GetShopDatas();

        // Tab 1 lists knight parts products with no subcategory as packages, each with its buy
        // count from ShopData.
        if (currentShopTab == 1)
        {
            packageList.gameObject.SetActive(true);
            costList.gameObject.SetActive(false);

            Chart.ShopInfo[] target = shopDatas.Where((x) => { return x.Product_Category == Chart.ShopCategory.KnightParts && x.Product_Sub_Category == Chart.ShopSubCategory.None; }).ToArray();

            List<ShopList.Data> shopList = new List<ShopList.Data>();

            User.ShopData buyData = DataManager.Instance.GetTable<User.ShopData>("ShopData");

            for (int i=0;i<target.Length;++i)
            {
                ShopList.Data newData = new ShopList.Data();

                newData.buyCount = buyData.GetBuyCount(target[i]);
                newData.info = target[i];

                shopList.Add(newData);
            }

            packageList.UpdateList(shopList);
        }
        else
        {
            packageList.gameObject.SetActive(false);
            costList.gameObject.SetActive(true);
           
            // Any other tab lists knight parts material products. They are wrapped in one
            // ShopCostList group, and nothing is drawn when none exist.
            Chart.ShopInfo[] target = shopDatas.Where((x) => { return x.Product_Category == Chart.ShopCategory.KnightParts && x.Product_Sub_Category == Chart.ShopSubCategory.KnightPartsMTL; }).ToArray();

            if (target != null && target.Length > 0)
            {
                List<ShopList.Data> shopList = new List<ShopList.Data>();

                User.ShopData buyData = DataManager.Instance.GetTable<User.ShopData>("ShopData");

                for (int i = 0; i < target.Length; ++i)
                {
                    ShopList.Data newData = new ShopList.Data();

                    newData.buyCount = buyData.GetBuyCount(target[i]);
                    newData.info = target[i];

                    shopList.Add(newData);
                }

                List<ShopCostList.Data> costData = new List<ShopCostList.Data>();

                ShopCostList.Data newCostData = new ShopCostList.Data();

                newCostData.subCategory = Chart.ShopSubCategory.KnightPartsMTL;
                newCostData.datas = shopList;
                // The group's sort index comes from the first product before the list is ordered
                // by Sort_Index, so it depends on the order GetShopDatas returns.
                newCostData.sortIdx = newCostData.datas[0].info.Category_Sort_Index;

                newCostData.datas = newCostData.datas.OrderBy((x) => { return x.info.Sort_Index; }).ToList();

                costData.Add(newCostData);

                costList.UpdateList(costData);
            }
        }
    }
}
