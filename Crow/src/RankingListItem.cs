/*
 * Displays one ranking row in three modes: ordinary leaderboard data through SetData, arena
 * entries through SetArenaSnapshot, and, when externalPresentationOnly is set, plain external
 * snapshots, where every other entry point returns early. Arena rows can dress the Spine skeleton
 * in a composed skin. The authored skin and slot attachments are captured first, so
 * RestoreArenaOwnAppearance can undo the override when a snapshot goes stale (checked in
 * LateUpdate), when the row is disabled, or when it is rebound. SetArenaPublicAppearance only
 * works after SetArenaSnapshot has stored a podium rank and the same entry uid. Asynchronous
 * user-data callbacks compare the bound data by reference, so a reply for an earlier binding is
 * dropped.
 */
using System;
using System.Globalization;
using BackendCustom;
using Crow.Arena;
using UnityEngine;
using UnityEngine.UI;

public class RankingListItem : ListItem<RankData>
{
    [SerializeField] private Image rankingFrame;
    [SerializeField] private Text rankingText;
    [SerializeField] private Text nicknameText;
    [SerializeField] private Text scoreText;
    [SerializeField] private Sprite frameSprite1;
    [SerializeField] private Sprite frameSprite2;
    [SerializeField] private Sprite frameSprite3;
    [SerializeField] private CostItem rewardItem;
    [SerializeField] private Spine.Unity.SkeletonGraphic skeleton;
    /// <summary>
    /// When true, SetData, the arena methods and clicks do nothing, and only SetExternalSnapshot
    /// and ClearExternalSnapshot change the row.
    /// </summary>
    [SerializeField] private bool externalPresentationOnly;

    /// <summary>
    /// True between SetExternalSnapshot and ClearExternalSnapshot; ExternalBound also requires
    /// external mode.
    /// </summary>
    private bool externalBound;
    /// <summary>
    /// The Text whose supportRichText was overridden, paired with its original flag so
    /// RestoreArenaNicknameStyle can put it back.
    /// </summary>
    private Text arenaNicknameText;
    private bool arenaNicknameRichText;
    /// <summary>
    /// Non-null only while a composed skin from this snapshot is shown; LateUpdate uses it to
    /// detect staleness.
    /// </summary>
    private ArenaOwnAppearanceSnapshot arenaAppearance;
    private ArenaPublicAppearanceSnapshot arenaPublicAppearance;
    private string arenaPublicViewerUid;
    /// <summary>
    /// Set only by SetArenaSnapshot; the public appearance path requires this uid to match and the
    /// rank to be 1 to 3.
    /// </summary>
    private string arenaBoundEntryUid;
    private int arenaPublicViewerGeneration;
    private int arenaBoundRank;
    /// <summary>
    /// True from a successful capture until restore; the captured skeleton, skin and per-slot
    /// attachments below are what restore writes back.
    /// </summary>
    private bool arenaAppearanceApplied;
    private Spine.Skeleton arenaAppearanceSkeleton;
    private Spine.Skin arenaAuthoredSkin;
    private Spine.Attachment[] arenaAuthoredAttachments;
    private User.PlayerData playerData;

    public bool ExternalPresentationOnly => externalPresentationOnly;
    public bool ExternalBound => externalPresentationOnly && externalBound;

    public void SetArenaOwnAppearance(ArenaOwnAppearanceSnapshot appearance)
    {
        if (externalPresentationOnly) return;
        // Restoring first matters: otherwise the capture would record the previous composed skin
        // as authored, and a later restore would keep that override.
        RestoreArenaOwnAppearance();
        if (skeleton == null || !ArenaOwnAppearanceCapture.IsCurrent(appearance)) return;
        try
        {
            // The capture sets arenaAppearanceApplied before composing, so if Compose or
            // ApplyArenaSkin throws, the catch can still roll the skeleton back.
            if (!CaptureArenaAuthoredAppearance()) return;
            arenaAppearance = appearance;
            ApplyArenaSkin(ArenaAppearanceComposer.Compose(arenaAppearanceSkeleton.Data, appearance, arenaAuthoredSkin));
        }
        catch
        {
            RestoreArenaOwnAppearance();
        }
    }

    /// <summary>
    /// Shows another player's apparel on a podium card. It returns without change unless the row
    /// was bound by SetArenaSnapshot with rank 1 to 3 and the same uid, the snapshot belongs to
    /// that uid, the entry is not the viewer's own, and the viewer identity and generation are
    /// still current.
    /// </summary>
    public void SetArenaPublicAppearance(
        ArenaPublicAppearanceSnapshot appearance,
        string boundEntryUid,
        string viewerUid,
        int viewerGeneration)
    {
        if (externalPresentationOnly) return;
        RestoreArenaOwnAppearance();
        // Public apparel stays limited to the three podium cards. Lower entries keep their ordinary skeleton.
        if (skeleton == null || appearance == null ||
            arenaBoundRank < 1 || arenaBoundRank > 3 ||
            string.IsNullOrEmpty(boundEntryUid) ||
            !string.Equals(boundEntryUid, arenaBoundEntryUid, StringComparison.Ordinal) ||
            !string.Equals(boundEntryUid, appearance.Uid, StringComparison.Ordinal) ||
            string.Equals(boundEntryUid, viewerUid, StringComparison.Ordinal) ||
            !ArenaOwnAppearanceCapture.IsCurrentIdentity(viewerUid, viewerGeneration))
            return;

        try
        {
            if (!CaptureArenaAuthoredAppearance()) return;
            // With no DataManager instance yet, a null costume chart is passed to the composer.
            var costumes = Singleton<DataManager>.HasInstance
                ? Singleton<DataManager>.Instance.GetChart<Chart.CostumeTable>("Costume")
                : null;
            var target = ArenaAppearanceComposer.ComposePublic(
                arenaAppearanceSkeleton.Data,
                appearance,
                costumes,
                arenaAuthoredSkin);
            if (!ArenaOwnAppearanceCapture.IsCurrentIdentity(viewerUid, viewerGeneration))
            {
                // The viewer's identity changed meanwhile. Restore the list's own skeleton
                // rather than retaining the public preview.
                RestoreArenaOwnAppearance();
                return;
            }
            // The viewer identity and snapshot are stored so LateUpdate can revalidate them every
            // frame.
            arenaPublicAppearance = appearance;
            arenaPublicViewerUid = viewerUid;
            arenaPublicViewerGeneration = viewerGeneration;
            ApplyArenaSkin(target);
        }
        catch
        {
            RestoreArenaOwnAppearance();
        }
    }

    /// <summary>
    /// Makes sure the SkeletonGraphic has built its native skeleton without forcing a rebuild, then
    /// records that skeleton, its current skin and each slot's current attachment by slot index.
    /// Returns false and records nothing when no native skeleton exists.
    /// </summary>
    private bool CaptureArenaAuthoredAppearance()
    {
        skeleton.Initialize(false);
        var nativeSkeleton = skeleton.Skeleton;
        if (nativeSkeleton == null) return false;

        arenaAppearanceSkeleton = nativeSkeleton;
        arenaAuthoredSkin = nativeSkeleton.Skin;
        arenaAuthoredAttachments = new Spine.Attachment[nativeSkeleton.Slots.Count];
        for (int i = 0; i < nativeSkeleton.Slots.Count; i++)
            arenaAuthoredAttachments[i] = nativeSkeleton.Slots.Items[i].Attachment;
        arenaAppearanceApplied = true;
        return true;
    }

    /// <summary>
    /// Setting the skin and then resetting slots to the setup pose swaps in the new skin's
    /// attachments. Reapplying the current animation state puts the animated pose back, the
    /// "sample" slot's attachment is cleared, and SetAllDirty forces a UI redraw.
    /// </summary>
    private void ApplyArenaSkin(Spine.Skin skin)
    {
        arenaAppearanceSkeleton.SetSkin(skin);
        arenaAppearanceSkeleton.SetSlotsToSetupPose();
        skeleton.AnimationState?.Apply(arenaAppearanceSkeleton);
        var sampleSlot = arenaAppearanceSkeleton.FindSlot("sample");
        if (sampleSlot != null) sampleSlot.Attachment = null;
        skeleton.SetAllDirty();
    }

    /// <summary>
    /// Does nothing unless a capture happened. The skeleton is only written back if the
    /// SkeletonGraphic still holds the same native skeleton object, since re-initialisation would
    /// have replaced it. Attachments are copied back by index only when the slot count still equals
    /// the captured length.
    /// </summary>
    private void RestoreArenaOwnAppearance()
    {
        if (!arenaAppearanceApplied) return;
        if (skeleton != null && skeleton.Skeleton == arenaAppearanceSkeleton)
        {
            arenaAppearanceSkeleton.SetSkin(arenaAuthoredSkin);
            arenaAppearanceSkeleton.SetSlotsToSetupPose();
            if (arenaAuthoredAttachments != null && arenaAuthoredAttachments.Length == arenaAppearanceSkeleton.Slots.Count)
                for (int i = 0; i < arenaAuthoredAttachments.Length; i++)
                    arenaAppearanceSkeleton.Slots.Items[i].Attachment = arenaAuthoredAttachments[i];
            skeleton.SetAllDirty();
        }
        // Forget even after torn-down objects, preventing stale restore handles from
        // leaking into the next captured skeleton.
        arenaAppearanceApplied = false;
        arenaAppearance = null;
        arenaPublicAppearance = null;
        arenaPublicViewerUid = null;
        arenaPublicViewerGeneration = 0;
        arenaAppearanceSkeleton = null;
        arenaAuthoredSkin = null;
        arenaAuthoredAttachments = null;
    }

    private void LateUpdate()
    {
        // If the apparel changes while the list item holds an own-appearance preview,
        // fall back to the authored figure.
        if (arenaAppearance != null && !ArenaOwnAppearanceCapture.IsCurrent(arenaAppearance))
            RestoreArenaOwnAppearance();
        // Identity or binding changed while this list item retains a public preview: discard it.
        if (arenaPublicAppearance != null &&
            (!ArenaOwnAppearanceCapture.IsCurrentIdentity(arenaPublicViewerUid, arenaPublicViewerGeneration) ||
             !string.Equals(arenaBoundEntryUid, arenaPublicAppearance.Uid, StringComparison.Ordinal)))
            RestoreArenaOwnAppearance();
    }

    /// <summary>
    /// A hidden or pooled row drops any apparel preview, and an external row is also blanked, so it
    /// reappears empty.
    /// </summary>
    private void OnDisable()
    {
        RestoreArenaOwnAppearance();
        if (externalPresentationOnly) ClearExternalSnapshot();
    }

    /// <summary>
    /// Rank 0 shows a dash placeholder and a negative rank throws. Rich text is turned off on the
    /// rank and score labels, so the given strings show literally. Example: rank 2 shows "2" with
    /// frameSprite2 at native size, and rank 7 hides the frame. The skeleton and reward icon are
    /// always hidden.
    /// </summary>
    public void SetExternalSnapshot(int rank, string nickname, string score)
    {
        if (!externalPresentationOnly) return;
        if (rank < 0) throw new ArgumentOutOfRangeException(nameof(rank));

        // Besides dropping any apparel override, this clears data, player data, click callbacks
        // and focus left from an earlier binding.
        ResetArenaBinding();
        externalBound = true;
        Crow.Guild.GuildNickname.Clear(nicknameText);
        if (rankingText != null)
        {
            rankingText.supportRichText = false;
            rankingText.text = rank == 0 ? "—" : rank.ToString(CultureInfo.InvariantCulture);
        }
        if (nicknameText != null) nicknameText.text = nickname ?? string.Empty;
        if (scoreText != null)
        {
            scoreText.supportRichText = false;
            scoreText.text = score ?? string.Empty;
        }
        if (rankingFrame != null)
        {
            var frame = rank == 1 ? frameSprite1 :
                rank == 2 ? frameSprite2 :
                rank == 3 ? frameSprite3 : null;
            rankingFrame.gameObject.SetActive(frame != null);
            rankingFrame.sprite = frame;
            if (frame != null) rankingFrame.SetNativeSize();
        }
        if (skeleton != null) skeleton.gameObject.SetActive(false);
        if (rewardItem != null) rewardItem.gameObject.SetActive(false);
    }

    /// <summary>
    /// Blanks the external row. It does not reactivate the skeleton or the reward icon that
    /// SetExternalSnapshot hid.
    /// </summary>
    public void ClearExternalSnapshot()
    {
        if (!externalPresentationOnly) return;

        ResetArenaBinding();
        externalBound = false;
        Crow.Guild.GuildNickname.Clear(nicknameText);
        if (rankingText != null) rankingText.text = string.Empty;
        if (scoreText != null) scoreText.text = string.Empty;
        if (rankingFrame != null)
        {
            rankingFrame.sprite = null;
            rankingFrame.gameObject.SetActive(false);
        }
    }
    
    /// <summary>
    /// Binds an arena leaderboard entry: rank must be at least 1 and rating non-negative, or it
    /// throws. A blank nickname becomes "Guest", and others are trimmed. Rating 12345 is formatted
    /// with N0 in the invariant culture as "12,345" and inserted into the localized points text.
    /// For ranks above 3 the frame object is hidden and its sprite is left unchanged.
    /// </summary>
    public void SetArenaSnapshot(int rank, string nickname, int rating, string uid = null)
    {
        if (externalPresentationOnly) return;
        if (rank <= 0) throw new ArgumentOutOfRangeException(nameof(rank));
        if (rating < 0) throw new ArgumentOutOfRangeException(nameof(rating));
        // The reset clears the uid and rank, so it has to run before they are stored.
        ResetArenaBinding();
        arenaBoundEntryUid = uid;
        arenaBoundRank = rank;

        if (rankingText != null)
            rankingText.text = rank.ToString(CultureInfo.InvariantCulture);
        if (nicknameText != null)
            Crow.Guild.GuildNickname.Bind(nicknameText, uid,
                string.IsNullOrWhiteSpace(nickname) ? "Guest" : nickname.Trim());
        if (scoreText != null)
            scoreText.text = Crow.Arena.ArenaText.Get("Ranking/Points", rating.ToString("N0", CultureInfo.InvariantCulture));
        if (rankingFrame != null)
        {
            rankingFrame.gameObject.SetActive(rank <= 3);
            var frame = rank == 1 ? frameSprite1 :
                rank == 2 ? frameSprite2 :
                rank == 3 ? frameSprite3 : null;
            if (frame != null) rankingFrame.sprite = frame;
        }
    }

    public void ClearArenaSnapshot()
    {
        if (externalPresentationOnly) return;
        ResetArenaBinding();
        if (rankingText != null) rankingText.text = "";
        Crow.Guild.GuildNickname.Clear(nicknameText);
        if (nicknameText != null) nicknameText.text = "";
        if (scoreText != null) scoreText.text = "";
        if (rankingFrame != null) rankingFrame.gameObject.SetActive(false);
    }

    /// <summary>
    /// Returns the row to an unbound state and turns rich text off on the nickname label. The
    /// original flag is saved only when the label differs from the one already recorded. Example:
    /// the first call saves true and sets false. A second call sees the same label and keeps the
    /// saved true rather than overwriting it with the current false.
    /// </summary>
    private void ResetArenaBinding()
    {
        RestoreArenaOwnAppearance();
        arenaBoundEntryUid = null;
        arenaBoundRank = 0;
        data = null;
        playerData = null;
        clickEvent = null;
        clickCountEvent = null;
        Focus(false);
        if (arenaNicknameText != nicknameText)
        {
            RestoreArenaNicknameStyle();
            if (nicknameText != null)
            {
                arenaNicknameText = nicknameText;
                arenaNicknameRichText = nicknameText.supportRichText;
            }
        }
        if (nicknameText != null) nicknameText.supportRichText = false;
    }

    /// <summary>
    /// Writes the saved rich-text flag back and forgets the label, so the next ResetArenaBinding
    /// records it afresh.
    /// </summary>
    private void RestoreArenaNicknameStyle()
    {
        if (arenaNicknameText != null)
            arenaNicknameText.supportRichText = arenaNicknameRichText;
        arenaNicknameText = null;
    }

    /// <summary>
    /// Ordinary leaderboard path. It drops the arena binding and restores the nickname's rich-text
    /// flag before storing data. Null data shows the viewer's placeholder row: rank 0 in the rank
    /// text, the local nickname and the no-record message.
    /// </summary>
    public override void SetData(RankData data)
    {
        if (externalPresentationOnly) return;
        RestoreArenaOwnAppearance();
        arenaBoundEntryUid = null;
        arenaBoundRank = 0;
        RestoreArenaNicknameStyle();
        base.SetData(data);
        
        if (data == null)
        {
            if (rankingFrame != null) rankingFrame.gameObject.SetActive(false);
            if (rankingText != null)
                rankingText.text = rankingText.text = string.Format(TextManager.Get("Ranking/Desc/User_Rank"), 0);

            if (nicknameText != null)
                Crow.Guild.GuildNickname.BindSelf(nicknameText, Singleton<BackendManager>.Instance.nickName);
            if (scoreText != null)
                scoreText.text = TextManager.Get("Dungeon/IdleRankStage/Ranking/Desc/My_Rank/None_Record");
        }
        else
        {
            // Rank is compared as a string. "1" to "3" get a frame and the bare number, and
            // anything else, such as "15", is formatted into the localized user-rank text with the
            // frame hidden.
            switch (data.rank.N)
            {
                case "1":
                    if (rankingFrame != null)
                    {
                        rankingFrame.gameObject.SetActive(true);
                        rankingFrame.sprite = frameSprite1;
                        rankingFrame.SetNativeSize();
                    }

                    if (rankingText != null)
                        rankingText.text = data.rank.N;
                    break;
                case "2":
                    if (rankingFrame != null)
                    {
                        rankingFrame.gameObject.SetActive(true);
                        rankingFrame.sprite = frameSprite2;
                        rankingFrame.SetNativeSize();
                    }

                    if (rankingText != null)
                        rankingText.text = data.rank.N;
                    break;
                case "3":
                    if (rankingFrame != null)
                    {
                        rankingFrame.gameObject.SetActive(true);
                        rankingFrame.sprite = frameSprite3;
                        rankingFrame.SetNativeSize();
                    }

                    if (rankingText != null)
                        rankingText.text = data.rank.N;
                    break;
                default:
                    if (rankingFrame != null)
                        rankingFrame.gameObject.SetActive(false);
                    if (rankingText != null)
                        rankingText.text = string.Format(TextManager.Get("Ranking/Desc/User_Rank"), data.rank.N);
                    break;
            }

            // The nickname comes from the record first. A backend lookup runs only when no real
            // name was found and there is no skeleton, because the skeleton path's own fetch
            // applies the nickname in its callback.
            if (!ApplySnapshotNickname(data) && skeleton == null)
                LoadPlayerNickname(data);
            // Parsing with the invariant culture reads "1234.5" the same way on every device
            // locale.
            scoreText.text = double.Parse(data.score.N, CultureInfo.InvariantCulture).ToCurrencyString();

            if (skeleton != null)
            {
                // The viewer's own record uses the local PlayerData table and the parameterless
                // SetSkin, and other players are fetched from the backend.
                if (data.gamerIndate.S == Singleton<FirebaseAuthManager>.Instance.UserId)
                {
                    this.playerData = Singleton<DataManager>.Instance.GetTable<User.PlayerData>("PlayerData");
                    skeleton.SetSkin();
                }
                else
                {
                    Singleton<BackendManager>.Instance.GetUserData(data.gamerIndate.S, (playerData) =>
                    {
                        // The row may have been rebound before the reply arrived; a reference
                        // mismatch means the reply belongs to an earlier binding and is ignored.
                        if (!ReferenceEquals(this.data, data)) return;

                        this.playerData = playerData;
                        if (playerData == null) return;

                        ApplyPlayerNickname(data, playerData);
                        int costumeSetId1 = 0;
                        int costumeSetId2 = 0;
                        int costumeSetId3 = 0;
                        // Costume set ids are read only when at least two costume slots exist, and
                        // the third is optional. A slot whose costume data is not found leaves its
                        // id at 0.
                        if (playerData.CostumeEquipments?.Length >= 2)
                        {
                            var data1 = Singleton<DataManager>.Instance.GetCostumeData(playerData.CostumeEquipments[0].id);
                            var data2 = Singleton<DataManager>.Instance.GetCostumeData(playerData.CostumeEquipments[1].id);
                            var data3 = playerData.CostumeEquipments.Length > 2 ? Singleton<DataManager>.Instance.GetCostumeData(playerData.CostumeEquipments[2].id) : null;
                            if (data1 != null)
                            {
                                costumeSetId1 = data1.info.Set_Id;
                            }

                            if (data2 != null)
                            {
                                costumeSetId2 = data2.info.Set_Id;
                            }
                            if (data3 != null)
                            {
                                costumeSetId3 = data3.info.Set_Id;
                            }
                        }

                        // The first equipment id is used, or 0 when the player has none.
                        skeleton.SetSkin(playerData.Equipments?.Length > 0 ? playerData.Equipments[0].id : 0, playerData.AvatarIdx, playerData.AvatarLimit, costumeSetId1, costumeSetId2, costumeSetId3);
                    });
                }
            }
        }
    }

    /// <summary>
    /// Nickname precedence: the local nickname for the viewer's own record, then the record's
    /// nickname, then its guest nickname, and finally "Guest". Returns true only when a real name
    /// was bound, and false for the "Guest" fallback.
    /// </summary>
    private bool ApplySnapshotNickname(RankData rankData)
    {
        string recordUid = rankData.gamerIndate?.S;
        if (recordUid == Singleton<FirebaseAuthManager>.Instance.UserId)
        {
            string nickname = Singleton<BackendManager>.Instance.nickName;
            if (!string.IsNullOrWhiteSpace(nickname))
            {
                Crow.Guild.GuildNickname.Bind(nicknameText, recordUid, nickname.Trim());
                return true;
            }
        }

        var firebaseNickname = rankData.nickname?.S;
        if (string.IsNullOrWhiteSpace(firebaseNickname)) firebaseNickname = rankData.GuestNickname?.S;
        if (!string.IsNullOrWhiteSpace(firebaseNickname))
        {
            Crow.Guild.GuildNickname.Bind(nicknameText, recordUid, firebaseNickname.Trim());
            return true;
        }

        Crow.Guild.GuildNickname.Bind(nicknameText, recordUid, "Guest");
        return false;
    }

    /// <summary>
    /// Skips a blank uid. The callback applies the name only if the row still holds the same data
    /// object.
    /// </summary>
    private void LoadPlayerNickname(RankData requestedData)
    {
        var uid = requestedData.gamerIndate?.S;
        if (string.IsNullOrWhiteSpace(uid)) return;
        Singleton<BackendManager>.Instance.GetUserData(uid, playerData =>
        {
            if (ReferenceEquals(data, requestedData)) ApplyPlayerNickname(requestedData, playerData);
        });
    }

    /// <summary>
    /// A blank fetched nickname leaves the current text, such as the "Guest" fallback, in place.
    /// </summary>
    private void ApplyPlayerNickname(RankData requestedData, User.PlayerData playerData)
    {
        if (!ReferenceEquals(data, requestedData) ||
            playerData == null || playerData.nickname == null) return;
        var nickname = playerData.nickname;
        if (!string.IsNullOrWhiteSpace(nickname))
            Crow.Guild.GuildNickname.Bind(nicknameText, requestedData.gamerIndate?.S, nickname.Trim());
    }

    /// <summary>
    /// Clicks do nothing in external mode, because an external row carries no data to act on.
    /// </summary>
    public override void ClickItem()
    {
        if (externalPresentationOnly) return;
        base.ClickItem();
    }

    public override void ClickCountItem(int count)
    {
        if (externalPresentationOnly) return;
        base.ClickCountItem(count);
    }
}
