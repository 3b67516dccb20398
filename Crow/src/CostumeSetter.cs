/*
 * Keeps a Spine SkeletonAnimation's skin in step with serialized weapon, avatar and costume ids,
 * in edit mode as well. Update compares each inspector value with its last applied copy and
 * rebuilds the skin when one differs. SetSkin assembles a fresh combined skin from named parts of
 * the skeleton data. Costume ids replace the matching base parts, and part names the skeleton data
 * lacks are skipped.
 */
using System.Text;
using UnityEngine;
using Spine;
using Spine.Unity;

[ExecuteInEditMode]
[RequireComponent(typeof(SkeletonAnimation))]
public class CostumeSetter : MonoBehaviour
{
    [SerializeField] private int weaponId;
    /// <summary>
    /// The current* fields hold the last applied values and start at 0, so any nonzero inspector
    /// value triggers a rebuild on the first Update.
    /// </summary>
    private int currentWeaponId;
    
    [SerializeField] private int AvatarId;
    private int currentAvatarId;
    
    [SerializeField] private int avatarLimit;
    private int currentAvatarLimit;

    [SerializeField] private int costumeIdWeapon; // 무기 코스튬
    private int currentCostumeIdWeapon;

    [SerializeField] private int costumeIdHead; // 머리 코스튬
    private int currentCostumeIdHead;

    [SerializeField] private int costumeIdBody; // 바디 코스튬
    private int currentCostumeIdBody;


    [SerializeField] private SkeletonAnimation skeleton;

    private void Awake()
    {
        if (skeleton == null)
        {
            skeleton = GetComponent<SkeletonAnimation>();
        }
    }

    /// <summary>
    /// Each changed field calls UpdateSkin on its own, so several changes in one frame rebuild the
    /// skin several times; the last build uses every current value.
    /// </summary>
    private void Update()
    {
        if (skeleton == null) return;
        
        if (currentWeaponId != weaponId)
        {
            currentWeaponId = weaponId;
            UpdateSkin();
        }

        if (currentAvatarId != AvatarId)
        {
            currentAvatarId = AvatarId;
            UpdateSkin();
        }

        if (currentAvatarLimit != avatarLimit)
        {
            currentAvatarLimit = avatarLimit;
            UpdateSkin();
        }

        if (currentCostumeIdWeapon != costumeIdWeapon)
        {
            currentCostumeIdWeapon = costumeIdWeapon;
            UpdateSkin();
        }

        if (currentCostumeIdHead != costumeIdHead)
        {
            currentCostumeIdHead = costumeIdHead;
            UpdateSkin();
        }

        if (currentCostumeIdBody != costumeIdBody)
        {
            currentCostumeIdBody = costumeIdBody;
            UpdateSkin();
        }
    }

    private void UpdateSkin()
    {
        Debug.Log($"UpdateSkin {currentWeaponId} | {currentAvatarId} | {currentAvatarLimit} | {currentCostumeIdWeapon} | {currentCostumeIdHead} | {currentCostumeIdBody}");
        SetSkin(currentWeaponId, currentAvatarId, currentAvatarLimit, currentCostumeIdWeapon, currentCostumeIdHead, currentCostumeIdBody);
    }

    /// <summary>
    /// 에디터에서 사용하기 위한 스킨 새팅 함수
    /// </summary>
    public void SetSkin(int weaponId, int avatarId, int avatarLimit, int costumeWeaponId = 0, int costumeHeadId = 0, int costumeBodyId = 0)
    {
        // A new skin is built on every call, so parts from an earlier build never carry over.
        Skin skin = new Skin("battle");
        StringBuilder sb = new StringBuilder();

        // The weapon costume wins over the base weapon: costumeWeaponId 12 gives
        // weapon_cos/w_cos_0012, zero-padded to four digits, and weaponId is ignored; weaponId
        // counts only when positive.
        if (costumeWeaponId > 0)
        {
            sb.AppendFormat("weapon_cos/w_cos_{0:0000}", costumeWeaponId);
            Skin addSkin = skeleton.Skeleton.Data.FindSkin(sb.ToString());
            if (addSkin != null)
            {
                skin.CopySkin(addSkin);
            }
        }
        else if (weaponId > 0)
        {
            sb.Clear();
            sb.Append("weapon/");
            sb.Append(weaponId);
            Skin addSkin = skeleton.Skeleton.Data.FindSkin(sb.ToString());
            if (addSkin != null)
            {
                skin.CopySkin(addSkin);
            }
        }

        // A head costume replaces both the avatar head part and the horn part.
        if (costumeHeadId > 0)
        {
            sb.Clear();
            sb.AppendFormat("head_cos/head_cos_{0:0000}", costumeHeadId);
            Skin addSkin = skeleton.Skeleton.Data.FindSkin(sb.ToString());
            if (addSkin != null)
            {
                skin.CopySkin(addSkin);
            }
        }
        else
        {
            // Avatar parts are looked up even when avatarId is 0; a name that is not found just
            // leaves that part out.
            Skin addSkin = skeleton.Skeleton.Data.FindSkin(GetSpineSlotName("head", avatarId, avatarLimit));
            if (addSkin != null)
            {
                skin.CopySkin(addSkin);
            }

            addSkin = skeleton.Skeleton.Data.FindSkin(GetSpineSlotName("horn", avatarId, avatarLimit));
            if (addSkin != null)
            {
                skin.CopySkin(addSkin);
            }
        }

        if (costumeBodyId > 0)
        {
            sb.Clear();
            sb.AppendFormat("body_cos/body_cos_{0:0000}", costumeBodyId);
            Skin addSkin = skeleton.Skeleton.Data.FindSkin(sb.ToString());
            if (addSkin != null)
            {
                skin.CopySkin(addSkin);
            }
        }
        else
        {
            Skin addSkin = skeleton.Skeleton.Data.FindSkin(GetSpineSlotName("body", avatarId, avatarLimit));
            if (addSkin != null)
            {
                skin.CopySkin(addSkin);
            }
        }

        // Resetting to setup pose makes the slots use the new skin's attachments, and calling
        // LateUpdate directly refreshes the rendered skeleton now rather than on its next update.
        skeleton.Skeleton.SetSkin(skin);
        skeleton.Skeleton.SetSlotsToSetupPose();
        skeleton.LateUpdate();
    }

    /// <summary>
    /// Builds slot/slot_avatarId_avatarLimit, so body with avatar 3 and limit 2 gives
    /// body/body_3_2.
    /// </summary>
    private string GetSpineSlotName(string slotName, int avatarId, int avatarLimit)
    {
        StringBuilder sb = new StringBuilder();
        
        sb.Append(slotName);
        sb.Append("/");
        sb.Append(slotName);
        sb.Append("_");
        sb.Append(avatarId);
        sb.Append("_");
        sb.Append(avatarLimit);
            
        return sb.ToString();
    }
}
