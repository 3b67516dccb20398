/*
 * Shows one slot of the raid room. The slot shows an empty placeholder until a nickname is set,
 * then the character, rank and battle score. These are loaded locally for the local user or
 * fetched by nickname for others. A pending invite shows a waiting marker and a 30-second timer;
 * if the slot is still waiting when the timer ends, the raid popup is told to finish the invite.
 * Cancelling does the same at once. The room host sees a kick button on other users' slots, which
 * asks for confirmation first.
 */
using System.Collections;
using System.Text;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

public class RaidUserListItem : ListItem<RaidUserList.Data>
{
    [SerializeField] private GameObject characterObj;
    [SerializeField] private SkeletonGraphic character;
    [SerializeField] private Text nicknameText, rankText, battleScoreText;
    [SerializeField] private GameObject waitingObj, noneObj, kickObj;

    /// <summary>
    /// Seconds before an unanswered invite is handed back to the popup.
    /// </summary>
    private const float inviteWaitTime = 30f;

    private Coroutine inviteWaitingCoroutine;
    /// <summary>
    /// Every call starts from the empty placeholder, so a reused item shows nothing stale before
    /// the new data loads.
    /// </summary>
    public override void SetData(RaidUserList.Data data)
    {
        base.SetData(data);
        noneObj.SetActive(true);
        characterObj.SetActive(false);
        if (!string.IsNullOrEmpty(data.nickName))
        {
            if (data.isMine)
            {
                //자신의 정보
                SetPlayerData(Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData"));
            }
            else
            {
                // The fetch answers through a callback, so the character may appear after SetData
                // has already returned.
                Singleton<BackendManager>.Instance.GetUserDataByNickname(data.nickName, (playerData =>
                {
                    SetPlayerData(playerData);
                }));
            }
        }

        waitingObj.SetActive(data.isWaiting);
        // A timer starts only when none is running, and the early return keeps it alive. In every
        // other case, a running timer is stopped, including when a second waiting update arrives
        // while one runs.
        if (data.isWaiting && inviteWaitingCoroutine == null)
        {
            //초대 초단위 카운트
            inviteWaitingCoroutine = StartCoroutine(CheckWaitInvite());
            return;
        }

        if (inviteWaitingCoroutine != null)
        {
            //카운트 해제
            StopCoroutine(inviteWaitingCoroutine);
            inviteWaitingCoroutine = null;
        }
    }

    private void SetPlayerData(User.PlayerData playerData)
    {
        // The nickname check drops a late fetch result once this item has been given another
        // user's data.
        if(playerData != null && data.nickName == playerData.nickname)
        {
            noneObj.SetActive(false);
            characterObj.SetActive(true);
            character.gameObject.SetActive(true);
            character.SetSkin(playerData);
            nicknameText.text = playerData.nickname;
            // The rank format takes the rank, the nickname and a color; white is used when the
            // chat manager is absent.
            rankText.text = string.Format(TextManager.Get("Chat/Chatting_Output/Info/User_Rank_Name"), playerData.BattleScoreRank, playerData.nickname, Singleton<BackendChatManagerV2>.HasInstance ? Singleton<BackendChatManagerV2>.Instance.GetRankColor(playerData.BattleScoreRank) : "#ffffff");
            battleScoreText.text = playerData.BattleScore.ToCurrencyString();
            // Only the room host sees the kick button, and never on their own slot.
            kickObj.SetActive(Singleton<BackendMatchManager>.Instance.isWaitingRoomHost 
                              && playerData.nickname != Singleton<FirebaseAuthManager>.Instance.Nickname);
        }
    }

    public void ClickNone()
    {
        Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRaid>().ClickFriendList();
    }

    IEnumerator CheckWaitInvite()
    {
        yield return Yielders.Get(inviteWaitTime);
        // The handle is cleared before the check, so a later SetData can start a new timer.
        inviteWaitingCoroutine = null;
        
        if (data.isWaiting)
        {
            //초대 응답 없거나 거절 하거나, 초대 성공했거나.
            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRaid>().FinishWaitInviteFriend(data);
        }
    }

    public void ClickCancelInvite()
    {
        if (data.isWaiting)
        {
            //초대 취소
            Singleton<PopupManager>.Instance.GetCurrentPopup<PopupRaid>().FinishWaitInviteFriend(data);

            // Stopping the timer after the popup is told keeps the same invite from being finished
            // a second time when the timer ends.
            if (inviteWaitingCoroutine != null)
            {
                StopCoroutine(inviteWaitingCoroutine);
                inviteWaitingCoroutine = null;
            }
        }
    }

    public void ClickKick()
    {
        string msg = new StringBuilder().AppendFormat(TextManager.Get("Popup/RaidKnight/AskKickUser"), data.nickName).ToString();
        // The kick is sent only if the user confirms the message.
        Singleton<PopupManager>.Instance.Message(msg, true, (isConfirm =>
        {
            if (isConfirm)
            {
                Singleton<BackendMatchManager>.Instance.KickUser(data.nickName);
            }
        }));
    }
}
