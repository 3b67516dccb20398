/*
 * Binds one guild application to a list row: it shows the applicant's name, rounds the time left
 * up to whole hours, and wires accept, reject and profile buttons. Avatar and nickname data that
 * arrive later go through TryApplyProfile and TryApplyNickname. These accept the data only if the
 * uid, application id and BindingVersion still match the row's current binding. ResetProfile
 * increments BindingVersion, and it runs on every SetData, ClearProfile and OnDisable. As a
 * result, answers to requests made before a rebind or disable are refused.
 */
using static Chart;
using Crow.Guild;
using Spine.Unity;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// One pending-application row. Shows the applicant, the hours left before the
/// application expires, and accept / reject / profile controls.
/// </summary>
public class GuildApplicationItem : MonoBehaviour
{
    [SerializeField] private Text nameText;
    [SerializeField] private Text infoText;
    [SerializeField] private Button acceptButton;
    [SerializeField] private Button rejectButton;
    [SerializeField] private Button profileButton;
    /// <summary>Preview of the applicant's avatar.</summary>
    [SerializeField] private SkeletonGraphic profileSkeleton;

    /// <summary>
    /// Milliseconds in one hour, used to turn the expiry gap into hours.
    /// </summary>
    private const long HourMs = 3600000;

    public string BoundUid { get; private set; }
    public string BoundApplicationId { get; private set; }
    public long BoundAppliedAt { get; private set; }
    public long BoundExpiresAt { get; private set; }
    /// <summary>
    /// Callers capture this value when they ask for profile or nickname data and pass it back. Any
    /// reset in between makes the returned value stale.
    /// </summary>
    public int BindingVersion { get; private set; }
    public GuildChatProfile CurrentProfile { get; private set; }
    public bool ProfileAvailable { get; private set; }

    public void SetData(GuildApplication application, long nowMs, Action onAccept, Action onReject, Action onProfile = null)
    {
        // This must run first. It invalidates in-flight requests and removes the old
        // profile-button listener, because the profile listener below is added without its own
        // RemoveAllListeners.
        ClearProfile();
        BoundUid = application.Uid;
        BoundApplicationId = application.ApplicationId;
        BoundAppliedAt = application.AppliedAt;
        BoundExpiresAt = application.ExpiresAt;
        GuildNickname.Bind(nameText, application.Uid, GuildMemberItem.DisplayName(application.Uid, application.Nickname));

        // Ceiling division. For 90 minutes left: (5,400,000 + 3,599,999) / 3,600,000 = 2 hours. An
        // application that has already expired gives zero or less, and the result is clamped to 0.
        long hoursLeft = Math.Max(0, (application.ExpiresAt - nowMs + HourMs - 1) / HourMs);
        infoText.text = GuildText.Get("Application/Expires", hoursLeft);

        acceptButton.onClick.RemoveAllListeners();
        acceptButton.onClick.AddListener(() => onAccept?.Invoke());
        rejectButton.onClick.RemoveAllListeners();
        rejectButton.onClick.AddListener(() => onReject?.Invoke());
        if (profileButton != null && onProfile != null)
            profileButton.onClick.AddListener(() =>
            {
                // Checked at tap time, so a disabled row or one marked unavailable ignores the
                // click.
                if (isActiveAndEnabled && ProfileAvailable) onProfile();
            });
        // The profile becomes available only when a handler was given and the application has not
        // yet expired at nowMs.
        SetProfileAvailable(onProfile != null && application.ExpiresAt > nowMs);
    }

    public bool TryApplyProfile(string uid, string applicationId, int version, GuildChatProfile profile)
    {
        // Rejects data for a different applicant, a different application or an older binding, as
        // well as a null profile.
        if (!isActiveAndEnabled || string.IsNullOrEmpty(BoundUid) || BoundUid != uid
            || BoundApplicationId != applicationId || BindingVersion != version || profile == null)
        {
            return false;
        }
        // The same profile is already applied, so re-skinning is skipped but the call still counts
        // as a success.
        if (profile.Equals(CurrentProfile)) return true;
        CurrentProfile = profile;
        if (profileSkeleton != null)
        {
            profileSkeleton.Initialize(false);
            if (profileSkeleton.IsValid)
            {
                profileSkeleton.SetSkin(
                    profile.WeaponId,
                    profile.AvatarId,
                    profile.AvatarLimit,
                    profile.WeaponCostume,
                    profile.HeadCostume,
                    profile.BodyCostume);
            }
        }
        return true;
    }

    /// <summary>Apply a resolved nickname if the row is still bound to the same
    /// application and binding version.</summary>
    public bool TryApplyNickname(string uid, string applicationId, int version, string nickname)
    {
        if (!isActiveAndEnabled || string.IsNullOrEmpty(BoundUid) || BoundUid != uid
            || BoundApplicationId != applicationId || BindingVersion != version) return false;
        GuildNickname.Bind(nameText, uid, GuildMemberItem.DisplayName(uid, nickname));
        return true;
    }

    public void SetProfileAvailable(bool available)
    {
        // The profile can never become available on an unbound row, whatever the caller passes.
        ProfileAvailable = available && !string.IsNullOrEmpty(BoundUid) && !string.IsNullOrEmpty(BoundApplicationId);
        if (profileButton != null) profileButton.interactable = ProfileAvailable;
    }

    public void ResetProfile()
    {
        // Bumping the version makes every pending TryApply call for the previous binding return
        // false.
        BindingVersion++;
        CurrentProfile = null;
        SetProfileAvailable(false);
        if (profileSkeleton != null && profileSkeleton.IsValid)
            profileSkeleton.SetSkin(0, 0, 0, 0, 0, 0);
    }

    public void ClearProfile()
    {
        ResetProfile();
        BoundUid = null;
        BoundApplicationId = null;
        BoundAppliedAt = 0;
        BoundExpiresAt = 0;
        // Drops the profile handler added by SetData so a later rebind cannot stack a second one.
        if (profileButton != null) profileButton.onClick.RemoveAllListeners();
    }

    private void OnDisable()
    {
        // Clearing on disable keeps an inactive row from holding or accepting data for its last
        // applicant.
        ClearProfile();
        GuildNickname.Clear(nameText);
    }
}
