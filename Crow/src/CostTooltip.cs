/*
 * Fills and places a hover tooltip for one reward or cost item. SetData resets per-item state,
 * picks a layout branch from the item's type, and writes the icon, texts and grade art from chart
 * and manager lookups. It then starts DelayShow, which keeps the panel transparent for delayShow
 * seconds, moves it beside its current point inside the parent rect, and reveals it. The bg and
 * frame state found on the first SetData call is kept and put back at the start of every call, so
 * one item's grade art never carries into the next. Two timers can drive the refill line and share
 * remainCoroutine: CheckRemainTime counts down to the next UTC day, while the guild ticket pairs a
 * UniRx subscription with a one-second poll, both writing through UpdateGuildTicketText.
 */
using static Chart;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Most branches call SetActive on the texts, lineObj, the icon and tierStarObj without null
/// checks, so those references need to be assigned in the scene; bg, frame, gradeText and
/// skillFrame are null-checked in the helpers.
/// </summary>
public class CostTooltip : MonoBehaviour
{
    /// <summary>
    /// The item last accepted by SetData. UpdateGuildTicketText and CheckGuildTicketTime read its
    /// costType to tell whether the guild ticket is still the item on show.
    /// </summary>
    public CostItem.Data data { get; private set; }

    /// <summary>
    /// The tooltip panel's rect. DelayShow reads its sizeDelta as the panel width and height when
    /// placing it.
    /// </summary>
    [SerializeField]
    private RectTransform rt;
    /// <summary>
    /// Extra distance kept between the tooltip and its anchor point when DelayShow moves it up or
    /// down; only the y value is read.
    /// </summary>
    [SerializeField]
    private Vector2 gap;
    [SerializeField]
    private Image bg;
    [SerializeField]
    private Image frame;
    [SerializeField]
    private Image icon;
    [SerializeField]
    private Text typeText;

    [SerializeField]
    private Text nameText;
    [SerializeField]
    private Text descText;

    [SerializeField]
    private Text currentCostText;

    /// <summary>
    /// Seconds of scaled game time DelayShow waits with alpha 0 before placing and revealing the
    /// panel.
    /// </summary>
    [SerializeField]
    private float delayShow = 0.5f;

    [SerializeField]
    private GameObject lineObj;
    [SerializeField]
    private Text gemFree;
    [SerializeField]
    private Text gemPurchase;

    [SerializeField]
    private Text dailyChargeText;
    [SerializeField]
    private Text dailyChargeRemainText;

    [SerializeField]
    private Text gradeText;

    /// <summary>
    /// Each Pos/Scale pair below is the icon's local position and scale for one layout branch of
    /// SetData. SetNativeSize first gives the icon its sprite's size, then the scale sets its final
    /// size.
    /// </summary>
    [SerializeField]
    private Vector3 costPos;
    [SerializeField]
    private Vector3 costScale;

    [SerializeField]
    private Vector3 equipmentPos;
    [SerializeField]
    private Vector3 equipmentScale;

    [SerializeField]
    private Vector3 skillPos;
    [SerializeField]
    private Vector3 skillScale;

    [SerializeField]
    private Vector3 randomBoxPos;
    [SerializeField]
    private Vector3 randomBoxScale;

    [SerializeField]
    private Vector3 statPos;
    [SerializeField]
    private Vector3 statScale;

    [SerializeField]
    private StarObj tierStarObj;

    [SerializeField]
    private Text limitText;
    [SerializeField]
    private Text levelText;

    [SerializeField]
    private Image skillAttributeImage;
    [SerializeField]
    private Image skillFrame;

    /// <summary>
    /// Used both by the Treasure_Res_Image cost types and by the TREASURE item type.
    /// </summary>
    [SerializeField]
    private Vector3 runeScale;
    [SerializeField]
    private Vector3 runePos;

    /// <summary>
    /// Shared by the REMOVE_ADVERTISE, AUTO_SURPRISEBOX and AUTO_STAGEMOVE branches.
    /// </summary>
    [SerializeField]
    private Vector3 removeAdvertisePos;
    [SerializeField]
    private Vector3 removeAdvertisesScale;

    [SerializeField]
    private Vector3 gachaRateUpPos;
    [SerializeField]
    private Vector3 gachaRateUpScale;

    /// <summary>
    /// Per-cost-type uniform icon scale that overrides costScale in the COST branch. Each cost type
    /// may appear at most once, because a second match makes SingleOrDefault throw.
    /// </summary>
    [SerializeField]
    private CostItem.SpriteScale[] spriteScales;

    /// <summary>
    /// One cached realtime wait reused for every guild ticket poll tick. The one-second cadence
    /// ignores Time.timeScale, and no new wait object is created per tick.
    /// </summary>
    private readonly WaitForSecondsRealtime guildTicketTick = new(1f);
    /// <summary>
    /// Set once by CaptureDefaultGradeVisual. The default fields below hold the bg and frame state
    /// seen at that first capture, which RestoreDefaultGradeVisual puts back on every SetData.
    /// </summary>
    private bool defaultGradeVisualCaptured;
    private Sprite defaultBackgroundSprite;
    private bool defaultBackgroundEnabled;
    private Sprite defaultFrameSprite;
    private bool defaultFrameEnabled;
    private bool defaultFrameActive;
    /// <summary>
    /// Live subscription to the guild ticket stream while a guild ticket is shown. It is disposed
    /// by SetData, BeginGuildTicketObservation, OnDisable and OnDestroy.
    /// </summary>
    private System.IDisposable guildTicketSubscription;
    /// <summary>
    /// True from BeginGuildTicketObservation until the stream completes, OnDisable runs or the next
    /// SetData. CheckGuildTicketTime stops looping as soon as it is false.
    /// </summary>
    private bool guildTicketObservationOpen;

    /// <summary>
    /// Rebuilds the whole panel for one item and restarts the delayed reveal. Each branch sets its
    /// own icon, texts and grade art, and hides every widget it does not use, because nothing else
    /// resets those widgets between items.
    /// </summary>
    public void SetData(CostItem.Data data)
    {
        // A null item changes nothing: the previous content, timers and subscription all stay as
        // they were.
        if (data == null)
            return;

        // Tears down the previous item's guild observation and refill timer first, so a running
        // poll or a late emission cannot overwrite the new item's texts.
        guildTicketSubscription?.Dispose();
        guildTicketSubscription = null;
        guildTicketObservationOpen = false;
        if (remainCoroutine != null)
        {
            StopCoroutine(remainCoroutine);
            remainCoroutine = null;
        }

        // Capture has to come before Restore. On the first call it records the prefab's bg and
        // frame state; on every call, Restore rolls back the sprites, enabled flags and frame
        // activity left by the previous item.
        this.data = data;
        CaptureDefaultGradeVisual();
        RestoreDefaultGradeVisual();
        // The grade label starts hidden. It reappears only through SetGradeText with non-empty
        // text, or in branches that set it directly.
        if (gradeText != null)
            gradeText.gameObject.SetActive(false);

        switch (data.type)
        {
            case CostItem.Type.COST:
                // info is null when the chart, its rows or a matching row is missing. Name and
                // description then fall back to the enum name and an empty string, and the daily
                // reset line stays hidden.
                CoinInfo info = Singleton<DataManager>.Instance.GetChart<CoinTable>("Coin")?.rows?.SingleOrDefault(x => x.CoinTable_Title == data.costType);
                // Cost items get only the grade background. ApplyCostGradeVisual disables the
                // frame image and hides the grade label.
                ApplyCostGradeVisual(Singleton<GameManager>.Instance.GetCostGradeInfo(data.costType));
                icon.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
                icon.SetNativeSize();
                // A matching spriteScales entry gives a uniform scale with z fixed at 1, for
                // example 0.8 becomes (0.8, 0.8, 1). Without an entry, or without the array,
                // costScale is used.
                if (spriteScales != null)
                {
                    if (spriteScales.Any(x => x.costType == data.costType))
                    {
                        float scale = spriteScales.SingleOrDefault(x => x.costType == data.costType).scale;
                        icon.transform.localScale = new Vector3(scale, scale, 1);
                    }
                    else
                    {
                        icon.transform.localScale = costScale;
                    }
                }
                else
                {
                    icon.transform.localScale = costScale;
                }

                icon.transform.localPosition = costPos;

                // Guild stage tickets take their name and description from GuildTicketPresentation
                // instead of the coin chart. Other cost types use the chart's text keys, or the
                // fallbacks when no row was found.
                nameText.text = data.costType == Chart.CostType.GuildStageTicket ? Crow.Guild.GuildTicketPresentation.Name : info != null ? TextManager.Get(info.Coin_Name) : data.costType.ToString();
                descText.text = data.costType == Chart.CostType.GuildStageTicket ? Crow.Guild.GuildTicketPresentation.Description : info != null ? TextManager.Get(info.Coin_Desc) : string.Empty;
                
                lineObj.SetActive(true);
                currentCostText.gameObject.SetActive(true);
                // The owned amount from DataManager is formatted as currency into the localized
                // Owned template. For guild tickets, UpdateGuildTicketText later replaces this
                // text.
                currentCostText.text = string.Format(TextManager.Get("Popup/ToolTip/Icon/Desc/Owned"), Singleton<DataManager>.Instance.GetCurrentCost(data.costType).ToCurrencyString());
                switch (data.costType)
	            {
                    // Gems add two lines that split the total into free and purchased amounts,
                    // read from the user's CoinData table.
                    case Chart.CostType.Gem:
                    case Chart.CostType.Gem_Cash:
                        typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Cost");
                        gemFree.gameObject.SetActive(true);
                        gemPurchase.gameObject.SetActive(true);

                        // Both the Gem and the Gem_Cash amounts come from this one table,
                        // whichever of the two cost types is shown.
                        User.CoinData userCoin = Singleton<DataManager>.Instance.GetTable<User.CoinData>("CoinData");
                        gemFree.text = string.Format(TextManager.Get($"Popup/ToolTip/Icon/Desc/Gem"), userCoin.GetValueDefine(Chart.CostType.Gem).ToCurrencyString());
                        gemPurchase.text = string.Format(TextManager.Get($"Popup/ToolTip/Icon/Desc/Gem_Cash"), userCoin.GetValueDefine(Chart.CostType.Gem_Cash).ToCurrencyString());

                        dailyChargeText.gameObject.SetActive(false);
                        dailyChargeRemainText.gameObject.SetActive(false);


                        break;
	                    // The guild ticket refill line is live. The subscription has to be opened
	                    // before the poll starts, because CheckGuildTicketTime exits at once while
	                    // guildTicketObservationOpen is false.
	                    case Chart.CostType.GuildStageTicket:
	                        typeText.text = TextManager.Get("Popup/ToolTip/Icon/Type/Ticket");
	                        gemFree.gameObject.SetActive(false);
	                        gemPurchase.gameObject.SetActive(false);
	
	                        dailyChargeText.gameObject.SetActive(true);
	                        dailyChargeRemainText.gameObject.SetActive(true);
	                        dailyChargeText.text = Crow.Guild.GuildTicketPresentation.RefillDescription;
	                        BeginGuildTicketObservation();
	                        if (remainCoroutine != null)
	                            StopCoroutine(remainCoroutine);
	                        // The poll takes the remainCoroutine slot, so a CheckRemainTime
	                        // countdown cannot run beside it on this tooltip.
	                        remainCoroutine = StartCoroutine(CheckGuildTicketTime());
	                        Crow.Guild.GuildTicketCurrency.RequestRefresh();
	                        break;
	                    // Stage tickets show a daily reset line only when the coin row has a
	                    // positive Daily_Reset_Coin_Value. That value fills the Daily_Reset
	                    // template, and CheckRemainTime counts down to the next UTC day.
	                    case Chart.CostType.SkillStageTicket:
                    case Chart.CostType.CoinStageTicket:
                    case Chart.CostType.AvatarStageTicket:
                    case Chart.CostType.EquipmentStageTicket:
                    case Chart.CostType.TreasureStageTicket:
                    case Chart.CostType.FactoryStageTicket:
                    case Chart.CostType.DefenseStageTicket:
                    case Chart.CostType.PVPStageTicket:
                    case Chart.CostType.CostumeStageTicket:
                    case Chart.CostType.RaidKnightStageTicket:
                        typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Ticket");
                        gemFree.gameObject.SetActive(false);
                        gemPurchase.gameObject.SetActive(false);

                        if (info != null && info.Daily_Reset_Coin_Value > 0f)
                        {
                            dailyChargeText.gameObject.SetActive(true);
                            dailyChargeRemainText.gameObject.SetActive(true);


                            dailyChargeText.text = string.Format(TextManager.Get($"Popup/ToolTip/Icon/Desc/Daily_Reset"), info.Daily_Reset_Coin_Value);
                            if (remainCoroutine != null)
                                StopCoroutine(remainCoroutine);
                            remainCoroutine = StartCoroutine(CheckRemainTime());
                        }
                        else
                        {
                            dailyChargeText.gameObject.SetActive(false);
                            dailyChargeRemainText.gameObject.SetActive(false);
                        }
                        break;
                    // Treasure resource costs follow the same daily reset rule as the tickets but
                    // are labelled Cost. They then override the icon scale and position set above
                    // with the rune pair.
                    case Chart.CostType.Treasure_Res_Image_10100:
                    case Chart.CostType.Treasure_Res_Image_10200:
                    case Chart.CostType.Treasure_Res_Image_10300:
                    case Chart.CostType.Treasure_Res_Image_10400:
                    case Chart.CostType.Treasure_Res_Image_10500:
                    case Chart.CostType.Treasure_Res_Image_10600:
                    case Chart.CostType.Treasure_Res_Image_10700:
                    case Chart.CostType.Treasure_Res_Image_10800:
                    case Chart.CostType.Treasure_Res_Image_10900:
                    case Chart.CostType.Treasure_Res_Image_11000:
                    case Chart.CostType.Treasure_Res_Image_11100:
                    case Chart.CostType.Treasure_Res_Image_11200:
                    case Chart.CostType.Treasure_Res_Image_11300:
                    case Chart.CostType.Treasure_Res_Image_11400:
                    case Chart.CostType.Treasure_Res_Image_11500:
                    case Chart.CostType.Treasure_Res_Image_11600:
                        typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Cost");
                        gemFree.gameObject.SetActive(false);
                        gemPurchase.gameObject.SetActive(false);

                        if (info != null && info.Daily_Reset_Coin_Value > 0f)
                        {
                            dailyChargeText.gameObject.SetActive(true);
                            dailyChargeRemainText.gameObject.SetActive(true);


                            dailyChargeText.text = string.Format(TextManager.Get($"Popup/ToolTip/Icon/Desc/Daily_Reset"), info.Daily_Reset_Coin_Value);
                            if (remainCoroutine != null)
                                StopCoroutine(remainCoroutine);
                            remainCoroutine = StartCoroutine(CheckRemainTime());
                        }
                        else
                        {
                            dailyChargeText.gameObject.SetActive(false);
                            dailyChargeRemainText.gameObject.SetActive(false);
                        }

                        icon.transform.localScale = runeScale;
                        icon.transform.localPosition = runePos;
                        break;
                    // Any other cost type gets a plain Cost label, with no gem split and no refill
                    // line.
                    default:
                        typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Cost");
                        gemFree.gameObject.SetActive(false);
                        gemPurchase.gameObject.SetActive(false);

                        dailyChargeText.gameObject.SetActive(false);
                        dailyChargeRemainText.gameObject.SetActive(false);
                        break;
                }

                // Equipment-only and skill-only widgets are hidden for every cost type.
                limitText.gameObject.SetActive(false);
                levelText.gameObject.SetActive(false);

                tierStarObj.gameObject.SetActive(false);

                skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);

                break;
            // DataManager resolves the equipment kind from typeId, then the entry. Grade, tier,
            // limit, level and owned count all come from that entry.
            case CostItem.Type.EQUIPMENT:
                typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Equipment");
                icon.gameObject.SetActive(true);

                EquipmentList.Type eType = Singleton<DataManager>.Instance.GetEquipmentType(data.typeId);
                EquipmentList.Data equipmentData = Singleton<DataManager>.Instance.GetEquipmentData(eType, data.typeId);

                int grade = equipmentData.limitInfo.Grade;
                int tier = equipmentData.limitInfo.Tier;
                int limit = equipmentData.limit;
                int level = equipmentData.level;

                currentCostText.gameObject.SetActive(true);

                // The sprite folder, name key and description key depend on the kind. A kind other
                // than Weapon, Core or Ring leaves the icon and texts as they were before this
                // call.
                switch (eType)
                {
                    case EquipmentList.Type.Weapon:
                        icon.sprite = BundleManager.Load<Sprite>($"Graphic/Weapon/{(equipmentData.limitInfo as WeaponInfo).Weapon_Resource}");
                        nameText.text = TextManager.Get((equipmentData.limitInfo as WeaponInfo).Weapon_Desc);
                        descText.text = TextManager.Get("Popup/ToolTip/Icon/Desc/Weapon");
                        break;
                    case EquipmentList.Type.Core:
                        icon.sprite = BundleManager.Load<Sprite>($"Graphic/Core/{(equipmentData.limitInfo as CoreInfo).Core_Resource}");
                        nameText.text = TextManager.Get((equipmentData.limitInfo as CoreInfo).Core_Desc);
                        descText.text = TextManager.Get("Popup/ToolTip/Icon/Desc/Core");
                        break;
                    case EquipmentList.Type.Ring:
                        icon.sprite = BundleManager.Load<Sprite>($"Graphic/Ring/{(equipmentData.limitInfo as RingInfo).Ring_Resource}");
                        nameText.text = TextManager.Get((equipmentData.limitInfo as RingInfo).Ring_Desc);
                        descText.text = TextManager.Get("Popup/ToolTip/Icon/Desc/Ring");
                        break;
                }
                icon.SetNativeSize();

                // Grade art is laid over the restored defaults. A null GradeInfo or a missing
                // sprite keeps the default art, and SetGradeText then leaves the grade label
                // hidden.
                GradeInfo gradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(grade);
                ApplyGradeVisual(gradeInfo);
                SetGradeText(gradeInfo?.text);

                icon.transform.localScale = equipmentScale;
                icon.transform.localPosition = equipmentPos;

                // The value passed is 5 minus the tier: tier 1 passes 4 and tier 5 passes 0.
                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(true);
                    tierStarObj.Set(5 - tier);
                }
                limitText.gameObject.SetActive(true);
                // The limit shows with a plus sign only when it is positive: 3 shows "+3", while 0
                // or less leaves the label empty.
                limitText.text = limit > 0 ? "+" + limit.ToString() : "";
                levelText.gameObject.SetActive(true);
                levelText.text = "Lv." + level.ToString();
                skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(true);
                currentCostText.gameObject.SetActive(true);
                // The owned line shows the entry's count, not a currency amount.
                currentCostText.text = string.Format(TextManager.Get("Popup/ToolTip/Icon/Desc/Owned"), equipmentData.count);
                break;
            case CostItem.Type.SKILL:
                icon.gameObject.SetActive(true);

                // The type label follows Skill_Type: Active gives the Active key, any other value
                // gives Passive.
                SkillList.Data skillData = Singleton<DataManager>.Instance.GetSkillData(data.typeId);

                typeText.text = TextManager.Get(skillData.limitInfo.Skill_Type == SkillType.Active ? $"Popup/ToolTip/Icon/Type/Active" : $"Popup/ToolTip/Icon/Type/Passive");

                // Skills use the skill grade table, not the equipment grade table, for their
                // background, frame and label.
                SkillGradeInfo skillGradeInfo = Singleton<GameManager>.Instance.GetSkillGradeInfo(skillData.limitInfo.Grade);

                nameText.text = TextManager.Get(skillData.limitInfo.Skill_Name);
                descText.text = skillData.GetSkillDesc();

                currentCostText.gameObject.SetActive(true);
                currentCostText.text = string.Format(TextManager.Get("Popup/ToolTip/Icon/Desc/Owned"), skillData.count);

                ApplyGradeVisual(skillGradeInfo);
                SetGradeText(skillGradeInfo != null ? skillGradeInfo.text : null);

                icon.sprite = BundleManager.Load<Sprite>($"Graphic/Skill/{skillData.limitInfo.Skill_Icon}");
                icon.SetNativeSize();

                icon.transform.localScale = skillScale;
                icon.transform.localPosition = skillPos;


                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                limitText.gameObject.SetActive(true);
                limitText.text = skillData.limitInfo.Limit > 0 ? "+" + skillData.limitInfo.Limit.ToString() : "";
                levelText.gameObject.SetActive(true);
                levelText.text = "Lv." + skillData.level.ToString();

                // The attribute badge appears only for skills whose property is not None, using
                // the sprite GameManager maps to that property.
                if (skillData.limitInfo.Skill_Property != SkillAttribute.None)
                {
                    skillAttributeImage.gameObject.SetActive(true);
                    SkillAttributeInfo skillAttributeInfo = Singleton<GameManager>.Instance.GetSkillAttributeInfo(skillData.limitInfo.Skill_Property);

                    skillAttributeImage.sprite = skillAttributeInfo.sprite;
                }
                else
                {
                    skillAttributeImage.gameObject.SetActive(false);
                }
                // The skill frame is shown directly with the skill grade's frame sprite. It gets a
                // null sprite when no skill grade info exists.
                skillFrame.gameObject.SetActive(true);
                skillFrame.sprite = skillGradeInfo?.frameSprite;

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                break;
            // A random treasure has a fixed icon and fixed texts, with no grade art, no level and
            // no owned line.
            case CostItem.Type.TREASURE:
                icon.gameObject.SetActive(true);

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (frame != null)
                    frame.gameObject.SetActive(false);
                if (gradeText != null)
                    gradeText.gameObject.SetActive(false);
                icon.sprite = BundleManager.Load<Sprite>($"Graphic/Cost/Treasure_Res_Image_random");
                icon.SetNativeSize();

                // The icon first gets runePos, then its anchoredPosition is set to costPos. That
                // later assignment decides where the icon finally sits.
                icon.transform.localPosition = runePos;
                icon.transform.localScale = runeScale;

                nameText.text = TextManager.Get("Popup/ToolTip/Icon/Name/Gacha_Treasure");
                descText.text = TextManager.Get("Popup/ToolTip/Icon/Desc/Gacha_Treasure");

                icon.GetComponent<RectTransform>().anchoredPosition = costPos;

                limitText.gameObject.SetActive(false);
                levelText.gameObject.SetActive(false);
                skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(false);
                currentCostText.gameObject.SetActive(false);
                break;
            // The remove-ads, auto surprise box and auto stage move branches share one layout.
            // Each uses a fixed sprite path and text keys, the removeAdvertise position and scale,
            // and hides every grade, level and cost widget.
            case CostItem.Type.REMOVE_ADVERTISE:
                typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Package");
                nameText.text = TextManager.Get("Popup/ToolTip/Icon/Name/No_Ads");
                descText.text = TextManager.Get("Popup/ToolTip/Icon/Desc/No_Ads");

                icon.gameObject.SetActive(true);
                icon.sprite = BundleManager.Load<Sprite>("Graphic/Cost/AdvertiseRemove");
                icon.SetNativeSize();

                icon.transform.localPosition = removeAdvertisePos;
                icon.transform.localScale = removeAdvertisesScale;
                if (frame != null)
                    frame.gameObject.SetActive(false);
                if (gradeText != null)
                    gradeText.gameObject.SetActive(false);

                tierStarObj.gameObject.SetActive(false);

                limitText.gameObject.SetActive(false);
                levelText.gameObject.SetActive(false);
                skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(false);
                currentCostText.gameObject.SetActive(false);
                break;
            case CostItem.Type.AUTO_SURPRISEBOX:
                typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Package");
                nameText.text = TextManager.Get("Popup/ToolTip/Icon/Name/Auto_SurpriseBox");
                descText.text = TextManager.Get("Popup/ToolTip/Icon/Desc/Auto_SurpriseBox");

                icon.gameObject.SetActive(true);
                icon.sprite = BundleManager.Load<Sprite>("Graphic/Cost/AutoSurpriseBox");
                icon.SetNativeSize();

                icon.transform.localPosition = removeAdvertisePos;
                icon.transform.localScale = removeAdvertisesScale;
                if (frame != null)
                    frame.gameObject.SetActive(false);
                if (gradeText != null)
                    gradeText.gameObject.SetActive(false);

                tierStarObj.gameObject.SetActive(false);

                limitText.gameObject.SetActive(false);
                levelText.gameObject.SetActive(false);
                skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(false);
                currentCostText.gameObject.SetActive(false);
                break;
            case CostItem.Type.AUTO_STAGEMOVE:
                typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Package");
                nameText.text = TextManager.Get("Popup/ToolTip/Icon/Name/Auto_StageMove");
                descText.text = TextManager.Get("Popup/ToolTip/Icon/Desc/Auto_StageMove");

                icon.gameObject.SetActive(true);
                icon.sprite = BundleManager.Load<Sprite>("Graphic/Cost/AutoStageMove");
                icon.SetNativeSize();

                icon.transform.localPosition = removeAdvertisePos;
                icon.transform.localScale = removeAdvertisesScale;
                if (frame != null)
                    frame.gameObject.SetActive(false);
                if (gradeText != null)
                    gradeText.gameObject.SetActive(false);

                tierStarObj.gameObject.SetActive(false);

                limitText.gameObject.SetActive(false);
                levelText.gameObject.SetActive(false);
                skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(false);
                currentCostText.gameObject.SetActive(false);
                break;
            // The cost type maps to a GachaType whose name is spliced into the text keys; for
            // example Gacha_Rate_Core gives Gacha_Core_SSS_Rate_Up. Any other cost type keeps
            // None, which then goes into the keys.
            case CostItem.Type.GACHA_RATE_UP:
                typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Package");

                GachaType gType = GachaType.None;
                switch (data.costType)
                {
                    case CostType.Gacha_Rate_Weapon:
                        gType = GachaType.Weapon;
                        break;
                    case CostType.Gacha_Rate_Core:
                        gType = GachaType.Core;
                        break;
                    case CostType.Gacha_Rate_Ring:
                        gType = GachaType.Ring;
                        break;
                    case CostType.Gacha_Rate_Skill:
                        gType = GachaType.Skill;
                        break;
                    case CostType.Gacha_Rate_Costume:
                        gType = GachaType.Costume;
                        break;
                    case CostType.Gacha_Rate_Artifact:
                        gType = GachaType.Artifact;
                        break;
                }


                nameText.text = TextManager.Get($"Popup/ToolTip/Icon/Name/Gacha_{gType.ToString()}_SSS_Rate_Up");
                descText.text = TextManager.Get($"Popup/ToolTip/Icon/Desc/Gacha_{gType.ToString()}_SSS_Rate_Up");

                icon.gameObject.SetActive(true);
                icon.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
                icon.SetNativeSize();

                icon.transform.localPosition = gachaRateUpPos;
                icon.transform.localScale = gachaRateUpScale;
                if (frame != null)
                    frame.gameObject.SetActive(false);
                if (gradeText != null)
                    gradeText.gameObject.SetActive(false);

                tierStarObj.gameObject.SetActive(false);

                limitText.gameObject.SetActive(false);
                levelText.gameObject.SetActive(false);
                skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(false);
                currentCostText.gameObject.SetActive(false);
                break;
            // typeId is read as a Chart.Stat value, and its enum name is the text key for the
            // name. Type and description stay empty.
            case CostItem.Type.STAT:
                typeText.text = string.Empty;
                nameText.text = TextManager.Get(((Chart.Stat)data.typeId).ToString());
                descText.text = string.Empty;
                icon.gameObject.SetActive(true);

                icon.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
                icon.SetNativeSize();

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (frame != null)
                {
                    frame.gameObject.SetActive(false);
                }
                if (gradeText != null)
                    gradeText.gameObject.SetActive(false);

                icon.transform.localScale = statScale;
                icon.transform.localPosition = statPos;

                limitText.gameObject.SetActive(false);
                levelText.gameObject.SetActive(false);
                skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(false);
                currentCostText.gameObject.SetActive(false);
                break;
            // Instead of a level, random equipment shows the range of grades it can roll: grade
            // 1's label, a tilde, then the label of grade typeId. With typeId 4, the label reads
            // grade 1's text, "~", grade 4's text.
            case CostItem.Type.RANDOM_EQUIPMENT:
                typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Equipment");
                nameText.text = TextManager.Get("Popup/ToolTip/Icon/Name/Gacha_Equipment");
                descText.text = TextManager.Get("Popup/ToolTip/Icon/Desc/Gacha_Equipment");

                icon.sprite = BundleManager.Load<Sprite>("Graphic/Cost/RandomEquipment");
                icon.SetNativeSize();

                icon.transform.localScale = equipmentScale;
                icon.transform.localPosition = equipmentPos;
                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (frame != null)
                    frame.gameObject.SetActive(false);
                if (gradeText != null)
                    gradeText.gameObject.SetActive(false);
                limitText.gameObject.SetActive(false);
                levelText.gameObject.SetActive(true);

                skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);
                if (levelText != null)
                {
                    GradeInfo startGradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(1);
                    GradeInfo endGradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(data.typeId);
                    levelText.gameObject.SetActive(true);

                    levelText.text = startGradeInfo.text + "~" + endGradeInfo.text;
                }
                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(false);
                currentCostText.gameObject.SetActive(false);
                break;
            // Random skills reuse the random equipment sprite, its placement, and the same
            // grade-range label built from typeId.
            case CostItem.Type.RANDOM_SKILL:
                typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Skill");
                nameText.text = TextManager.Get("Popup/ToolTip/Icon/Name/Gacha_Skill");
                descText.text = TextManager.Get("Popup/ToolTip/Icon/Desc/Gacha_Skill");

                icon.sprite = BundleManager.Load<Sprite>("Graphic/Cost/RandomEquipment");
                icon.SetNativeSize();

                icon.transform.localScale = equipmentScale;
                icon.transform.localPosition = equipmentPos;
                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (frame != null)
                    frame.gameObject.SetActive(false);
                if (gradeText != null)
                    gradeText.gameObject.SetActive(false);
                limitText.gameObject.SetActive(false);
                levelText.gameObject.SetActive(true);

                skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);
                if (levelText != null)
                {
                    GradeInfo startGradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(1);
                    GradeInfo endGradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(data.typeId);
                    levelText.gameObject.SetActive(true);

                    levelText.text = startGradeInfo.text + "~" + endGradeInfo.text;
                }
                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(false);
                currentCostText.gameObject.SetActive(false);

                break;
            case CostItem.Type.RANDOM_BOX:
                typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/RandomBox");
                // The RandomBox row is found by typeId and supplies the name, description, sprite
                // file and grade. The grade's bg, frame and label are assigned directly here
                // rather than through ApplyGradeVisual.
                RandomBoxInfo randomItemInfo = Singleton<DataManager>.Instance.GetChart<RandomBoxTable>("RandomBox").rows.SingleOrDefault(x => x.RandomBoxTable_Id == data.typeId);
                nameText.text = TextManager.Get(randomItemInfo.RandomBox_Name);
                descText.text = TextManager.Get(randomItemInfo.RandomBox_Desc);

                icon.sprite = BundleManager.Load<Sprite>("Graphic/Cost/" + randomItemInfo.RandomBox_Resource);
                icon.SetNativeSize();

                icon.transform.localScale = randomBoxScale;
                icon.transform.localPosition = randomBoxPos;
                GradeInfo randomItemGradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(randomItemInfo.Grade);

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                bg.sprite = randomItemGradeInfo.bgSprite;
                if (frame != null)
                {
                    frame.gameObject.SetActive(true);
                    frame.sprite = randomItemGradeInfo.frameSprite;
                }
                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(true);
                    gradeText.text = randomItemGradeInfo.text;
                }
                if (frame != null)
                    frame.sprite = randomItemGradeInfo.frameSprite;

                if (limitText != null)
                    limitText.gameObject.SetActive(false);


                if (levelText != null)
                    levelText.gameObject.SetActive(false);

                if (skillAttributeImage != null)
                    skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);

                if (levelText != null)
                    levelText.gameObject.SetActive(false);

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(false);
                currentCostText.gameObject.SetActive(false);
                break;
            case CostItem.Type.COSTUME:
                typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Costume");
                icon.gameObject.SetActive(true);

                // Everything comes from DataManager's costume entry. Grade art is assigned
                // directly, and limit and level follow the same display rules as equipment.
                CostumeList.Data costumeData = Singleton<DataManager>.Instance.GetCostumeData(data.typeId);
                icon.sprite = BundleManager.Load<Sprite>(costumeData.GetIconResourcePath());

                nameText.text = TextManager.Get(costumeData.info.Costume_Name);
                descText.text = TextManager.Get(costumeData.info.Costume_Desc);

                currentCostText.gameObject.SetActive(true);

                icon.SetNativeSize();

                GradeInfo costumeGradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(costumeData.info.Grade);

                bg.sprite = costumeGradeInfo.bgSprite;
                if (frame != null)
                {
                    frame.gameObject.SetActive(true);
                    frame.sprite = costumeGradeInfo.frameSprite;
                }
                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(true);
                    gradeText.text = costumeGradeInfo.text;
                }
                icon.transform.localScale = equipmentScale;
                icon.transform.localPosition = equipmentPos;
                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                limitText.gameObject.SetActive(true);
                limitText.text = costumeData.limit > 0 ? "+" + costumeData.limit.ToString() : "";
                levelText.gameObject.SetActive(true);
                levelText.text = "Lv." + costumeData.level.ToString();
                skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(true);
                currentCostText.gameObject.SetActive(true);
                currentCostText.text = string.Format(TextManager.Get("Popup/ToolTip/Icon/Desc/Owned"), costumeData.count);

                break;
            // Knight parts take their name key, description key and icon path from the item data
            // itself.
            case CostItem.Type.KNIGHTPARTS:
                typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/KnightParts");
                nameText.text = TextManager.Get(data.GetName());
                descText.text = TextManager.Get(data.GetDesc());

                icon.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
                icon.SetNativeSize();

                icon.transform.localScale = randomBoxScale;
                icon.transform.localPosition = randomBoxPos;

                // Knight parts always use the background, frame and label of grade 6, whatever the
                // item.
                GradeInfo partsGradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(6);

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                bg.sprite = partsGradeInfo.bgSprite;
                if (frame != null)
                {
                    frame.gameObject.SetActive(true);
                    frame.sprite = partsGradeInfo.frameSprite;
                }
                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(true);
                    gradeText.text = partsGradeInfo.text;
                }
                if (limitText != null)
                    limitText.gameObject.SetActive(false);
                if (levelText != null)
                    levelText.gameObject.SetActive(false);
                if (skillAttributeImage != null)
                    skillAttributeImage.gameObject.SetActive(false);
                SetSkillFrameActive(false);

                if (levelText != null)
                    levelText.gameObject.SetActive(false);

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);

                lineObj.SetActive(false);
                currentCostText.gameObject.SetActive(false);
                break;
            // SKILL_RANDOM_SS uses skill grade 5 and SKILL_RANDOM_SSS uses grade 6. Text keys come
            // from the enum name, such as SKILL_RANDOM_SS_Name. The grade frame and the skill
            // frame both get that grade's frame sprite.
            case CostItem.Type.SKILL_RANDOM_SS:
            case CostItem.Type.SKILL_RANDOM_SSS:
                icon.gameObject.SetActive(true);

                typeText.text = TextManager.Get($"Popup/ToolTip/Icon/Type/Active");
                SkillGradeInfo tempSkillGradeInfo = Singleton<GameManager>.Instance.GetSkillGradeInfo(data.type == CostItem.Type.SKILL_RANDOM_SS ? 5 : 6);

                nameText.text = TextManager.Get(data.type.ToString() + "_Name");
                descText.text = TextManager.Get(data.type.ToString() + "_Desc");

                currentCostText.gameObject.SetActive(false);

                bg.sprite = tempSkillGradeInfo.bgSprite;
                if (frame != null)
                {
                    frame.gameObject.SetActive(true);
                    frame.sprite = tempSkillGradeInfo.frameSprite;
                }
                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(true);
                    gradeText.text = tempSkillGradeInfo.text;
                }

                icon.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
                icon.SetNativeSize();

                icon.transform.localScale = costScale;
                icon.transform.localPosition = costPos;

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                limitText.gameObject.SetActive(false);
                levelText.gameObject.SetActive(false);
                skillAttributeImage.gameObject.SetActive(false);
                skillFrame.gameObject.SetActive(true);
                skillFrame.sprite = tempSkillGradeInfo.frameSprite;

                gemFree.gameObject.SetActive(false);
                gemPurchase.gameObject.SetActive(false);

                dailyChargeText.gameObject.SetActive(false);
                dailyChargeRemainText.gameObject.SetActive(false);
                break;

        }

        // Every accepted call restarts the reveal delay, so switching items quickly keeps the
        // panel transparent until delayShow has passed since the last call.
        if (delayCoroutine != null)
            StopCoroutine(delayCoroutine);
        delayCoroutine = StartCoroutine(DelayShow());
    }

    /// <summary>
    /// The body runs once per component. If RestoreDefaultGradeVisual ran before this first
    /// capture, it would write null sprites and false flags onto bg and frame.
    /// </summary>
    private void CaptureDefaultGradeVisual()
    {
        if (defaultGradeVisualCaptured)
            return;

        if (bg != null)
        {
            defaultBackgroundSprite = bg.sprite;
            defaultBackgroundEnabled = bg.enabled;
        }
        if (frame != null)
        {
            defaultFrameSprite = frame.sprite;
            defaultFrameEnabled = frame.enabled;
            defaultFrameActive = frame.gameObject.activeSelf;
        }
        defaultGradeVisualCaptured = true;
    }

    /// <summary>
    /// Puts bg and frame back to the captured defaults. Frame activity is restored first, then its
    /// sprite and enabled flag.
    /// </summary>
    private void RestoreDefaultGradeVisual()
    {
        if (bg != null)
        {
            bg.sprite = defaultBackgroundSprite;
            bg.enabled = defaultBackgroundEnabled;
        }
        if (frame == null)
            return;

        frame.gameObject.SetActive(defaultFrameActive);
        frame.sprite = defaultFrameSprite;
        frame.enabled = defaultFrameEnabled;
    }

    /// <summary>
    /// Both grade info overloads forward the bg and frame sprites to the core overload. A null info
    /// passes nulls, which that overload ignores.
    /// </summary>
    private void ApplyGradeVisual(GradeInfo gradeInfo)
    {
        ApplyGradeVisual(gradeInfo?.bgSprite, gradeInfo?.frameSprite);
    }

    private void ApplyGradeVisual(SkillGradeInfo gradeInfo)
    {
        ApplyGradeVisual(gradeInfo?.bgSprite, gradeInfo?.frameSprite);
    }

    /// <summary>
    /// Cost items get a grade background but never a frame or a grade label. The frame image is
    /// disabled, while its GameObject activity stays as restored.
    /// </summary>
    private void ApplyCostGradeVisual(GradeInfo gradeInfo)
    {
        ApplyGradeBackground(gradeInfo?.bgSprite);
        if (frame != null)
            frame.enabled = false;
        if (gradeText != null)
            gradeText.gameObject.SetActive(false);
    }

    /// <summary>
    /// A null background sprite leaves bg as restored, and a null frame sprite leaves the frame as
    /// restored. When a frame sprite is given, the frame object is activated and its image enabled.
    /// </summary>
    private void ApplyGradeVisual(Sprite backgroundSprite, Sprite frameSprite)
    {
        ApplyGradeBackground(backgroundSprite);
        if (frame == null || frameSprite == null)
            return;

        frame.gameObject.SetActive(true);
        frame.sprite = frameSprite;
        frame.enabled = true;
    }

    /// <summary>
    /// Assigns the sprite and enables bg only when both bg and the sprite exist.
    /// </summary>
    private void ApplyGradeBackground(Sprite backgroundSprite)
    {
        if (bg == null || backgroundSprite == null)
            return;

        bg.sprite = backgroundSprite;
        bg.enabled = true;
    }

    /// <summary>
    /// Null or empty text leaves the label hidden, as SetData left it, instead of showing an empty
    /// label.
    /// </summary>
    private void SetGradeText(string value)
    {
        if (gradeText == null || string.IsNullOrEmpty(value))
            return;

        gradeText.gameObject.SetActive(true);
        gradeText.text = value;
    }

    /// <summary>
    /// Does nothing when skillFrame is unassigned or is the same Image as frame. That way, hiding
    /// the skill frame never hides grade art shown through a shared image.
    /// </summary>
    private void SetSkillFrameActive(bool active)
    {
        if (skillFrame == null || skillFrame == frame)
            return;

        skillFrame.gameObject.SetActive(active);
    }

    /// <summary>
    /// The flag is set before Subscribe. If the stream completes during Subscribe,
    /// CloseGuildTicketObservation leaves it false and the poll started afterwards ends without a
    /// tick. Each state goes to UpdateGuildTicketText; completion goes to
    /// CloseGuildTicketObservation.
    /// </summary>
    private void BeginGuildTicketObservation()
    {
        guildTicketSubscription?.Dispose();
        guildTicketObservationOpen = true;
        guildTicketSubscription = Crow.Guild.GuildTicketCurrency.Observe().Subscribe(
            UpdateGuildTicketText,
            CloseGuildTicketObservation);
    }

    /// <summary>
    /// Ignores states once the tooltip shows anything other than a guild ticket. Otherwise it
    /// rewrites the owned line and the refill clock from the given state.
    /// </summary>
    private void UpdateGuildTicketText(Crow.Guild.GuildTicketCurrencyState state)
    {
        if (data?.costType != Chart.CostType.GuildStageTicket)
            return;
        currentCostText.text = Crow.Guild.GuildTicketPresentation.Owned(state);
        dailyChargeRemainText.text = Crow.Guild.GuildTicketPresentation.RefillClock(state);
    }

    /// <summary>
    /// When the stream completes, the poll is stopped and the texts show the Unavailable state,
    /// which stays until the next SetData.
    /// </summary>
    private void CloseGuildTicketObservation()
    {
        guildTicketObservationOpen = false;
        if (remainCoroutine != null)
        {
            StopCoroutine(remainCoroutine);
            remainCoroutine = null;
        }
        UpdateGuildTicketText(Crow.Guild.GuildTicketCurrencyState.Unavailable);
    }

    /// <summary>
    /// Writes the current guild ticket state once per real second while the observation is open,
    /// the tooltip is active in the hierarchy and the guild ticket is still shown. The first write
    /// happens before the first wait, and remainCoroutine is cleared on exit.
    /// </summary>
    private IEnumerator CheckGuildTicketTime()
    {
        while (guildTicketObservationOpen
               && gameObject.activeInHierarchy
               && data?.costType == Chart.CostType.GuildStageTicket)
        {
            UpdateGuildTicketText(Crow.Guild.GuildTicketCurrency.Current);
            yield return guildTicketTick;
        }
        remainCoroutine = null;
    }

    /// <summary>
    /// Disposes the subscription and clears the flag, so a poll that is still running exits on its
    /// next check. Showing live values again needs another SetData.
    /// </summary>
    private void OnDisable()
    {
        guildTicketSubscription?.Dispose();
        guildTicketSubscription = null;
        guildTicketObservationOpen = false;
    }

    /// <summary>
    /// Disposes any subscription still held when the component is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        guildTicketSubscription?.Dispose();
    }

    /// <summary>
    /// Counts down, as seconds, from the value GetRemainTimeNextDayUtc returns. After each end of
    /// frame it subtracts the scaled frame time.
    /// </summary>
    private IEnumerator CheckRemainTime()
    {
        float remainTime = Singleton<ACManager>.Instance.dateTimeUtc.GetRemainTimeNextDayUtc();
        // int.MinValue can never equal the rounded countdown, so the first pass always writes the
        // label.
        int shownSeconds = int.MinValue;
        // Checks activeSelf of this GameObject only, unlike the guild poll, which checks
        // activeInHierarchy.
        while (gameObject.activeSelf)
        {
            yield return Yielders.EndOfFrame;
            remainTime -= Time.deltaTime;

            // Rounding up means the label changes only at whole-second boundaries. For example,
            // 3600.4 and 3600.9 both show 3601, and the text is rewritten only when the value
            // reaches 3600.0 and shows 3600.
            int displayedSeconds = Mathf.CeilToInt(remainTime);
            if (displayedSeconds == shownSeconds)
            {
                continue;
            }

            shownSeconds = displayedSeconds;
            dailyChargeRemainText.text = Util.GetTimeHourString(displayedSeconds);
        }
        remainCoroutine = null;
    }

    /// <summary>
    /// Shared slot for whichever refill timer is running, CheckRemainTime or CheckGuildTicketTime.
    /// Each clears it when its loop ends, and SetData stops it before starting a new one.
    /// </summary>
    private Coroutine remainCoroutine = null;

    /// <summary>
    /// Hides the panel with alpha 0 and waits delayShow seconds of scaled time. It then moves the
    /// tooltip off its current local point so it stays inside the parent rect, and shows it.
    /// </summary>
    private IEnumerator DelayShow()
    {
        canvasGroup.alpha = 0f;
        for (float i = delayShow; i > 0; i -= Time.deltaTime)
            yield return null;

        // The parent's rect gives the bounds, and local positions are compared against plus and
        // minus half its size.
        Vector2 pos = transform.localPosition;
        Vector2 size = transform.parent.GetComponent<RectTransform>().rect.size;
        // Moves the tooltip up by half its height plus gap.y when its full height added to its y
        // stays below the parent's top half-edge minus gap.y; otherwise it moves down. Example:
        // parent height 1920, y 200, height 300, gap.y 20 gives 500 < 940, so y becomes 200 + 150
        // + 20 = 370.
        if (rt.sizeDelta.y + pos.y < size.y * 0.5f - gap.y)
            pos = new Vector2(pos.x, pos.y + (rt.sizeDelta.y * 0.5f) + gap.y);
        else
            pos = new Vector2(pos.x, pos.y - (rt.sizeDelta.y * 0.5f) - gap.y);

        // Clamps to the parent's right edge. With parent width 1080, tooltip width 400 and x 450,
        // the right edge at 650 exceeds 540, so x becomes 540 - 200 = 340.
        if ((rt.sizeDelta.x * 0.5f) + pos.x > size.x * 0.5f)
        {
            pos.x = (size.x * 0.5f) - (rt.sizeDelta.x * 0.5f);
        }
        // The left clamp runs last, so a tooltip wider than its parent ends up aligned to the left
        // edge. With parent 600 and tooltip 800, the right clamp gives x -100, then this one gives
        // 100.
        if (pos.x - (rt.sizeDelta.x * 0.5f) < -size.x * 0.5f)
        {
            pos.x = -(size.x * 0.5f) + (rt.sizeDelta.x * 0.5f);
        }

        transform.localPosition = pos;
        // The panel only becomes visible once it is in its final position.
        canvasGroup.alpha = 1f;
        delayCoroutine = null;
    }


    /// <summary>
    /// The pending reveal. SetData stops it before starting a new one, and DelayShow clears it when
    /// done.
    /// </summary>
    private Coroutine delayCoroutine = null;

    /// <summary>
    /// Its alpha hides the panel while DelayShow waits and shows it afterwards.
    /// </summary>
    [SerializeField]
    private CanvasGroup canvasGroup = null;
}
