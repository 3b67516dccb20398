/*
 * Shows a chat user's summary popup and offers actions on that user: open the full profile, block
 * or unblock, or report. SetData shows any supplied PlayerData that belongs to the uid, then asks
 * BackendChatManagerV2 to refresh the latest data asynchronously. Each SetData and each OnDisable
 * increments profileLoadGeneration, and callbacks compare it with the value they captured, so
 * replies meant for an earlier user or a disabled popup are dropped. A profile click made before
 * loading ends is remembered and served when the reply arrives.
 */
using static Chart;
using System;
using UnityEngine;
using UnityEngine.UI;

public class PopupChatUser : Popup
{
    [SerializeField] Spine.Unity.SkeletonGraphic characterSkeleton;
    [SerializeField] Text userNameText;

    User.PlayerData playerData;
    string userUid;
    string rawNickname;
    /// <summary>
    /// Incremented on every load and on disable; asynchronous callbacks capture it to tell whether
    /// the popup has moved on.
    /// </summary>
    int profileLoadGeneration;
    bool profileLoadComplete;
    bool latestProfileAvailable;
    /// <summary>
    /// Set when the profile button is clicked before loading finishes; the refresh callback clears
    /// it and opens the profile.
    /// </summary>
    bool openProfileWhenLoaded;

    [SerializeField] GameObject blockButton;
    [SerializeField] GameObject unblockButton;

    public void SetData(User.PlayerData playerData)
    {
        SetData(playerData != null ? playerData.inDate : null, playerData?.nickname, playerData);
    }

    public void SetData(string uid, string nickname, User.PlayerData playerData = null)
    {
        userUid = uid ?? string.Empty;
        SetNickname(nickname);
        profileLoadComplete = false;
        latestProfileAvailable = false;
        openProfileWhenLoaded = false;

        // Supplied data is shown only if no uid was given or its inDate equals the uid, so data
        // for another player is not displayed.
        bool usesFriendList = playerData != null && (string.IsNullOrEmpty(userUid) || string.Equals(playerData.inDate, userUid, StringComparison.Ordinal));
        ApplyPlayerData(usesFriendList ? playerData : null);
        UpdateBlockButtons();

        int loadGeneration = ++profileLoadGeneration;
        // With no uid or no chat manager there is nothing to refresh, so loading counts as done,
        // and the profile counts as available only if data was supplied.
        if (string.IsNullOrEmpty(userUid) || !BackendChatManagerV2.HasInstance)
        {
            profileLoadComplete = true;
            latestProfileAvailable = playerData != null;
            return;
        }

        string requestedUid = userUid;
        BackendChatManagerV2.Instance.RefreshSessionData(requestedUid, latestPlayerData =>
        {
            // Drops the reply if a newer SetData ran, the uid changed, or the popup is no longer
            // active and enabled.
            if (loadGeneration != profileLoadGeneration ||
                !string.Equals(requestedUid, userUid, StringComparison.Ordinal) ||
                !isActiveAndEnabled)
            {
                return;
            }

            // A reply whose inDate differs from the requested uid is treated as missing, and the
            // data already shown stays in place.
            bool latestAvailable = latestPlayerData != null &&
                string.Equals(latestPlayerData.inDate, requestedUid, StringComparison.Ordinal);
            if (latestAvailable)
                ApplyPlayerData(latestPlayerData);
            profileLoadComplete = true;
            latestProfileAvailable = latestAvailable;
            UpdateBlockButtons();

            if (openProfileWhenLoaded)
            {
                openProfileWhenLoaded = false;
                OpenLatestProfile();
            }
        });
    }

    public void SetData(string nickname)
    {
        SetData(string.Empty, nickname);
    }

    void ApplyPlayerData(User.PlayerData data)
    {
        playerData = data;
        if (playerData == null)
        {
            characterSkeleton.SetSkin(0, 0, 0, 0, 0, 0);
            return;
        }

        string latestNickname = playerData.nickname;
        if (!string.IsNullOrEmpty(latestNickname))
            SetNickname(latestNickname);

        int costumeWeaponSetId = GetCostumeSetId(playerData.GetEquipCostumeId(CostumeParts.Weapon));
        int costumeHeadSetId = GetCostumeSetId(playerData.GetEquipCostumeId(CostumeParts.Head));
        int costumeBodySetId = GetCostumeSetId(playerData.GetEquipCostumeId(CostumeParts.Body));
        // Any id found in slot 0 is passed as it is; 0 is used only when the array or the slot is
        // missing.
        int weaponEquipmentId = playerData.Equipments != null &&
            playerData.Equipments.Length > 0 &&
            playerData.Equipments[0] != null
                ? playerData.Equipments[0].id
                : 0;
        characterSkeleton.SetSkin(
            weaponEquipmentId,
            playerData.AvatarIdx,
            playerData.AvatarLimit,
            costumeWeaponSetId,
            costumeHeadSetId,
            costumeBodySetId);
    }

    void SetNickname(string nickname)
    {
        rawNickname = nickname ?? string.Empty;
        Crow.Guild.GuildNickname.Bind(userNameText, userUid, rawNickname);
    }

    /// <summary>
    /// Returns 0 for no set: a non-positive id, missing costume data or missing info all give 0.
    /// </summary>
    static int GetCostumeSetId(int costumeId)
    {
        if (costumeId <= 0)
            return 0;
        var costumeData = DataManager.Instance.GetCostumeData(costumeId);
        return costumeData?.info != null ? costumeData.info.Set_Id : 0;

    }

    void UpdateBlockButtons()
    {
        // Without a chat manager the user is shown as not blocked.
        bool isBlocked = BackendChatManagerV2.HasInstance &&
            BackendChatManagerV2.Instance.IsBlocked(userUid, rawNickname);
        blockButton.SetActive(!isBlocked);
        unblockButton.SetActive(isBlocked);
    }

    public void ClickOpenProfile()
    {
        // Defers the open until the refresh finishes, so a click made while loading never shows
        // data that is about to be replaced.
        if (!profileLoadComplete)
        {
            openProfileWhenLoaded = true;
            return;
        }

        OpenLatestProfile();
    }

    void OpenLatestProfile()
    {
        if (latestProfileAvailable && playerData != null)
        {
            // Captured so that the new popup's setup callback uses this object even if playerData
            // is replaced before the callback runs.
            var profileSnapshot = playerData;
            Singleton<PopupManager>.Instance.Open<PopupChatProfile>(x => x.SetData(profileSnapshot));
            return;
        }

        Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Chat/User_Info/Account/Not_Exist"));
    }

    public void ClickBlock()
    {
        int requestGeneration = profileLoadGeneration;
        string requestedUid = userUid;
        string requestedNickname = rawNickname;
        // Uid and nickname are captured at click time. The callback re-reads the block state from
        // the manager whatever the value of success, and it skips the update if the popup has
        // moved to another user or was disabled.
        BackendChatManagerV2.Instance.Block(requestedUid, requestedNickname, success =>
        {
            if (requestGeneration != profileLoadGeneration || !isActiveAndEnabled)
                return;
            bool blocked = BackendChatManagerV2.Instance.IsBlocked(requestedUid, requestedNickname);
            blockButton.SetActive(!blocked);
            unblockButton.SetActive(blocked);
        });
    }

    public void Unblock()
    {
        int requestGeneration = profileLoadGeneration;
        string requestedUid = userUid;
        string requestedNickname = rawNickname;
        // Mirrors ClickBlock: the same captured values and the same generation check, with the
        // button state re-read from the manager.
        BackendChatManagerV2.Instance.UnBlock(requestedUid, requestedNickname, success =>
        {
            if (requestGeneration != profileLoadGeneration || !isActiveAndEnabled)
                return;
            bool blocked = BackendChatManagerV2.Instance.IsBlocked(requestedUid, requestedNickname);
            blockButton.SetActive(!blocked);
            unblockButton.SetActive(blocked);
        });
    }

    public void ClickReport()
    {
        string requestedUid = userUid;
        string requestedNickname = rawNickname;
        // Passes the uid and raw nickname captured here, which the report popup uses to fetch this
        // user's messages.
        Singleton<PopupManager>.Instance.Open<PopupChatReport>(x => x.SetData(requestedUid, requestedNickname));
    }

    void OnDisable()
    {
        // Makes pending refresh and block callbacks stale and cancels any deferred profile open.
        profileLoadGeneration++;
        openProfileWhenLoaded = false;
    }
}
