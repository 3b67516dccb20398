/*
 * Shows one guild member row: a name with nickname fallback, role and presence text, a role badge,
 * and kick, role-toggle, transfer and profile buttons chosen from the viewer's role.
 * BindingVersion is raised by every ResetProfile, which SetData and OnDisable both reach through
 * ClearProfile. A profile loader captures BoundUid and BindingVersion after SetData and hands them
 * to TryApplyProfile. That call skins the avatar only when the row is still active and bound to
 * the same UID and version. Presence is a coloured online tag or a coarse minutes, hours or days
 * age of LastSeen.
 */
using System;
using Crow.Guild;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

public class GuildMemberItem : MonoBehaviour
{
    [SerializeField] private Text nameText;
    [SerializeField] private Text roleText;
    [SerializeField] private GameObject masterBadge;
    [SerializeField] private Sprite masterSprite;
    [SerializeField] private Sprite submasterSprite;
    [SerializeField] private Button kickButton;
    [SerializeField] private Button roleButton;
    [SerializeField] private Text roleButtonText;
    [SerializeField] private Button transferButton;
    [SerializeField] private SkeletonGraphic profileSkeleton;
    [SerializeField] private Button profileButton;
    /// <summary>
    /// Hex colour used in a rich-text color tag for online members.
    /// </summary>
    private const string OnlineColor = "#3FBF5F";

    /// <summary>
    /// Callbacks for one row; a null entry gives its button no listener, though the button's
    /// visibility still follows the permission checks.
    /// </summary>
    public struct Actions
    {
        public Action Kick, ToggleRole, Transfer, OpenProfile;
    }

    /// <summary>Bound member identity: late profile results must never write a recycled row.</summary>
    public string BoundUid { get; private set; }
    /// <summary>
    /// Copied from the member on SetData and zeroed on clear; it plays no part in TryApplyProfile.
    /// </summary>
    public long BoundEpoch { get; private set; }
    /// <summary>
    /// Raised by every ResetProfile; a loader compares its captured value in TryApplyProfile.
    /// </summary>
    public int BindingVersion { get; private set; }
    public GuildChatProfile CurrentProfile { get; private set; }

    /// <summary>Falls back to the last six characters of the UID when no nickname is set.</summary>
    public static string DisplayName(string uid, string nickname)
    {
        if (!string.IsNullOrEmpty(nickname)) return nickname;
        uid = uid ?? string.Empty;
        // Example: "abcdefgh12" becomes an ellipsis followed by "efgh12"; six characters or fewer
        // are returned unchanged, and null becomes empty.
        return uid.Length <= 6 ? uid : "…" + uid.Substring(uid.Length - 6);
    }

    public void SetData(GuildMember member, GuildMyState viewer, string viewerUid, Actions actions)
    {
        // Clearing first bumps the version, so pending profile results for the previous member are
        // dropped.
        ClearProfile();
        BoundUid = member.Uid;
        BoundEpoch = member.Epoch;
        GuildNickname.Bind(nameText, member.Uid, DisplayName(member.Uid, member.Nickname), null);
        roleText.text = GuildText.Get("Role/" + member.Role)
            + " · "
            + PresenceText(member, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // Pooled scroll content must not leave the previous role's badge visible.
        if (masterSprite != null && submasterSprite != null)
        {
            // When both sprites are set the badge needs an Image; a plain member gets a null
            // sprite and the badge is hidden.
            var image = masterBadge.GetComponent<Image>();
            image.sprite = member.IsMaster ? masterSprite
                : member.IsSubmaster ? submasterSprite : null;
            masterBadge.SetActive(image.sprite != null);
        }
        else masterBadge.SetActive(member.IsMaster);

        bool isSelf = member.Uid == viewerUid;
        bool viewerMaster = viewer != null && viewer.IsMaster;
        bool viewerSubmaster = viewer != null && viewer.Role == "submaster";
        // Masters may kick anyone but themselves and the master; submasters may kick only plain
        // members.
        bool canKick = !isSelf && !member.IsMaster
            && (viewerMaster || (viewerSubmaster && member.Role == "member"));
        // Role toggling and transfer are master-only and never target the viewer or the master.
        bool canManageRole = !isSelf && !member.IsMaster && viewerMaster;
        Bind(kickButton, canKick, actions.Kick);
        Bind(roleButton, canManageRole, actions.ToggleRole);
        Bind(transferButton, canManageRole, actions.Transfer);
        if (canManageRole)
        {
            roleButtonText.text = GuildText.Get(member.IsSubmaster ? "Member/Demote" : "Member/Promote");
        }
        // The profile button is always shown, including on the viewer's own row.
        Bind(ProfileButton(), true, actions.OpenProfile);
    }

    public static string PresenceText(GuildMember member, long nowMs)
    {
        if (member.Online)
            return "<color=" + OnlineColor + ">" + GuildLocalization.T("접속 중") + "</color>";
        if (member.LastSeen <= 0) return "-";
        // Clamped at 0 so a LastSeen ahead of nowMs reads as just now; integer division floors, so
        // 119 minutes shows as 1 hour and 2879 as 1 day.
        long minutes = Math.Max(0, nowMs - member.LastSeen) / 60000;
        if (minutes < 1) return GuildLocalization.T("방금 전");
        if (minutes < 60) return GuildLocalization.T("{0}분 전", minutes);
        if (minutes < 1440) return GuildLocalization.T("{0}시간 전", minutes / 60);
        return GuildLocalization.T("{0}일 전", minutes / 1440);
    }

    private Button ProfileButton()
    {
        if (profileButton != null) return profileButton;
        // Falls back to a Button on the row itself, adding one if absent; the result is cached in
        // the field.
        profileButton = GetComponent<Button>();
        if (profileButton == null)
        {
            profileButton = gameObject.AddComponent<Button>();
            // Prefab Images remain the visual owner; the row only gains an invisible hit area.
            profileButton.transition = Selectable.Transition.None;
        }
        return profileButton;
    }

    public bool TryApplyProfile(string uid, int version, GuildChatProfile profile)
    {
        if (!isActiveAndEnabled || string.IsNullOrEmpty(BoundUid) || BoundUid != uid
            || BindingVersion != version || profile == null) return false;
        // An equal profile skips touching the skeleton but still counts as applied.
        if (profile.Equals(CurrentProfile)) return true;
        CurrentProfile = profile;
        if (profileSkeleton != null)
        {
            // The skeleton is initialized without overwrite and skinned only if it is then valid.
            profileSkeleton.Initialize(false);
            if (profileSkeleton.IsValid)
                ExtensionMethods.SetSkin(profileSkeleton, profile.WeaponId, profile.AvatarId, profile.AvatarLimit,
                    profile.WeaponCostume, profile.HeadCostume, profile.BodyCostume);
        }
        return true;
    }

    public void ResetProfile()
    {
        BindingVersion++;
        CurrentProfile = null;
        // A previous skin must never remain visible when the row is rebound or reset.
        if (profileSkeleton != null && profileSkeleton.IsValid)
            ExtensionMethods.SetSkin(profileSkeleton, 0, 0, 0, 0, 0, 0);
    }

    public void ClearProfile()
    {
        ResetProfile();
        BoundUid = null;
        BoundEpoch = 0;
    }

    // Unbind here so a pooled/deactivated object keeps no member identity.
    private void OnDisable()
    {
        ClearProfile();
        GuildNickname.Clear(nameText);
    }

    private static void Bind(Button button, bool visible, Action action)
    {
        // Listeners are always removed, so a hidden button or a null action keeps no click from an
        // earlier binding.
        button.gameObject.SetActive(visible);
        button.onClick.RemoveAllListeners();
        if (visible && action != null) button.onClick.AddListener(() => action());
    }
}
