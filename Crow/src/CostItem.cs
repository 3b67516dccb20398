/*
 * Renders one cost or reward entry in a Unity UI list: icon, grade background and frame, grade
 * label, and amount or price text. Data is built from shop, gacha, mail, attendance and mission
 * chart rows, and resolves its own icon path. SetData and the Set overloads first restore the
 * inspector look captured on first use, then let one branch per Type show or hide what it needs.
 * Set(CostType) keeps a live currency balance on screen through a UniRx subscription held in
 * disposable. SetExternalBalance shows a balance supplied from outside and turns off live updates
 * and the tooltip in Press.
 */
using System.Linq;
using System.Text;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The data field used throughout belongs to ListItem&lt;Data&gt;. base.SetData fills it, and the
/// Set overloads and SetExternalBalance assign it directly.
/// </summary>
public class CostItem : ListItem<CostItem.Data>
{
    /// <summary>
    /// Chooses which branch of SetData and GetIconPath handles an entry. A member with no SetData
    /// case keeps only the default visuals that SetData restores before the switch.
    /// </summary>
    public enum Type
    {
        NONE,
        COST,      //재화
        EQUIPMENT, //무기,방어구,장신구
        SKILL,     //스킬
        TREASURE,  //보물
        CASH,      //캐시
        ADVERTISE, //광고보기,
        STAT,      //스탯
        REMOVE_ADVERTISE, // 광고제거
        FREE, //무료
        RANDOM_EQUIPMENT,//랜덤 무기,방어구,장신구
        RANDOM_SKILL, //랜덤 스킬
        COSTUME,
        RANDOM_BOX, //랜덤상자
        AUTO_SURPRISEBOX, //자동깜짝상자
        AUTO_STAGEMOVE, //자동상자
        GACHA_RATE_UP,//가챠 확률 증가
        KNIGHTPARTS, //기사파편가챠
        KNIGHTPARTS_EQUIP, //기사파편장착품 아이템타입
        SKILL_RANDOM_SS, // SS+ 스킬
        SKILL_RANDOM_SSS, // SSS 스킬
    }

    /// <summary>
    /// Holds one entry. Which fields count depends on type: COST reads costType and amount;
    /// EQUIPMENT, SKILL, COSTUME, RANDOM_BOX and KNIGHTPARTS_EQUIP read typeId. STAT reads typeId
    /// as a Chart.Stat and also uses duration, and several types read amount as a duration or a
    /// count.
    /// </summary>
    public class Data
    {
        public CostItem.Type type;
        public Chart.CostType costType;
        public int typeId;
        public double amount;

        /// <summary>
        /// Only the KNIGHTPARTS branch of SetData reads this. A value above zero replaces the
        /// amount text with a percentage.
        /// </summary>
        public float percent;

        public int duration; //지속시간 ( 현재 스탯 컴포넌트만 사용중 )

        public Data() { }

        /// <summary>
        /// Cash prices leave amount and costType at their defaults. Ads prices keep Price_Value in
        /// amount. Every other price type is mapped to a currency by
        /// DataManager.ShopPriceTypeToCostType and keeps Price_Value as amount.
        /// </summary>
        public Data(Chart.ShopInfo shopInfo)
        {
            switch (shopInfo.Price_Type)
            {
                case Chart.ShopPriceType.Cash:
                    type = CostItem.Type.CASH;
                    break;
                case Chart.ShopPriceType.Ads:
                    type = CostItem.Type.ADVERTISE;
                    amount = shopInfo.Price_Value;
                    break;
                default:
                    type = CostItem.Type.COST;
                    costType = Singleton<DataManager>.Instance.ShopPriceTypeToCostType(shopInfo.Price_Type);
                    amount = shopInfo.Price_Value;
                    break;
            }
        }

        /// <summary>
        /// Weapon, Core and Ring rewards all become EQUIPMENT, because the equipment kind is
        /// recovered later from typeId through GetEquipmentType. Reward types not listed leave type
        /// at NONE, but typeId and amount are still copied.
        /// </summary>
        public Data(Chart.GachaRateInfo info)
        {
            switch (info.Gacha_Reward_Type)
            {
                default:
                    break;
                case Chart.GachaType.Weapon:
                case Chart.GachaType.Core:
                case Chart.GachaType.Ring:
                    type = CostItem.Type.EQUIPMENT;
                    break;
                case Chart.GachaType.Skill:
                    type = CostItem.Type.SKILL;
                    break;
                case Chart.GachaType.Costume:
                    type = CostItem.Type.COSTUME;
                    break;
                case Chart.GachaType.RandomBox:
                    type = CostItem.Type.RANDOM_BOX;
                    break;
            }

            typeId = info.Gacha_Reward_Id;
            amount = info.Gacha_Reward_Value;
        }

        /// <summary>
        /// The branches are tested in order. A currency title wins over any table id, and otherwise
        /// the first positive id decides, in the order weapon, core, ring, costume, skill.
        /// </summary>
        public Data(MailList.ItemData itemData)
        {
            if (itemData.item.CoinTable_Title != Chart.CostType.None)
            {
                // A currency reward whose RewardType is NONE falls back to COST. Any other
                // RewardType, such as GACHA_RATE_UP, is kept so the matching SetData branch is
                // used.
                type = itemData.item.RewardType == CostItem.Type.NONE ? CostItem.Type.COST : itemData.item.RewardType;
                costType = itemData.item.CoinTable_Title;
                amount = itemData.itemCount;
            }
            else if (itemData.item.WeaponTable_Id > 0)
            {
                type = CostItem.Type.EQUIPMENT;
                typeId = itemData.item.WeaponTable_Id;
            }
            else if (itemData.item.CoreTable_Id > 0)
            {
                type = CostItem.Type.EQUIPMENT;
                typeId = itemData.item.CoreTable_Id;
            }
            else if (itemData.item.RingTable_Id > 0)
            {
                type = CostItem.Type.EQUIPMENT;
                typeId = itemData.item.RingTable_Id;
            }
            else if (itemData.item.CostumeTable_Id > 0)
            {
                type = CostItem.Type.COSTUME;
                typeId = itemData.item.CostumeTable_Id;
            }
            else if (itemData.item.SkillTable_Id > 0)
            {
                type = CostItem.Type.SKILL;
                var skillTable = Singleton<DataManager>.Instance.GetChart<Chart.SkillTable>("Skill");
                // Mail carries a skill table row id, but GetSkillData and GetIconPath expect a
                // Skill_Id, so the row is looked up here. If two rows share the id,
                // SingleOrDefault throws.
                typeId = skillTable.rows.SingleOrDefault(x => x.SkillTable_Id == itemData.item.SkillTable_Id).Skill_Id;
            }
            else
            {
                // Fallback when there is no currency title and no positive table id: the chart's
                // own RewardType, ProductId and currency title are copied unchanged.
                type = itemData.item.RewardType;
                typeId = itemData.item.ProductId;
                costType = itemData.item.CoinTable_Title;
            }
            // Runs after every branch, so equipment, costume and skill rewards also carry the mail
            // item count.
            amount = itemData.itemCount;
        }

        /// <summary>
        /// Returns a resource path for BundleManager.Load. An empty string means no icon; this
        /// happens for CASH, for types with no case, and for an equipment id whose kind is not
        /// weapon, core or ring.
        /// </summary>
        public string GetIconPath()
        {
            StringBuilder sb = new StringBuilder();
            switch (type)
            {
                case CostItem.Type.COST:
                    // The guild stage ticket uses a fixed path and skips the generic prefix plus
                    // enum-name rule below.
                    if (costType == Chart.CostType.GuildStageTicket)
                    {
                        return "Graphic/Cost/GuildStageTicket";
                    }
                    sb.Append("Graphic/Cost/");
                    // A currency name starting with "Artifact" ends in a five-digit artifact table
                    // id. For example, a name ending in 00012 parses to 12, and the icon comes
                    // from that row's Res_Image. The length check keeps Substring from throwing on
                    // short names, and int.Parse throws if those five characters are not digits.
                    if (costType.ToString().Length >= 8 && costType.ToString().Substring(0, 8) == "Artifact")
                    {
                        int artifactId = int.Parse(costType.ToString().Substring(costType.ToString().Length - 5, 5));
                        var artifactTable = Singleton<DataManager>.Instance.GetChart<Chart.ArtifactTable>("Artifact");

                        var artifactInfo = artifactTable.rows.SingleOrDefault(x => x.ArtifactTable_Id == artifactId);
                        sb.Append(artifactInfo.Res_Image);
                    }
                    else
                        sb.Append(costType.ToString());
                    return sb.ToString();
                case CostItem.Type.EQUIPMENT:
                    // The equipment kind is derived from the id alone. limitInfo is then cast to
                    // the chart row type for that kind to read the resource name, so the kind and
                    // the row type must match.
                    EquipmentList.Type eqType = Singleton<DataManager>.Instance.GetEquipmentType(typeId);
                    EquipmentList.Data eqData = Singleton<DataManager>.Instance.GetEquipmentData(eqType, typeId);
                    switch (eqType)
                    {
                        case EquipmentList.Type.Weapon:
                            sb.Append("Graphic/Weapon/");
                            sb.Append(((Chart.WeaponInfo)eqData.limitInfo).Weapon_Resource);
                            return sb.ToString();
                        case EquipmentList.Type.Core:
                            sb.Append("Graphic/Core/");
                            sb.Append(((Chart.CoreInfo)eqData.limitInfo).Core_Resource);
                            return sb.ToString();
                        case EquipmentList.Type.Ring:
                            sb.Append("Graphic/Ring/");
                            sb.Append(((Chart.RingInfo)eqData.limitInfo).Ring_Resource);
                            return sb.ToString();
                    }
                    break;
                case CostItem.Type.SKILL:
                    SkillList.Data skillData = Singleton<DataManager>.Instance.GetSkillData(typeId);
                    sb.Append("Graphic/Skill/");
                    sb.Append(skillData.limitInfo.Skill_Icon);
                    return sb.ToString();
                case CostItem.Type.TREASURE:
                    return "Graphic/Cost/Treasure_Res_Image_random";
                case CostItem.Type.CASH:
                    return "";
                case CostItem.Type.ADVERTISE:
                    return "Graphic/Cost/Advertise";
                case CostItem.Type.COSTUME:
                    return Singleton<DataManager>.Instance.GetCostumeData(typeId).GetIconResourcePath();
                case CostItem.Type.RANDOM_BOX:
                    return "Graphic/Cost/RandomBox";
                case CostItem.Type.STAT:
                    // typeId holds a Chart.Stat value, and its enum name becomes the file name
                    // under Graphic/Stat/.
                    Chart.Stat stat = (Chart.Stat)typeId;
                    sb.Append("Graphic/Stat/");
                    sb.Append(stat.ToString());
                    return sb.ToString();
                case CostItem.Type.GACHA_RATE_UP:
                    // Only the costume rate-up has its own icon. Every other rate-up currency,
                    // including weapon, core, ring, skill and artifact, shares the equipment icon.
                    if (costType == Chart.CostType.Gacha_Rate_Costume)
                        return "Graphic/Cost/GachaRateUp_Costume";
                    else
                        return "Graphic/Cost/GachaRateUp_Equipment";
                case CostItem.Type.KNIGHTPARTS:
                    // The currency enum name picks the parts icon, so each knight-parts currency
                    // needs a matching asset name.
                    return sb.Append("Graphic/Cost/KnightParts_").Append(costType.ToString()).ToString();
                case CostItem.Type.KNIGHTPARTS_EQUIP:
                    
                    // Looks up the knight-parts row by typeId. A duplicate id makes
                    // SingleOrDefault throw.
                    var info = Singleton<DataManager>.Instance.GetChart<Chart.KnightPartsTable>("KnightParts").rows.SingleOrDefault(x => x.KnightPartsTable_Id == typeId);
                    return sb.Append("Graphic/KnightParts/").Append(info.KnightParts_Resource).ToString();
                case CostItem.Type.SKILL_RANDOM_SS:
                case CostItem.Type.SKILL_RANDOM_SSS:
                    return sb.Append("Graphic/Cost/RandomSkill").ToString();
                default: return "";
            }

            return "";
        }

        /// <summary>
        /// Returns a path-style text key, in the same form as the TextManager keys used in SetData,
        /// not resolved text. Only KNIGHTPARTS gets a key; every other type gets an empty string.
        /// </summary>
        public string GetName()
        {
            if (type == CostItem.Type.KNIGHTPARTS)
            {
                return new StringBuilder().Append("Popup/ToolTip/Name/KnightParts_").Append(costType.ToString()).ToString();
            }

            return "";
        }

        /// <summary>
        /// Mirrors GetName with the description key prefix. Only KNIGHTPARTS gets a key; every
        /// other type gets an empty string.
        /// </summary>
        public string GetDesc()
        {
            if (type == CostItem.Type.KNIGHTPARTS)
            {
                return new StringBuilder().Append("Popup/ToolTip/Desc/KnightParts_").Append(costType.ToString()).ToString();
            }

            return "";
        }

        /// <summary>
        /// For a costume reward, val is the costume id, truncated to int, and the count is always
        /// 1. The four other listed rewards map to a fixed currency with val as the amount. Reward
        /// types not listed leave every field at its default.
        /// </summary>
        public Data(Chart.NewAttendanceRewardType rewardType, double val)
        {
            switch (rewardType)
            {
                default:
                    break;
                case Chart.NewAttendanceRewardType.Costume:
                    type = CostItem.Type.COSTUME;
                    typeId = (int)val;
                    amount = 1;
                    break;
                case Chart.NewAttendanceRewardType.Gem:
                    type = CostItem.Type.COST;
                    costType = Chart.CostType.Gem;
                    amount = val;
                    break;
                case Chart.NewAttendanceRewardType.AvatarStageTicket:
                    type = CostItem.Type.COST;
                    costType = Chart.CostType.AvatarStageTicket;
                    amount = val;
                    break;
                case Chart.NewAttendanceRewardType.SkillStageTicket:
                    type = CostItem.Type.COST;
                    costType = Chart.CostType.SkillStageTicket;
                    amount = val;
                    break;
                case Chart.NewAttendanceRewardType.CoinStageTicket:
                    type = CostItem.Type.COST;
                    costType = Chart.CostType.CoinStageTicket;
                    amount = val;
                    break;
            }
        }

        /// <summary>
        /// Debug text of type, costType, typeId, amount and duration. percent is not included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("type : ");
            sb.Append(type.ToString());
            sb.Append(" | costType : ");
            sb.Append(costType.ToString());
            sb.Append(" | typeId : ");
            sb.Append(typeId.ToString());
            sb.Append(" | amount : ");
            sb.Append(amount.ToString());
            sb.Append($" | duration : {duration}");

            return sb.ToString();
        }

        /// <summary>
        /// Copies the bonus reward columns straight across. The chart row already holds a
        /// CostItem.Type, so no mapping is needed.
        /// </summary>
        public Data(Chart.NewMissionBonusInfo info)
        {
            type = info.Bonus_Product_Type;
            costType = info.Bonus_Reward_Type;
            typeId = info.Bonus_Reward_Id;
            amount = info.Bonus_Reward_Value;
        }

        /// <summary>
        /// Same as the bonus constructor, but reads the normal reward columns.
        /// </summary>
        public Data(Chart.NewMissionInfo info)
        {
            type = info.Normal_Product_Type;
            costType = info.Normal_Reward_Type;
            typeId = info.Normal_Reward_Id;
            amount = info.Normal_Reward_Value;
        }
    }

    /// <summary>
    /// bgImage may be left unassigned. GetBackgroundImage then uses frameImage as the background,
    /// and HasSeparateFrame becomes false, so the frame-only steps are skipped.
    /// </summary>
    [SerializeField] private Image bgImage;
    [SerializeField] private Image frameImage;
    [SerializeField] private Image gradeNameImage;
    [SerializeField] private Image iconImage;
    [SerializeField] private Text priceText;
    /// <summary>
    /// A second price label. Only SetCostValue, SetExternalBalance, ClearExternalBalance and the
    /// guild ticket callback write to it; HideDetailTexts hides it for equipment and skills.
    /// </summary>
    [SerializeField] private Text priceText2;
    /// <summary>
    /// When true, SetCostValue puts a lowercase "x" in front of the currency amount, e.g. "x"
    /// followed by the formatted value.
    /// </summary>
    [SerializeField] private bool addPriceValueX;
    [SerializeField] private Text itemCountText;
    [SerializeField] private Text statText;

    /// <summary>
    /// Per-currency overrides for the icon scale. The first entry whose costType matches wins; a
    /// currency with no entry uses iconDefaultScale.
    /// </summary>
    [SerializeField] private SpriteScale[] spriteScales;
    [SerializeField] private float iconDefaultScale;
    /// <summary>
    /// Caps the rendered size of a currency icon. If either component is zero or less, the cap is
    /// turned off.
    /// </summary>
    [SerializeField] private Vector2 costIconMaxSize;

    /// <summary>
    /// Scales for each icon category. iconRandomBoxScale is shared by auto surprise box, auto stage
    /// move, gacha rate-up, random box and knight parts; iconEquipmentScale also serves
    /// knight-parts equipment.
    /// </summary>
    [SerializeField] private float iconEquipmentScale;
    [SerializeField] private float iconSkillScale;
    [SerializeField] private float iconCostumeScale;
    [SerializeField] private float iconRandomBoxScale;
    [SerializeField] private float iconRandomSkillScale;
    [SerializeField] private float statScale;

    /// <summary>
    /// Icon positions for each category. iconDefaultPos is applied as anchoredPosition, and the
    /// others as transform.localPosition.
    /// </summary>
    [SerializeField] private Vector3 iconDefaultPos;
    [SerializeField] private Vector3 iconEquipmentPos;
    [SerializeField] private Vector3 iconSkillPos;
    [SerializeField] private Vector3 iconCostumePos;
    [SerializeField] private Vector3 iconRandomBoxPos;
    [SerializeField] private Vector3 iconRandomSkillPos;

    [SerializeField] private StarObj tierStarObj; //티어 별 이미지

    [SerializeField] private Text gradeText;
    /// <summary>
    /// A snapshot of the inspector's background and frame state, taken once. It is restored at the
    /// start of each SetData, Set(type, val) and non-refresh SetExternalBalance, so a reused item
    /// does not keep the previous entry's grade sprites.
    /// </summary>
    private bool defaultGradeVisualCaptured;
    private Sprite defaultBackgroundSprite;
    private bool defaultBackgroundEnabled;
    private Sprite defaultFrameSprite;
    private bool defaultFrameEnabled;
    private bool defaultFrameActive;
    /// <summary>
    /// Holds at most one currency subscription, for either a normal currency or the guild ticket. A
    /// new Set(CostType) disposes the old one first, OnDestroy disposes it, and OnDisable disposes
    /// it only for guild tickets.
    /// </summary>
    private System.IDisposable disposable;
    /// <summary>
    /// True while the text shows a balance passed to SetExternalBalance. While it is true, Press,
    /// PressExit and guild ticket updates do nothing. SetData and Set(type, val) clear it;
    /// ClearExternalBalance does not.
    /// </summary>
    private bool externalBalance;
    /// <summary>
    /// Null data is ignored and the current display stays. The rest depends on the order: release
    /// the guild subscription, store the data, capture and restore defaults, then hide labels
    /// before the type branch runs.
    /// </summary>
    public override void SetData(Data data)
    {
        if (data == null)
        {
            return;
        }

        // Checked against the previous data, before base.SetData replaces it, so a guild ticket
        // subscription is released when a different entry is bound over it.
        if (this.data?.costType == Chart.CostType.GuildStageTicket)
        {
            disposable?.Dispose();
            disposable = null;
        }

        externalBalance = false;
        base.SetData(data);
        // Capture does anything only on the first call. Restoring and hiding the labels next means
        // each branch starts from the inspector defaults and only sets what differs.
        CaptureDefaultGradeVisual();
        RestoreDefaultGradeVisual();
        HideGradeLabel();

        switch (data.type)
        {
            case Type.COST:
                SetCostData(data);
                break;
            case Type.EQUIPMENT:
                SetEquipmentData(data);
                break;
            case Type.SKILL:
                SetSkillData(data);
                break;
            case Type.TREASURE:
                // Treasure shows a fixed generic icon with its amount as price text. The star,
                // grade labels, count and frame are hidden.
                iconImage.gameObject.SetActive(true);
                if(tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (gradeNameImage != null)
                {
                    gradeNameImage.gameObject.SetActive(false);
                }
                iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/Treasure_Res_Image_random");
                iconImage.SetNativeSize();
                iconImage.rectTransform.anchoredPosition = iconDefaultPos;
                if (priceText != null)
                {
                    priceText.gameObject.SetActive(true);
                    priceText.text = data.amount.ToCurrencyString();
                }

                if(gradeText != null)
                {
                    gradeText.gameObject.SetActive(false);
                }

                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(false);
                }
                HideGradeFrame();
                break;
            case Type.CASH:
                // Cash entries have no icon. Only the amount appears, as currency-formatted price
                // text.
                iconImage.gameObject.SetActive(false);
                if (priceText)
                {
                    priceText.gameObject.SetActive(true);
                    priceText.text = data.amount.ToCurrencyString();
                }

                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(false);
                }

                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(false);
                }
                if(tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (gradeNameImage != null)
                {
                    gradeNameImage.gameObject.SetActive(false);
                }
                break;
            case Type.ADVERTISE:
                // The advertise entry shows a fixed icon and a localized watch label; amount is
                // not displayed.
                iconImage.gameObject.SetActive(true);
                iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/Advertise");
                iconImage.SetNativeSize();
                if (priceText != null)
                {
                    priceText.gameObject.SetActive(true);
                    priceText.text = TextManager.Get("Shop/Cost/Product/Btn/Watch_Ads");
                }

                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(false);
                }

                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(false);
                }
                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (gradeNameImage != null)
                {
                    gradeNameImage.gameObject.SetActive(false);
                }

                break;
            case Type.REMOVE_ADVERTISE:
                iconImage.gameObject.SetActive(true);
                iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/AdvertiseRemove");
                iconImage.SetNativeSize();
                if (priceText != null)
                {
                    priceText.gameObject.SetActive(true);
                    // A positive amount is treated as a duration for Util.GetTimeString and
                    // appended to the label. Zero or less shows the label alone.
                    if (data.amount > 0)
                    {
                        priceText.text = TextManager.Get("Shop/Cost/Product/Btn/Remove_Ads") + " " + Util.GetTimeString((int)data.amount);       
                    }
                    else
                    {
                        priceText.text = TextManager.Get("Shop/Cost/Product/Btn/Remove_Ads");
                    }
                }

                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(false);
                }

                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(false);
                }

                if (statText != null)
                {
                    statText.gameObject.SetActive(false);
                }

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (gradeNameImage != null)
                {
                    gradeNameImage.gameObject.SetActive(false);
                }
                HideGradeFrame();
                break;

            case Type.AUTO_SURPRISEBOX:
                // The frame is hidden before the icon is set. The scale and position reuse the
                // random box settings.
                iconImage.gameObject.SetActive(true);
                HideGradeFrame();
                iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/AutoSurpriseBox");
                iconImage.SetNativeSize();
                iconImage.transform.localScale = new Vector3(iconRandomBoxScale, iconRandomBoxScale, 1f);
                iconImage.transform.localPosition = iconRandomBoxPos;
                if (priceText != null)
                {
                    priceText.gameObject.SetActive(true);
                    priceText.text = TextManager.Get("Shop/Cost/Product/Btn/Auto_SurpriseBox");
                }

                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(false);
                }


                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(false);
                }

                if (statText != null)
                {
                    statText.gameObject.SetActive(false);
                }

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (gradeNameImage != null)
                {
                    gradeNameImage.gameObject.SetActive(false);
                }
                break;
            case Type.AUTO_STAGEMOVE:
                // Same layout as AUTO_SURPRISEBOX, with a different icon and label key.
                iconImage.gameObject.SetActive(true);
                HideGradeFrame();
                iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/AutoStageMove");
                iconImage.SetNativeSize();
                iconImage.transform.localScale = new Vector3(iconRandomBoxScale, iconRandomBoxScale, 1f);
                iconImage.transform.localPosition = iconRandomBoxPos;
                if (priceText != null)
                {
                    priceText.gameObject.SetActive(true);
                    priceText.text = TextManager.Get("Shop/Cost/Product/Btn/Auto_StageMove");
                }

                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(false);
                }


                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(false);
                }

                if (statText != null)
                {
                    statText.gameObject.SetActive(false);
                }

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (gradeNameImage != null)
                {
                    gradeNameImage.gameObject.SetActive(false);
                }
                break;
            case Type.GACHA_RATE_UP:
                iconImage.gameObject.SetActive(true);
                iconImage.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
                iconImage.SetNativeSize();
                iconImage.transform.localScale = new Vector3(iconRandomBoxScale, iconRandomBoxScale, 1f);
                iconImage.transform.localPosition = iconRandomBoxPos;
                // The rate-up always uses grade 6 visuals, whatever the data holds. amount is a
                // duration inserted into the formatted label, and gradeText names the category
                // picked by costType.
                var gradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(6);
                ApplyGradeVisual(gradeInfo);
                if (priceText != null)
                {
                    priceText.gameObject.SetActive(true);
                    priceText.text = string.Format(TextManager.Get("Shop/Cost/Product/Btn/GachaRateUp"), Util.GetTimeString((int)data.amount));
                }

                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(true);
                    switch (data.costType)
                    {
                        case Chart.CostType.Gacha_Rate_Weapon:
                            gradeText.text = TextManager.Get("Gacha/Category/Name/Weapon");
                            break;
                        case Chart.CostType.Gacha_Rate_Core:
                            gradeText.text = TextManager.Get("Gacha/Category/Name/Core");
                            break;
                        case Chart.CostType.Gacha_Rate_Ring:
                            gradeText.text = TextManager.Get("Gacha/Category/Name/Ring");
                            break;
                        case Chart.CostType.Gacha_Rate_Skill:
                            gradeText.text = TextManager.Get("Gacha/Category/Name/Skill");
                            break;
                        case Chart.CostType.Gacha_Rate_Costume:
                            gradeText.text = TextManager.Get("Gacha/Category/Name/Costume");
                            break;
                        case Chart.CostType.Gacha_Rate_Artifact:
                            gradeText.text = TextManager.Get("Gacha/Category/Name/Artifact");
                            break;
                        default:
                            break;
                    }
                }


                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(false);
                }

                if (statText != null)
                {
                    statText.gameObject.SetActive(false);
                }

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (gradeNameImage != null)
                {
                    gradeNameImage.gameObject.SetActive(false);
                }
                break;
            case Type.FREE:
                // Free entries hide the icon and show only the localized free-reward text.
                iconImage.gameObject.SetActive(false);
                iconImage.SetNativeSize();
                if (priceText != null)
                {
                    priceText.gameObject.SetActive(true);
                    priceText.text = TextManager.Get("Pass/Reward_Type/Free_Reward");
                }

                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(false);
                }

                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(false);
                }

                if (statText != null)
                {
                    statText.gameObject.SetActive(false);
                }

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (gradeNameImage != null)
                {
                    gradeNameImage.gameObject.SetActive(false);
                }
                break;
            case Type.STAT:
                iconImage.gameObject.SetActive(true);
                // typeId is read as a Chart.Stat. It picks the icon, and ToStatString uses it to
                // format amount.
                Chart.Stat curStatType = (Chart.Stat)data.typeId;
                iconImage.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
                iconImage.SetNativeSize();

                if(tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }
                if (gradeNameImage != null)
                {
                    gradeNameImage.gameObject.SetActive(false);
                }
                iconImage.transform.localScale = new Vector3(statScale, statScale, 1f);
                if (priceText != null)
                {
                    priceText.gameObject.SetActive(true);
                    priceText.text = data.amount.ToStatString(curStatType);
                }

                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(false);
                }

                if (statText != null)
                {
                    statText.gameObject.SetActive(true);
                    StringBuilder sb = new StringBuilder();
                    sb.Append(TextManager.Get(curStatType.ToString()));

                    // The duration is appended only when positive. For example, duration 0 shows
                    // just the localized stat name, while a positive value adds a space and
                    // Util.GetTimeString(duration).
                    if (data.duration > 0)
                    {
                        sb.Append(" ");
                        sb.Append(Util.GetTimeString(data.duration));
                    }
                    statText.text = sb.ToString();
                }

                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(false);
                }
                break;
            case Type.RANDOM_EQUIPMENT:
                iconImage.gameObject.SetActive(true);
                iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/RandomEquipment");
                iconImage.SetNativeSize();
                iconImage.transform.localScale = new Vector3(iconEquipmentScale, iconEquipmentScale, 1f);
                iconImage.transform.localPosition = iconEquipmentPos;

                // The visuals always use grade 1, while typeId is the top grade, so gradeText
                // reads as a range "min~max". A missing grade info leaves its side of the range
                // empty because of the null-conditional access.
                var gradeInfoMin = Singleton<GameManager>.Instance.GetGradeInfo(1); //랜덤 장비는 노말로 고정
                var gradeInfoMax = Singleton<GameManager>.Instance.GetGradeInfo(data.typeId);
                ApplyGradeVisual(gradeInfoMin);
                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(true);
                    gradeText.text = gradeInfoMin?.text + "~" + gradeInfoMax?.text;
                }

                if(priceText != null)
                {
                    priceText.gameObject.SetActive(true);
                    // Unlike the other branches, the count goes through plain ToString, not
                    // ToCurrencyString.
                    priceText.text = data.amount.ToString();
                }

                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(false);
                }
                break;

            case Type.COSTUME:
                // The grade comes from the costume's own chart info. An amount above 1 shows as
                // "X" plus the currency-formatted count, e.g. amount 3 gives X followed by the
                // formatted 3; 1 or less leaves the count text empty but active.
                var costumeData = Singleton<DataManager>.Instance.GetCostumeData(data.typeId);
                iconImage.gameObject.SetActive(true);
                iconImage.sprite = BundleManager.Load<Sprite>(costumeData.GetIconResourcePath());
                iconImage.SetNativeSize();
                iconImage.transform.localScale = new Vector3(iconCostumeScale, iconCostumeScale, 1f);
                iconImage.transform.localPosition = iconCostumePos;

                var gradeInfo1 = Singleton<GameManager>.Instance.GetGradeInfo(costumeData.info.Grade);
                ApplyGradeVisual(gradeInfo1);
                ApplyGradeLabel(gradeInfo1?.nameSprite, gradeInfo1?.text);

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }

                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(true);
                    if (data.amount > 1)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("X");
                        sb.Append(data.amount.ToCurrencyString());
                        itemCountText.text = sb.ToString();
                    }
                    else
                        itemCountText.text = "";
                }

                if (statText != null)
                {
                    statText.gameObject.SetActive(false);
                }

                if (priceText != null)
                {
                    priceText.gameObject.SetActive(false);
                }
                break;
            case Type.RANDOM_BOX:
                // An unknown box id breaks out before the icon is touched, leaving the restored
                // defaults and hidden labels. A duplicate id makes SingleOrDefault throw.
                var info = Singleton<DataManager>.Instance.GetChart<Chart.RandomBoxTable>("RandomBox").rows.SingleOrDefault(x => x.RandomBoxTable_Id == data.typeId);
                if (info == null)
                {
                    break;
                }
                iconImage.gameObject.SetActive(true);
                iconImage.sprite = BundleManager.Load<Sprite>("Graphic/Cost/" + info.RandomBox_Resource);
                iconImage.SetNativeSize();
                iconImage.transform.localScale = new Vector3(iconRandomBoxScale, iconRandomBoxScale, 1f);
                iconImage.transform.localPosition = iconRandomBoxPos;
                if (info != null)
                {
                    var gradeInfo2 = Singleton<GameManager>.Instance.GetGradeInfo(info.Grade);
                    ApplyGradeVisual(gradeInfo2);
                    ApplyGradeLabel(gradeInfo2?.nameSprite, gradeInfo2?.text);

                    if (tierStarObj != null)
                    {
                        tierStarObj.gameObject.SetActive(false);
                    }

                    if (itemCountText != null)
                    {
                        itemCountText.gameObject.SetActive(true);
                        if (data.amount > 1)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("X");
                            sb.Append(data.amount.ToCurrencyString());
                            itemCountText.text = sb.ToString();
                        }
                        else
                            itemCountText.text = "";
                    }

                    if (statText != null)
                    {
                        statText.gameObject.SetActive(false);
                    }

                    if (priceText != null)
                    {
                        priceText.gameObject.SetActive(false);
                    }
                }
                break;
            case Type.KNIGHTPARTS:
                iconImage.gameObject.SetActive(true);
                iconImage.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
                iconImage.SetNativeSize();
                iconImage.transform.localScale = new Vector3(iconRandomBoxScale, iconRandomBoxScale, 1f);
                iconImage.transform.localPosition = iconRandomBoxPos;

                // Knight parts always use grade 6 visuals. The price text shows either a
                // percentage or an X-prefixed count.
                var gradeInfo3 = Singleton<GameManager>.Instance.GetGradeInfo(6);
                ApplyGradeVisual(gradeInfo3);
                if (gradeNameImage != null)
                {
                    gradeNameImage.gameObject.SetActive(false);
                }

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }

                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(false);
                }

                if (statText != null)
                {
                    statText.gameObject.SetActive(false);
                }

                if (priceText != null)
                {
                    priceText.gameObject.SetActive(true);

                    if (data.percent > 0f)
                    {
                        StringBuilder sb = new StringBuilder();
                        // Formats with at least two integer digits and one decimal, e.g. percent
                        // 7.5 gives "07.5%".
                        sb.AppendFormat("{0:00.0}", data.percent);
                        sb.Append("%");
                        priceText.text = sb.ToString();
                    }
                    else
                    {
                        // With no percentage, a positive amount gives "X" plus the formatted
                        // amount; zero or less clears the text.
                        if (data.amount > 0)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("X");
                            sb.Append(data.amount.ToCurrencyString());
                            priceText.text = sb.ToString();
                        }
                        else
                        {
                            priceText.text = "";
                        }

                    }
                }

                break;
            case Type.KNIGHTPARTS_EQUIP:
                // The parts row gives the grade through Parts_Grade. The icon path is resolved
                // again inside GetIconPath with the same lookup.
                var info3 = Singleton<DataManager>.Instance.GetChart<Chart.KnightPartsTable>("KnightParts").rows.SingleOrDefault(x => x.KnightPartsTable_Id == data.typeId);
                iconImage.gameObject.SetActive(true);
                iconImage.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
                iconImage.SetNativeSize();
                iconImage.transform.localScale = new Vector3(iconEquipmentScale, iconEquipmentScale, 1f);
                iconImage.transform.localPosition = iconRandomBoxPos;

                var gradeInfo4 = Singleton<GameManager>.Instance.GetGradeInfo(info3.Parts_Grade);
                ApplyGradeVisual(gradeInfo4);
                ApplyGradeLabel(gradeInfo4?.nameSprite, gradeInfo4?.text);

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }

                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(false);
                }

                if (itemCountText != null)
                {
                    itemCountText.gameObject.SetActive(true);
                    // Unlike the costume and random box branches, the count here has no "X"
                    // prefix.
                    if (data.amount > 1)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append(data.amount.ToCurrencyString());
                        itemCountText.text = sb.ToString();
                    }
                    else
                        itemCountText.text = "";
                }
                if (statText != null)
                {
                    statText.gameObject.SetActive(false);
                }

                if (priceText != null)
                {
                    priceText.gameObject.SetActive(false);
                }
                break;
            case Type.RANDOM_SKILL:
                break;
            case Type.SKILL_RANDOM_SS:
            case Type.SKILL_RANDOM_SSS:
                iconImage.gameObject.SetActive(true);
                iconImage.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
                iconImage.SetNativeSize();
                iconImage.transform.localScale = new Vector3(iconRandomSkillScale, iconRandomSkillScale, 1f);
                iconImage.transform.localPosition = iconRandomSkillPos;
                {
                    // SS uses skill grade 5 and SSS uses skill grade 6, both for the background
                    // and frame and for the gradeText wording below.
                    var skillGradeInfo = Singleton<GameManager>.Instance.GetSkillGradeInfo(data.type == Type.SKILL_RANDOM_SS ? 5 : 6);
                    ApplyGradeVisual(skillGradeInfo);
                }

                if (gradeNameImage != null)
                {
                    gradeNameImage.gameObject.SetActive(false);
                }

                if (tierStarObj != null)
                {
                    tierStarObj.gameObject.SetActive(false);
                }

                if (gradeText != null)
                {
                    gradeText.gameObject.SetActive(true);
                    gradeText.text = Singleton<GameManager>.Instance.GetSkillGradeInfo(data.type == Type.SKILL_RANDOM_SS ? 5 : 6)?.text ?? string.Empty;
                }

                if (itemCountText != null)
                {
                    // The count uses a lowercase "x" prefix here, unlike the uppercase "X" of the
                    // other branches.
                    itemCountText.gameObject.SetActive(true);
                    if (data.amount > 1)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("x");
                        sb.Append(data.amount.ToCurrencyString());
                        itemCountText.text = sb.ToString();
                    }
                    else
                        itemCountText.text = "";
                }

                if (statText != null)
                {
                    statText.gameObject.SetActive(false);
                }

                if (priceText != null)
                {
                    priceText.gameObject.SetActive(false);
                }
                break;
        }
    }

    /// <summary>
    /// For currency entries, SetCostValue sets the icon and price, and the background comes from
    /// the currency's cost grade. ApplyCostGradeVisual then hides the frame and grade labels.
    /// </summary>
    private void SetCostData(Data costData)
    {
        iconImage.gameObject.SetActive(true);
        SetCostValue(costData.costType, costData.amount);
        ApplyCostGradeVisual(Singleton<GameManager>.Instance.GetCostGradeInfo(costData.costType));
        if (tierStarObj != null)
        {
            tierStarObj.gameObject.SetActive(false);
        }
        if (itemCountText != null)
        {
            itemCountText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Resolves the equipment kind, then its data, from typeId alone. If either is missing, it logs
    /// and returns, leaving the defaults that SetData restored.
    /// </summary>
    private void SetEquipmentData(Data equipmentItemData)
    {
        var equipmentType = Singleton<DataManager>.Instance.GetEquipmentType(equipmentItemData.typeId);
        var equipmentData = Singleton<DataManager>.Instance.GetEquipmentData(equipmentType, equipmentItemData.typeId);
        if (equipmentData == null || equipmentData.limitInfo == null)
        {
            Debug.LogWarning($"CostItem could not resolve equipment data: {equipmentItemData.typeId}");
            return;
        }

        // The count and the hiding of the detail texts come before the icon, so these texts are
        // correct even if a later step throws.
        SetRewardAmount(equipmentItemData.amount);
        HideDetailTexts();

        iconImage.gameObject.SetActive(true);
        iconImage.sprite = BundleManager.Load<Sprite>(equipmentItemData.GetIconPath());
        iconImage.SetNativeSize();
        iconImage.transform.localScale = new Vector3(iconEquipmentScale, iconEquipmentScale, 1f);
        iconImage.transform.localPosition = iconEquipmentPos;

        var gradeInfo = Singleton<GameManager>.Instance.GetGradeInfo(equipmentData.limitInfo.Grade);
        ApplyGradeVisual(gradeInfo);
        ApplyGradeLabel(gradeInfo?.nameSprite, gradeInfo?.text);

        if (tierStarObj != null)
        {
            tierStarObj.gameObject.SetActive(true);
            // StarObj.Set receives 5 minus Tier, so Tier 1 passes 4 and Tier 5 passes 0.
            tierStarObj.Set(5 - equipmentData.limitInfo.Tier);
        }
    }

    /// <summary>
    /// Works like SetEquipmentData, but the grade comes from GetSkillGradeInfo, a separate grade
    /// table, and the tier star stays hidden.
    /// </summary>
    private void SetSkillData(Data skillItemData)
    {
        var skillData = Singleton<DataManager>.Instance.GetSkillData(skillItemData.typeId);
        if (skillData == null || skillData.limitInfo == null)
        {
            Debug.LogWarning($"CostItem could not resolve skill data: {skillItemData.typeId}");
            return;
        }

        SetRewardAmount(skillItemData.amount);
        HideDetailTexts();

        iconImage.gameObject.SetActive(true);
        iconImage.sprite = BundleManager.Load<Sprite>(skillItemData.GetIconPath());
        iconImage.SetNativeSize();
        iconImage.transform.localScale = new Vector3(iconSkillScale, iconSkillScale, 1f);
        iconImage.transform.localPosition = iconSkillPos;

        var gradeInfo = Singleton<GameManager>.Instance.GetSkillGradeInfo(skillData.limitInfo.Grade);
        ApplyGradeVisual(gradeInfo);
        ApplyGradeLabel(gradeInfo?.nameSprite, gradeInfo?.text);

        if (tierStarObj != null)
        {
            tierStarObj.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Keeps the count label active even when it is blank. An amount above 1 gives "X" plus the
    /// formatted amount, e.g. 1 gives an empty string.
    /// </summary>
    private void SetRewardAmount(double amount)
    {
        if (itemCountText == null)
        {
            return;
        }

        itemCountText.gameObject.SetActive(true);
        itemCountText.text = amount > 1 ? "X" + amount.ToCurrencyString() : string.Empty;
    }

    /// <summary>
    /// Hides the stat text and both price texts. This is used where only the icon and count should
    /// be visible.
    /// </summary>
    private void HideDetailTexts()
    {
        if (statText != null)
        {
            statText.gameObject.SetActive(false);
        }
        if (priceText != null)
        {
            priceText.gameObject.SetActive(false);
        }
        if (priceText2 != null)
        {
            priceText2.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Runs once for each instance. The background state is saved only if some image exists, and
    /// the frame state only when the frame is a separate object. It must run before any Apply
    /// method changes these images, which is why every entry point calls it before
    /// RestoreDefaultGradeVisual.
    /// </summary>
    private void CaptureDefaultGradeVisual()
    {
        if (defaultGradeVisualCaptured)
        {
            return;
        }
        var background = GetBackgroundImage();
        if (background != null)
        {
            defaultBackgroundSprite = background.sprite;
            defaultBackgroundEnabled = background.enabled;
        }
        if (HasSeparateFrame(background))
        {
            defaultFrameSprite = frameImage.sprite;
            defaultFrameEnabled = frameImage.enabled;
            defaultFrameActive = frameImage.gameObject.activeSelf;
        }
        defaultGradeVisualCaptured = true;
    }
    /// <summary>
    /// Puts back the captured sprite and enabled flag on the background. For a separate frame it
    /// also restores the GameObject's active state, which ApplyGradeVisual may have switched on.
    /// </summary>
    private void RestoreDefaultGradeVisual()
    {
        var background = GetBackgroundImage();
        if (background != null)
        {
            background.sprite = defaultBackgroundSprite;
            background.enabled = defaultBackgroundEnabled;
        }
        if (!HasSeparateFrame(background))
        {
            return;
        }
        frameImage.gameObject.SetActive(defaultFrameActive);
        frameImage.sprite = defaultFrameSprite;
        frameImage.enabled = defaultFrameEnabled;
    }
    /// <summary>
    /// GradeInfo and SkillGradeInfo both expose bgSprite and frameSprite. A null info passes null
    /// sprites, which leaves the restored visuals as they are.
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
    /// Disables only the frame's Image component and leaves its GameObject active. When the frame
    /// doubles as the background, nothing changes.
    /// </summary>
    private void HideGradeFrame()
    {
        var background = GetBackgroundImage();
        if (!HasSeparateFrame(background))
        {
            return;
        }
        frameImage.enabled = false;
    }
    /// <summary>
    /// A currency entry gets only a background from its cost grade. The frame and grade labels are
    /// always hidden.
    /// </summary>
    private void ApplyCostGradeVisual(GradeInfo gradeInfo)
    {
        var background = GetBackgroundImage();
        ApplyGradeBackground(background, gradeInfo?.bgSprite);
        if (HasSeparateFrame(background))
        {
            frameImage.enabled = false;
        }
        HideGradeLabel();
    }
    /// <summary>
    /// A null background sprite keeps the current background. A null frame sprite, or a frame that
    /// doubles as the background, leaves the frame as it was restored.
    /// </summary>
    private void ApplyGradeVisual(Sprite backgroundSprite, Sprite frameSprite)
    {
        var background = GetBackgroundImage();
        ApplyGradeBackground(background, backgroundSprite);
        if (!HasSeparateFrame(background) || frameSprite == null)
        {
            return;
        }
        frameImage.gameObject.SetActive(true);
        frameImage.sprite = frameSprite;
        frameImage.enabled = true;
    }
    private static void ApplyGradeBackground(Image background, Sprite backgroundSprite)
    {
        if (backgroundSprite == null || background == null)
        {
            return;
        }
        background.sprite = backgroundSprite;
        background.enabled = true;
    }
    /// <summary>
    /// Falls back to frameImage when bgImage is unassigned, so a single image can act as the
    /// background.
    /// </summary>
    private Image GetBackgroundImage()
    {
        return bgImage != null ? bgImage : frameImage;
    }
    /// <summary>
    /// True only when a frame exists and is a different object from the background, so frame
    /// changes never overwrite the background.
    /// </summary>
    private bool HasSeparateFrame(Image background)
    {
        return frameImage != null && frameImage != background;
    }
    /// <summary>
    /// A grade name sprite takes priority and hides the text label. Otherwise the text is shown
    /// only if there is a label and a non-empty name; if not, the labels stay as HideGradeLabel
    /// left them.
    /// </summary>
    private void ApplyGradeLabel(Sprite nameSprite, string gradeName)
    {
        if (gradeNameImage != null && nameSprite != null)
        {
            gradeNameImage.gameObject.SetActive(true);
            gradeNameImage.sprite = nameSprite;
            gradeNameImage.SetNativeSize();
            if (gradeText != null)
            {
                gradeText.gameObject.SetActive(false);
            }
            return;
        }

        if (gradeText == null || string.IsNullOrEmpty(gradeName))
        {
            return;
        }
        gradeText.gameObject.SetActive(true);
        gradeText.text = gradeName;
    }
    private void HideGradeLabel()
    {
        if (gradeNameImage != null)
        {
            gradeNameImage.gameObject.SetActive(false);
        }
        if (gradeText != null)
        {
            gradeText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The icon path comes from data.GetIconPath(), not from the type argument, so data must
    /// already describe this currency. The argument only selects the spriteScales override.
    /// </summary>
    private void SetCostValue(Chart.CostType type, double value)
    {
        iconImage.sprite = BundleManager.Load<Sprite>(data.GetIconPath());
        iconImage.SetNativeSize();
        SpriteScale spriteScale = spriteScales?.FirstOrDefault(item => item.costType == type);
        float targetScale = spriteScale?.scale ?? iconDefaultScale;

        // After SetNativeSize, sizeDelta holds the sprite's native size. With scale 1, a cap of
        // (80, 80) and a native size of (100, 50), fitScale = min(0.8, 1.6) = 0.8 and the final
        // scale is 0.8. The cap only shrinks an icon and never enlarges it beyond targetScale.
        if (iconImage.sprite != null && costIconMaxSize.x > 0f && costIconMaxSize.y > 0f)
        {
            Vector2 nativeIconSize = iconImage.rectTransform.sizeDelta;
            if (nativeIconSize.x > 0f && nativeIconSize.y > 0f)
            {
                float fitScale = Mathf.Min(
                    costIconMaxSize.x / nativeIconSize.x,
                    costIconMaxSize.y / nativeIconSize.y);
                targetScale = Mathf.Min(targetScale, fitScale);
            }
        }

        iconImage.transform.localScale = new Vector3(targetScale, targetScale, 1f);
        iconImage.rectTransform.anchoredPosition = iconDefaultPos;

        if (itemCountText != null)
            itemCountText.gameObject.SetActive(false);

        if (statText != null)
        {
            statText.gameObject.SetActive(false);
        }

        // Both price labels get the same string. For example, with addPriceValueX set, the value
        // appears as "x" plus ToCurrencyString(value).
        string priceString = (addPriceValueX ? "x" : string.Empty) + value.ToCurrencyString();
        if (priceText != null)
        {
            priceText.gameObject.SetActive(true);
            priceText.text = priceString;
        }
        if (priceText2 != null)
        {
            priceText2.gameObject.SetActive(true);
            priceText2.text = priceString;
        }
    }

    /// <summary>
    /// Shows a fixed currency amount with no subscription. A guild ticket subscription from the
    /// previous data is released first. The data is assigned directly instead of going through
    /// base.SetData.
    /// </summary>
    public void Set(Chart.CostType type, double val)
    {
        if (data?.costType == Chart.CostType.GuildStageTicket)
        {
            disposable?.Dispose();
            disposable = null;
        }

        externalBalance = false;
        data = new()
        {
            type = Type.COST,
            costType = type,
            amount = val
        };

        CaptureDefaultGradeVisual();
        RestoreDefaultGradeVisual();
        HideGradeLabel();
        SetCostData(data);
    }

    /// <summary>
    /// Any subscription is always dropped, so live currency updates cannot overwrite the external
    /// value. refresh is computed before data is replaced; it is true only when the item already
    /// shows an external balance for the same currency, and then the rebuild is skipped and only
    /// the text changes.
    /// </summary>
    public void SetExternalBalance(Chart.CostType type, long? amount)
    {
        disposable?.Dispose();
        disposable = null;
        bool refresh = externalBalance && data != null && data.costType == type;
        data = new Data
        {
            type = Type.COST,
            costType = type,
            amount = amount ?? 0
        };

        if (!refresh)
        {
            CaptureDefaultGradeVisual();
            RestoreDefaultGradeVisual();
            HideGradeLabel();
            iconImage.gameObject.SetActive(true);
            // SetCostValue writes a currency-formatted string, which the invariant N0 text below
            // replaces. For example, 1234567 becomes "1,234,567", and a null amount becomes "—"
            // while data.amount stores 0.
            SetCostValue(type, amount ?? 0);
            if (tierStarObj != null)
            {
                tierStarObj.gameObject.SetActive(false);
            }
        }

        externalBalance = true;
        string value = amount.HasValue ? amount.Value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "—";
        if (priceText != null)
        {
            priceText.text = value;
        }
        if (priceText2 != null)
        {
            priceText2.text = value;
        }
    }

    /// <summary>
    /// Does nothing unless an external balance is shown. It keeps the icon, zeroes the stored
    /// amount and shows "—". externalBalance stays true, so the tooltip remains off.
    /// </summary>
    public void ClearExternalBalance()
    {
        if (!externalBalance)
        {
            return;
        }
        if (data != null)
        {
            data.amount = 0;
        }
        if (priceText != null)
        {
            priceText.text = "—";
        }
        if (priceText2 != null)
        {
            priceText2.text = "—";
        }
    }

    /// <summary>
    /// A guild ticket display that is not external resubscribes here, because OnDisable released
    /// its subscription. Another currency re-binds only while disposable is non-null, which picks
    /// up any change missed while its callback skipped updates during inactivity.
    /// </summary>
    private void OnEnable()
    {
        if (data?.type == Type.COST && data.costType == Chart.CostType.GuildStageTicket && !externalBalance)
        {
            Set(data.costType);
            return;
        }
        if (data != null && data.type == Type.COST && data.costType != Chart.CostType.None && disposable != null)
        {
            Set(data.costType);
        }
    }
    /// <summary>
    /// For the guild ticket, Set(type, 0) resets the visuals, the subscription writes the formatted
    /// ticket state into both price texts, and RequestRefresh asks for a fresh value. Every other
    /// currency shows its current amount and then follows changes through the coin data.
    /// </summary>
    public void Set(Chart.CostType type)
    {
        if (type == Chart.CostType.GuildStageTicket)
        {
            disposable?.Dispose();
            disposable = null;
            Set(type, 0);
            disposable = Crow.Guild.GuildTicketCurrency.Observe().Subscribe(state =>
            {
                // Unity's overloaded equality reports a destroyed component as null, so a callback
                // that outlives this item disposes its own subscription.
                if (this == null)
                {
                    disposable?.Dispose();
                    return;
                }
                // Skips updates once an external balance has taken over, or once the item shows a
                // different currency.
                if (externalBalance || data?.costType != Chart.CostType.GuildStageTicket)
                {
                    return;
                }
                string text = Crow.Guild.GuildTicketPresentation.Amount(state);
                if (priceText != null)
                {
                    priceText.text = text;
                }
                if (priceText2 != null)
                {
                    priceText2.text = text;
                }
            });
            Crow.Guild.GuildTicketCurrency.RequestRefresh();
            return;
        }

        // Set(type, val) restores the visuals with the current amount before the subscription is
        // replaced.
        Set(type, Singleton<DataManager>.Instance.GetCurrentCost(type));

        disposable?.Dispose();

        var coinData = Singleton<DataManager>.Instance.GetCurrentCoinData();

        if (coinData != null && coinData.hasCoin != null && coinData.hasCoin.ContainsKey(type))
        {
            // Only subscribes if the coin data knows this currency. Skip(1) drops the first
            // emitted value, so only later changes reach the text. Updates arriving while the item
            // is inactive are ignored, and OnEnable re-reads the value later.
            disposable = coinData.ObserveValue(type).Skip(1).Subscribe(value =>
            {
                if (this == null)
                {
                    disposable?.Dispose();
                    return;
                }

                if (this.gameObject.activeInHierarchy)
                {
                    if (priceText != null)
                        priceText.text = value.ToCurrencyString();
                }
            });
        }

        if (itemCountText != null)
            itemCountText.gameObject.SetActive(false);

        if (statText != null)
        {
            statText.gameObject.SetActive(false);
        }

        // Replaces data with a new object holding only the type and currency. Its amount is 0, and
        // this object is what Press passes to the tooltip.
        data = new Data();
        data.type = Type.COST;
        data.costType = type;
    }

    /// <summary>
    /// Opens the currency tooltip at the item's screen position. The camera is the UIManager's when
    /// the item sits under a UIManager, and otherwise the PopupManager's. External balances open no
    /// tooltip.
    /// </summary>
    public void Press()
    {
        if (externalBalance)
        {
            return;
        }
        if (data?.type == Type.COST && data.costType == Chart.CostType.GuildStageTicket)
        {
            // A guild ticket press needs an existing PopupManager before it asks for a ticket
            // refresh. Without one, it returns before opening the tooltip.
            if (!Singleton<PopupManager>.HasInstance)
            {
                return;
            }
            Crow.Guild.GuildTicketCurrency.RequestRefresh();
        }
        if (this.gameObject.transform.GetComponentInParent<UIManager>() != null)
        {
            Singleton<PopupManager>.Instance.OpenCostTooltip(RectTransformUtility.WorldToScreenPoint(Singleton<UIManager>.Instance.GetCamera(), this.gameObject.transform.position), data);
        }
        else
        {
            Singleton<PopupManager>.Instance.OpenCostTooltip(RectTransformUtility.WorldToScreenPoint(Singleton<PopupManager>.Instance.GetCamera(), this.gameObject.transform.position), data);
        }
    }

    /// <summary>
    /// Closes the tooltip opened by Press. It does nothing while an external balance is shown,
    /// matching Press.
    /// </summary>
    public void PressExit()
    {
        if (externalBalance)
        {
            return;
        }
        Singleton<PopupManager>.Instance.CloseCostTooltip();
    }

    /// <summary>
    /// Only a guild ticket subscription is released on disable. Other currency subscriptions are
    /// kept, skip updates while inactive, and are refreshed by OnEnable.
    /// </summary>
    private void OnDisable()
    {
        if (data?.costType != Chart.CostType.GuildStageTicket)
        {
            return;
        }
        disposable?.Dispose();
        disposable = null;
    }

    /// <summary>
    /// Releases whatever subscription is still held, so no callback runs after destruction.
    /// </summary>
    private void OnDestroy()
    {
        disposable?.Dispose();
    }

    /// <summary>
    /// An inspector entry pairing a currency with the icon scale SetCostValue uses for it, before
    /// the costIconMaxSize cap is applied.
    /// </summary>
    [System.Serializable]
    public class SpriteScale
    {
        public Chart.CostType costType;
        public float scale;
    }
}
