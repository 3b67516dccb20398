/*
 * Fills pooled guild UI rows from data entries. GuildRankingRow shows a guild ranking entry or a
 * member's contribution, either through an attached RankingListItem or through its own texts,
 * medal and frame color, and for members it shows a Spine character preview. GuildShopCard shows
 * one shop item and rewires its button on each bind. For the stage ticket item, the card adds a
 * GuildShopTicketTooltip that opens the cost tooltip while the icon is held and closes it on
 * release, exit, disable or destroy.
 */
using System;
using System.Globalization;
using static Chart;
using Crow.Guild;
using Spine;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class GuildRankingRow : MonoBehaviour
{
    /// <summary>
    /// When set, rank, name and score go to this item and the frame uses the sprite and color pairs
    /// below. When null, the row's own texts and medal are used, and the frame gets a color chosen
    /// in Bind and BindContribution.
    /// </summary>
    [SerializeField] private RankingListItem sourceItem;
    [SerializeField] private Sprite normalFrameSprite;
    [SerializeField] private Sprite ownFrameSprite;
    [SerializeField] private Color normalFrameColor = Color.white;
    [SerializeField] private Color ownFrameColor = Color.white;
    [SerializeField] private Image frame, medal;
    [SerializeField] private Text rankText,nameText,detailText,scoreText,badgeText;
    [SerializeField] private Sprite goldMedal,silverMedal,bronzeMedal;
    [SerializeField] private Image emblemImage;
    [SerializeField] private GameObject profileRoot;
    [SerializeField] private SkeletonGraphic profileSkeleton;

    public GuildChatProfile CurrentProfile { get; private set; }

    /// <summary>
    /// Clears any nickname binding and profile preview first, so a reused row keeps nothing from
    /// its last entry. A null entry shows a placeholder row with rank 0, a dash as the score and
    /// the fallback emblem.
    /// </summary>
    public void Bind(GuildRankingEntry entry,bool own=false,int fallbackEmblem=0){
        GuildNickname.Clear(nameText);
        ClearProfile();
        SetSourceFrame(own);
        if(badgeText!=null)badgeText.text=GuildLocalization.T("길드");
        if(entry==null){
            SetSnapshot(0,GuildLocalization.T("내 길드 기록 없음"),"—");
            detailText.text=GuildLocalization.T("보스에 기여하면 순위가 표시됩니다.");
            if(sourceItem==null)frame.color=new Color32(62,78,96,255);
            ShowEmblem(fallbackEmblem);
            return;
        }
        ShowEmblem(entry.Emblem);
        SetSnapshot(entry.Rank,entry.Name,PopupGuildBoss.DisplayUnits(entry.DamageUnits));
        detailText.text=GuildLocalization.T("{0}등급 · {1}명",entry.Grade,entry.MemberCount);
        // Own row first, then ranks 1, 2 and 3 each get their own color, and every other rank
        // shares one dark color. So an own row ranked 1 gets the own color, not the rank-1 color.
        if(sourceItem==null)frame.color=own?new Color32(62,78,96,255):entry.Rank==1?new Color32(112,83,35,255):entry.Rank==2?new Color32(79,85,95,255):entry.Rank==3?new Color32(105,71,47,255):new Color32(51,47,43,255);
    }
    private void SetSourceFrame(bool own){
        if(sourceItem==null||frame==null)return;
        frame.sprite=own?ownFrameSprite:normalFrameSprite;
        frame.color=own?ownFrameColor:normalFrameColor;
    }
    private void SetSnapshot(int rank,string nickname,string score){
        if(sourceItem!=null){sourceItem.SetExternalSnapshot(rank,nickname,score);return;}
        // Rank 0 means unranked and shows a dash. Ranks 1 to 3 also get a medal, and the medal
        // object is hidden when no sprite applies.
        rankText.text=rank==0?"—":rank.ToString(CultureInfo.InvariantCulture);
        nameText.text=nickname;scoreText.text=score;
        medal.sprite=rank==1?goldMedal:rank==2?silverMedal:rank==3?bronzeMedal:null;
        medal.gameObject.SetActive(medal.sprite!=null);
    }
    private void ShowEmblem(int emblem){
        if(emblemImage==null)return;
        // Zero or negative emblem ids hide the image. The badge text shows exactly when the image
        // ends up disabled, so it stands in for a missing emblem.
        if(emblem>0)GuildEmblem.Apply(emblemImage,emblem);else emblemImage.enabled=false;
        if(badgeText!=null)badgeText.gameObject.SetActive(!emblemImage.enabled);
    }

    public void BindContribution(GuildMemberContributionEntry entry,bool own=false,
                                 string guildId=null,string guildName=null,GuildChatProfile selfProfile=null){
        GuildNickname.Clear(nameText);
        // A row counts as the player's own if the caller says so or the entry marks itself as the
        // player.
        bool me=own||entry?.IsMe==true;
        SetSourceFrame(me);
        // Emblem is hidden first, which shows the badge; ShowProfile then hides the badge again if
        // a profile root exists, so this order decides which one stays visible.
        ShowEmblem(0);
        if(badgeText!=null)badgeText.text=me?GuildLocalization.T("나"):GuildLocalization.T("길드원");
        // For the player's own entry a caller-supplied profile wins over the one built from the
        // entry's appearance.
        ShowProfile(entry?.IsMe==true&&selfProfile!=null?selfProfile:entry?.Appearance?.ToProfile());
        SetSnapshot(entry?.Rank??0,entry==null?GuildLocalization.T("내 기여 기록 없음"):entry.Nickname,
                    entry==null?"0":PopupGuildBoss.DisplayUnits(entry.DamageUnits));
        if(entry!=null)GuildNickname.BindGuild(nameText,entry.Nickname,guildId,guildName,
            display=>entry.IsMe?GuildLocalization.T("{0} (나)",display):display);
        // DamageUnits is compared as a string, so only the exact text "0" counts as no
        // participation this week.
        detailText.text=entry==null||entry.DamageUnits=="0"
            ?GuildLocalization.T("이번 주 미참여")
            :GuildLocalization.T("이번 주 보스 피해");
        if(sourceItem==null)frame.color=me?new Color32(62,78,96,255):new Color32(51,47,43,255);
    }
    /// <summary>
    /// Pooled rows are disabled rather than destroyed, so the nickname binding, preview and
    /// external snapshot are released here.
    /// </summary>
    private void OnDisable(){GuildNickname.Clear(nameText);ClearProfile();if(sourceItem!=null)sourceItem.ClearExternalSnapshot();}

    /// <summary>
    /// The profile root stays active even when profile is null, showing the skeleton reset to
    /// all-zero skin. CurrentProfile is cleared whenever the preview can't be built, so callers can
    /// tell a shown profile from a failed one.
    /// </summary>
    private void ShowProfile(GuildChatProfile profile){
        CurrentProfile=profile;
        if(profileRoot!=null){profileRoot.SetActive(true);
            if(badgeText!=null)badgeText.gameObject.SetActive(false);}
        if(profileSkeleton==null)return;
        try{
            profileSkeleton.enabled=true;profileSkeleton.Initialize(false);
            if(!profileSkeleton.IsValid){CurrentProfile=null;return;}
            profileSkeleton.SetSkin(0,0,0,0,0,0);
            if(profile==null)return;
            if(!HasKnownParts(profile)){CurrentProfile=null;return;}
            profileSkeleton.SetSkin(profile.WeaponId,profile.AvatarId,
                profile.AvatarLimit,profile.WeaponCostume,profile.HeadCostume,profile.BodyCostume);
        }
        catch(Exception){CurrentProfile=null;ResetSkeleton();}
    }
    /// <summary>
    /// Checks that every skin SetSkin would need exists in the skeleton data. For example, a
    /// WeaponCostume of 7 needs "weapon_cos/w_cos_0007", while a WeaponId of 0 needs no weapon
    /// skin.
    /// </summary>
    private bool HasKnownParts(GuildChatProfile profile){
        var data=profileSkeleton.Skeleton.Data;
        bool Known(string skin)=>data.FindSkin(skin)!=null;
        var ci=CultureInfo.InvariantCulture;
        // Avatar 0 with limit 0 relies on the default skin for both head and body. Avatar 1000
        // with limit 1 only excuses the head; its body skin must still be found.
        bool bareCenter=profile.AvatarId==0&&profile.AvatarLimit==0&&data.DefaultSkin!=null;
        bool defaultCenter=bareCenter||(profile.AvatarId==1000&&
            profile.AvatarLimit==1&&data.DefaultSkin!=null);
        bool weapon=profile.WeaponCostume>0?Known("weapon_cos/w_cos_"+profile.WeaponCostume.ToString("0000",ci))
            :profile.WeaponId==0||Known("weapon/"+profile.WeaponId.ToString(ci));
        bool head=profile.HeadCostume>0?Known("head_cos/head_cos_"+profile.HeadCostume.ToString("0000",ci))
            :defaultCenter||Known(CharacterPlayer.SpineSlot.head.ToSpineSlotName(profile.AvatarId,profile.AvatarLimit));
        bool body=profile.BodyCostume>0?Known("body_cos/body_cos_"+profile.BodyCostume.ToString("0000",ci))
            :bareCenter||Known(CharacterPlayer.SpineSlot.body.ToSpineSlotName(profile.AvatarId,profile.AvatarLimit));
        return weapon&&head&&body;
    }
    private void ClearProfile(){CurrentProfile=null;ResetSkeleton();if(profileRoot!=null)profileRoot.SetActive(false);}
    /// <summary>
    /// If even the reset fails, the skeleton is disabled rather than left half-skinned.
    /// </summary>
    private void ResetSkeleton(){if(profileSkeleton==null||!profileSkeleton.IsValid)return;try{profileSkeleton.SetSkin(0,0,0,0,0,0);}catch(Exception){profileSkeleton.enabled=false;}}
}

public sealed class GuildShopCard : MonoBehaviour
{
    [SerializeField] private Text titleText,amountText,priceText,limitText,lockText,actionText;
    [SerializeField] private Image itemIcon;
    [SerializeField] private Button actionButton;
    [SerializeField] private GameObject lockObject;
    [SerializeField] private Color actionEnabledColor=Color.white,actionDisabledColor=Color.gray;
    private CostType? shownType;
    private GuildShopTicketTooltip ticketTooltip;
    public void Bind(CostType type,string title,long count,long price,string limit,int level,bool unlocked,string action,bool enabled,UnityEngine.Events.UnityAction click){
        // N0 uses the current culture's group separators, e.g. 1500 shows as 1,500 under an
        // English culture.
        titleText.text=title;amountText.text="× "+count.ToString("N0");priceText.text=price.ToString("N0");limitText.text=limit;
        lockText.text=GuildLocalization.T("길드 레벨 {0} 필요",level);actionText.text=action;lockObject.SetActive(!unlocked);
        // Icon and tooltip work only runs when the cost type changes, so rebinding the same item
        // keeps the loaded sprite.
        if(shownType!=type){shownType=type;
            if(type==CostType.GuildStageTicket&&ticketTooltip==null)
                ticketTooltip=itemIcon.GetComponent<GuildShopTicketTooltip>()??itemIcon.gameObject.AddComponent<GuildShopTicketTooltip>();
            if(ticketTooltip!=null)ticketTooltip.Bind(type==CostType.GuildStageTicket);
            // Only the ticket icon receives pointer events, which the tooltip handlers need.
            itemIcon.raycastTarget=type==CostType.GuildStageTicket;
            itemIcon.sprite=BundleManager.Load<Sprite>(type==CostType.GuildStageTicket?"Graphic/Cost/GuildStageTicket":"Graphic/Cost/"+type);
            itemIcon.enabled=itemIcon.sprite!=null;
        }
        // Listeners are removed on every bind so repeated binds don't stack click handlers.
        actionButton.onClick.RemoveAllListeners();actionButton.interactable=enabled;
        actionText.color=enabled?actionEnabledColor:actionDisabledColor;
        if(click!=null)actionButton.onClick.AddListener(click);
    }
    public void Clear(){if(ticketTooltip!=null)ticketTooltip.Release();actionButton.onClick.RemoveAllListeners();actionButton.interactable=false;}
}

public sealed class GuildShopTicketTooltip:MonoBehaviour,
    UnityEngine.EventSystems.IPointerDownHandler,
    UnityEngine.EventSystems.IPointerUpHandler,
    UnityEngine.EventSystems.IPointerExitHandler{
    /// <summary>
    /// One data instance is used for both opening and closing, so CloseCostTooltip gets the same
    /// object that was opened.
    /// </summary>
    private readonly CostItem.Data tooltipData=new CostItem.Data{
        type=CostItem.Type.COST,costType=CostType.GuildStageTicket,amount=1d};
    private bool bound;
    private PopupManager owner;
    /// <summary>
    /// Unbinding closes any open tooltip before further presses are ignored.
    /// </summary>
    public void Bind(bool value){if(!value)Release();bound=value;}
    public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData){
        if(!bound||eventData.button!=UnityEngine.EventSystems.PointerEventData.InputButton.Left||!Singleton<PopupManager>.HasInstance)return;
        // Any earlier tooltip is closed before a new one opens at the icon's screen position, and
        // the ticket count is asked to refresh first.
        Release();owner=Singleton<PopupManager>.Instance;
        GuildTicketCurrency.RequestRefresh();
        owner.OpenCostTooltip(RectTransformUtility.WorldToScreenPoint(owner.GetCamera(),transform.position),tooltipData);
    }
    public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)=>Release();
    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)=>Release();
    public void Release(){if(owner!=null)owner.CloseCostTooltip(tooltipData);owner=null;}
    private void OnDisable()=>Release();
    private void OnDestroy()=>Release();
}
