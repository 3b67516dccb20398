/*
 * Answers costume and season-event questions by reading static charts through GetChart and three
 * per-part costume lists (weapon, head, body) whose entries carry a level and an equip flag.
 * Costume stats add up entries with a level above zero, plus a bonus tier picked by comparing
 * total costume points with the CostumeBonus thresholds. Event helpers map between table names,
 * ids, short names and currency types. They check event windows through EventSchedule at
 * ACManager's UTC time, and a bypass list can force a window open on non-Live servers.
 * CanPurchaseEventProduct chains these checks with chart-identity and purchase-limit rules, and
 * the drop-event currency is cached in a field once it is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// 게임에 필요한 데이터를 관리하는 Manager입니다.
/// </summary>
public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// 단일 코스튬 ID로 해당 코스튬 데이터를 반환합니다.
    /// </summary>
    public CostumeList.Data GetCostumeData(int id)
    {
        // The chart row is looked up only to learn which part the id belongs to, and the returned
        // data comes from that part's list. An id present in the chart but absent from that list
        // still yields null.
        var chart = GetChart<Chart.CostumeTable>("Costume");
        Chart.CostumeInfo charData = chart.rows.FirstOrDefault(x => x.CostumeTable_Id == id);
        
        if (charData != null)
        {
            switch (charData.Costume_Type)
            {
                case Chart.CostumeParts.Weapon:
                {
                    // SingleOrDefault throws if the list holds two entries with the same id. A
                    // chart type other than Weapon, Head or Body falls out of the switch to null.
                    return costumeDatasWeapon.SingleOrDefault(x => x.id == id);
                }
                case Chart.CostumeParts.Head:
                {
                    return costumeDatasHead.SingleOrDefault(x => x.id == id);
                }
                case Chart.CostumeParts.Body:
                {
                    return costumeDatasBody.SingleOrDefault(x => x.id == id);
                }
            }
        }
        return null;
    }
    
    /// <summary>
    /// Set_ID를 기반으로 해당 코스튬 데이터를 반환합니다.
    /// </summary>
    public CostumeList.Data GetCostumeDataBySetId(Chart.CostumeParts parts, int setId)
    {
        switch (parts)
        {
            case Chart.CostumeParts.Weapon:
                // This matches on the set id rather than the costume id, so each list must hold at
                // most one costume per set. Two matches make SingleOrDefault throw, while no match
                // or an unlisted part gives null.
                return costumeDatasWeapon.SingleOrDefault(x => x.info.Set_Id == setId);
            case Chart.CostumeParts.Head:
                return costumeDatasHead.SingleOrDefault(x => x.info.Set_Id == setId);
            case Chart.CostumeParts.Body:
                return costumeDatasBody.SingleOrDefault(x => x.info.Set_Id == setId);
        }
        return null;
    }

    /// <summary>
    /// Set_ID를 기반으로 코스튬 세트효과를 만레벨 기준으로 계산하여 반환합니다.
    /// </summary>
    public List<StatAbilityList.Data> GetCostumeMaxData(int setId)
    {
        // The Data objects here are built from the chart alone, so the result ignores the costume
        // lists and always reflects max level.
        List<StatAbilityList.Data> list = new List<StatAbilityList.Data>();
        
        Chart.CostumeTable table = GetChart<Chart.CostumeTable>("Costume");
        CostumeList.Data costume = new CostumeList.Data();
        // Last() takes the final chart row for this set and part, and throws if the set has no
        // weapon row. The same holds for head and body below.
        costume.info = table.rows.Where(x => x.Set_Id == setId && x.Costume_Type == Chart.CostumeParts.Weapon).Last();
        costume.level = costume.info.Max_Level;
        // Stats from the three parts are appended, not merged, so a stat type granted by two parts
        // appears twice in the returned list.
        list.AddRange(costume.GetStat(costume.level));

        CostumeList.Data head = new CostumeList.Data();
        head.info = table.rows.Where(x => x.Set_Id == setId && x.Costume_Type == Chart.CostumeParts.Head).Last();
        head.level = head.info.Max_Level;
        list.AddRange(head.GetStat(head.level));

        CostumeList.Data body = new CostumeList.Data();
        body.info = table.rows.Where(x => x.Set_Id == setId && x.Costume_Type == Chart.CostumeParts.Body).Last();
        body.level = body.info.Max_Level;
        list.AddRange(body.GetStat(body.level));

        return list;
    }

    /// <summary>
    /// Gives total costume points over all three parts. This number selects the bonus tier in
    /// GetCurrentCostumePointStat and GetCurrentCostumePointStatValue.
    /// </summary>
    public int GetCostumePoint()
    {
        var costumePoint = 0;
        costumePoint += GetCostumePoint(costumeDatasWeapon);
        costumePoint += GetCostumePoint(costumeDatasHead);
        costumePoint += GetCostumePoint(costumeDatasBody);
        return costumePoint;
    }
    
    /// <summary>
    /// Only entries with a level above zero add their chart Costume_Point. For example, owned
    /// costumes worth 2 and 5 plus an unowned one worth 4 give 7.
    /// </summary>
    private static int GetCostumePoint(List<CostumeList.Data> costumes)
    {
        var costumePoint = 0;
        for (int i = 0; i < costumes.Count; i++)
        {
            if (costumes[i].level > 0)
            {
                costumePoint += costumes[i].info.Costume_Point;
            }
        }
        return costumePoint;
    }

    public List<StatAbilityList.Data> GetCurrentCostumePointStat()
    {
        int currentCostumePoint = GetCostumePoint();
        
        var chart = GetChart<Chart.CostumeBonusTable>("CostumeBonus");
        //초기값 셋팅
        List<StatAbilityList.Data> statDataList = new List<StatAbilityList.Data>();
            
        // The loop stops at the first row whose Costume_Point threshold exceeds the current
        // points. Rows after it are never read even if their threshold is lower, so tiers count
        // only in chart order.
        for(int i = 0; i < chart.rows.Length; ++i)
        {   
            if (chart.rows[i].Costume_Point > currentCostumePoint)
                break;
            
            // A stat seen in an earlier tier is overwritten rather than summed, so each stat ends
            // with the value of the last qualifying tier. With tiers at 10, 20 and 30 points
            // giving 5, 8 and 12 attack, 25 points yields 8 attack.
            for(int j=0; j< chart.rows[i].Possesion_Skill.Length; ++j)
            {
                //기존에 이미 리스트에 있는 스탯이라면?
                if (statDataList.Exists(x => x.type == chart.rows[i].Possesion_Skill[j]))
                {
                    //원래 있던 값을 갱신
                    statDataList.SingleOrDefault(x => x.type == chart.rows[i].Possesion_Skill[j]).value = chart.rows[i].Possesion_Skill_Value[j];
                }
                else
                {
                    StatAbilityList.Data statData = new StatAbilityList.Data();
                    statData.type = chart.rows[i].Possesion_Skill[j];
                    statData.value = chart.rows[i].Possesion_Skill_Value[j];
                    
                    statDataList.Add(statData);
                }
            }
        }
        // The list is empty when the first row's threshold is above the current points.
        return statDataList;
    }
    
    /// <summary>
    /// This is the same tier walk as the parameterless overload, but the cutoff compares each row's
    /// CostumeBonusTable_Id with the given level instead of comparing points. So level 3 takes
    /// every row up to the first id above 3.
    /// </summary>
    public List<StatAbilityList.Data> GetCurrentCostumePointStat(int level)
    {
        var chart = GetChart<Chart.CostumeBonusTable>("CostumeBonus");
        //초기값 셋팅
        List<StatAbilityList.Data> statDataList = new List<StatAbilityList.Data>();
            
        for(int i = 0; i < chart.rows.Length; ++i)
        {   
            if (chart.rows[i].CostumeBonusTable_Id > level)
                break;
            
            for(int j=0; j< chart.rows[i].Possesion_Skill.Length; ++j)
            {
                //기존에 이미 리스트에 있는 스탯이라면?
                if (statDataList.Exists(x => x.type == chart.rows[i].Possesion_Skill[j]))
                {
                    //원래 있던 값을 갱신
                    statDataList.SingleOrDefault(x => x.type == chart.rows[i].Possesion_Skill[j]).value = chart.rows[i].Possesion_Skill_Value[j];
                }
                else
                {
                    StatAbilityList.Data statData = new StatAbilityList.Data();
                    statData.type = chart.rows[i].Possesion_Skill[j];
                    statData.value = chart.rows[i].Possesion_Skill_Value[j];
                    
                    statDataList.Add(statData);
                }
            }
        }
        return statDataList;
    }
    
    public CostumeList.Data GetEquippedCostume(Chart.CostumeParts parts)
    {
        List<CostumeList.Data> list = GetCostumeListDatas(parts, isUpdate: false);
        // If several entries are flagged as equipped, the first in list order wins; if none is,
        // the result is null.
        return list.Exists(x => x.isEquip) ? list.Where(x => x.isEquip).First() : null;
    }

    /// <summary>
    /// 유저가 현재까지 획득한 전신 코스튬에 해당하는 Stat의 정보를 가져옵니다.
    /// </summary>
    public double GetCostumeStat(Chart.Stat stat)
    {
        // Sums the stat across the three lists and then adds the bonus-tier value for the same
        // stat, so the point bonus is part of the total.
        double total = 0;
        total += GetCostumeStat(this.costumeDatasWeapon, stat);
        total += GetCostumeStat(this.costumeDatasHead, stat);
        total += GetCostumeStat(this.costumeDatasBody, stat);
        total += GetCurrentCostumePointStatValue(stat);
        
        return total;
    }

    private static double GetCostumeStat(List<CostumeList.Data> costumes, Chart.Stat stat)
    {
        double statValue = 0;
        for (int i = 0; i < costumes.Count; i++)
        {
            var costume = costumes[i];
            // Level zero marks an unowned costume, and its stat entries are skipped entirely.
            if (costume.level == 0) continue;
            
            for (int j = 0; j < costume.stat.Count; j++)
            {
                if (costume.stat[j].type == stat)
                {
                    // Every matching entry adds, so a costume that lists the stat twice counts it
                    // twice.
                    statValue += costume.stat[j].value;
                }
            }
        }
        return statValue;
    }
    
    /// <summary>
    /// Single-stat form of the tier walk, using GetCostumePoint and the same
    /// break-at-first-unmet-threshold rule.
    /// </summary>
    private double GetCurrentCostumePointStatValue(Chart.Stat stat)
    {
        int currentCostumePoint = GetCostumePoint();
        var table = GetChart<Chart.CostumeBonusTable>("CostumeBonus");
        Chart.CostumeBonusInfo[] rows = table.rows;
        double statValue = 0d;
        for(int i = 0; i < rows.Length; ++i)
        {   
            if (rows[i].Costume_Point > currentCostumePoint)
                break;
            
            for(int j = 0; j < rows[i].Possesion_Skill.Length; ++j)
            {
                if (rows[i].Possesion_Skill[j] == stat)
                {
                    // This is an assignment, not an addition: the last qualifying tier that
                    // mentions the stat decides the value, and 0 is returned when none does.
                    statValue = rows[i].Possesion_Skill_Value[j];
                }
            }
        }
        
        return statValue;
    }

    /// <summary>
    /// 인자로 받은 테이블 명을 Event ID로 반환한다.
    /// </summary>
    /// <param name="tableName"> Event Table 명 </param>
    public int GetEventId(string tableName)
    {
        // The first four cases use names defined on User, and the rest use literal strings. An
        // unknown name returns 0, and GetEventName covers the same ids in reverse with shorter
        // names.
        switch (tableName)
        {
            case nameof(User.EventData):
                return 1;
            case User.TableName.WhiteDay:
                return 2;
            case User.TableName.FamilyMonthData:
                return 3;
            case User.TableName.FlowerDayData:
                return 4;
            case "SummerEvent1":
                return 5;
            case "SummerEvent2":
                return 6;
            case "FallEvent":
                return 7;
            case "HalloweenEvent":
                return 8;
            case "ChristmasEvent":
                return 9;
            case "ValentineEvent":
                return 10;
            case "NewSemester":
                return 11;
            case "WeddingEvent":
                return 12;
            case "WeddingEvent2":
                return 13;
            case "BalloonEvent":
                return 14;
            case "MartialArtsEvent":
                return 15;
            case "FallSemesterEvent":
                return 16;
            case "FairytaleEvent":
                return 17;
            case "ArtEvent":
                return 18;
            case "FishingEvent":
                return 19;
            case "NewYearEvent2":
                return 20;
            case "DumplingEvent":
                return 21;
            case "BreadEvent":
                return 22;
            case "MartialArtsEvent2":
                return 23;
            case "HealthEvent":
                return 24;
            case "HealthEvent2":
                // The last case returns MaxSeasonEventId rather than a literal.
                return MaxSeasonEventId;
            default:
                return 0;
        }
    }

    /// <summary>
    /// CostType을 받아 Event ID로 변환한다.
    /// </summary>
    public int GetEventId(Chart.CostType costType)
    {
        // Dice has its own branch instead of an EventShop lookup, so it resolves to whichever
        // event GetActivateEventId reports now.
        if (costType == Chart.CostType.Dice)
            return GetActivateEventId();

        var chart = GetChart<Chart.EventShopTable>("EventShop");

        // The first EventShop row priced in this currency decides the id; 0 is returned when there
        // is none.
        Chart.EventShopInfo eventInfo = chart.rows.FirstOrDefault(x => x.Price_Type == costType);

        if (eventInfo != null)
        {
            return eventInfo.Event_Id;
        }

        return 0;
    }

    /// <summary>
    /// 진행중인것을 포함해 모든 시즌 이벤트 리스트 지급 대상
    /// </summary>
    public bool IsSeasonEvent(int eventId)
    {
        // Season membership is judged by the event's Shop window, so the non-Live bypass applies
        // here as in any IsEventDate call.
        return IsEventDate(eventId, Chart.EventType.Shop);
    }
    
    /// <summary>
    /// 동전을 뿌리는 이벤트재화 드랍 이벤트만 판단
    /// 스코프가 다름 ( IsSeasonEvent와 다름 )
    /// </summary>
    public bool IsSeasonEventCoinDrop(int eventId)
    {
        bool result = false;
        var chart = GetChart<Chart.EventInfoTable>("EventInfo");
        // SingleOrDefault throws if two CoinDrop rows share the event id. A true result needs that
        // row to exist and its own IsCurrentDate to pass, and there is no test bypass.
        Chart.EventInfoInfo info = chart.rows.SingleOrDefault(x => x.Event_Id == eventId && x.Type == Chart.EventType.CoinDrop);
        result = info != null && info.IsCurrentDate();
        
        return result;
    }

    /// <summary>
    /// Lets non-Live servers treat an event as open whenever its id is in purchaseEventTestIds. On
    /// Live, or when the list is null, it returns false.
    /// </summary>
    public bool IsEventWindowBypassed(int eventId)
    {
        return Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live
            && purchaseEventTestIds != null
            && purchaseEventTestIds.Contains(eventId);
    }

    /// <summary>
    /// No date is checked here. The result is true only on non-Live servers for sub categories
    /// listed in purchaseEventTestSubCategory, and false on Live.
    /// </summary>
    public bool IsEventDate(Chart.ContentsSubCategory subCategory)
    {
        if (Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Live && purchaseEventTestSubCategory.Contains(subCategory))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks the bypass first, then asks EventSchedule whether the window for this event and type
    /// is open at ACManager's UTC time.
    /// </summary>
    public bool IsEventDate(int eventId, Chart.EventType eventType)
    {
        if (IsEventWindowBypassed(eventId))
            return true;

        return EventSchedule.IsOpen(eventId, eventType, Singleton<ACManager>.Instance.dateTimeUtc);
    }
        
    /// <summary>
    /// Same as above, but it tests a moment the caller supplies instead of the current UTC time.
    /// </summary>
    public bool IsEventDate(int eventId, Chart.EventType eventType, DateTime dateTime)
    {
        if (IsEventWindowBypassed(eventId))
            return true;

        return EventSchedule.IsOpen(eventId, eventType, dateTime);
    }

    public int GetEventRemainTime(int eventId, Chart.EventType eventType)
    {
        // There is no bypass here: the remaining time comes straight from EventSchedule even when
        // IsEventDate is forced true.
        return EventSchedule.RemainTime(eventId, eventType, Singleton<ACManager>.Instance.dateTimeUtc);
    }

    /// <summary>
    /// 현재 날짜에 맞는 SeasonPass의 ShopInfo를 반환한다. <br />
    /// Table EventInfo에서 날짜가 해당되는 SeasonPass를 찾고, <br />
    /// Table Shop에서 shopTableID에 해당하는 상품정보를 반환한다. <br />
    /// </summary>
    public Chart.ShopInfo GetSeasonPassShopInfo(int eventId)
    {
        // This gate goes through IsEventDate, so a bypassed event clears it. The chart filter
        // below still requires a Reward row whose own IsCurrentDate passes.
        if (!IsEventDate(eventId, Chart.EventType.Reward))
            return null;

        var eventInfoRows = this.GetChart<Chart.EventInfoTable>("EventInfo")?.rows;
        // Take(2) is enough to tell zero, one and many rows apart. The method then requires
        // exactly one current Reward row, so overlapping rows return null.
        var seasonPassInfos = eventInfoRows?.Where(row => row != null
            && row.Event_Id == eventId
            && row.Type == Chart.EventType.Reward
            && row.IsCurrentDate()).Take(2).ToArray();
        if (seasonPassInfos == null || seasonPassInfos.Length != 1) return null;

        // The shop id stored on that single row is turned into a product by
        // ResolveSeasonPassProduct.
        return ResolveSeasonPassProduct(seasonPassInfos[0].ShopTable_Id);
    }

    public bool CanPurchaseEventProduct(Chart.EventPurchaseInfo offer, Chart.ShopInfo product, User.EventData boundUser)
    {
        // Every later step reads these three arguments, so any null rejects the purchase at once.
        if (offer == null || product == null || boundUser == null) return false;
        
        // Ensure `boundUser` is a valid instance and belongs to this `DataManager`
        if (boundUser != this.GetTable<User.EventData>(GetEventTableName(offer.Event_Id)))
            return false;
        
        // The review path needs the Christmas review check and an unlocked Shop tab, and excludes
        // one fixed shop id. When it holds, both the event-window check below and the unlock check
        // near the end are skipped.
        bool isChristmasReviewProduct = CanReviewPurchaseChristmasProduct(offer.Event_Id, product, Chart.EventType.ShopList)
            && IsSeasonEventTabUnlocked(offer.Event_Id, Chart.EventType.Shop)
            && product.ShopTable_ID != 5051;
        // Outside the review path, the ShopList window of the offer's event must be open, and on
        // non-Live servers the bypass list can force this.
        if (!isChristmasReviewProduct && !IsEventDate(offer.Event_Id, Chart.EventType.ShopList))
            return false;

        // Offer must still be present in the static chart list for its current event id
        var offerRows = this.GetChart<Chart.EventPurchaseTable>("EventShopList")?.rows;
        var shopRows = this.GetChart<Chart.ShopTable>("Shop")?.rows;
        // A missing chart or any null shop row rejects, so the later shop lookups never read a
        // null row.
        if (offerRows == null || shopRows == null || shopRows.Any(row => row == null)) return false;

        // The product must be one of the ids linked from the offer's popup.
        if (offer.Product_Popup_Link == null || !offer.Product_Popup_Link.Contains(product.ShopTable_ID))
            return false;
        if (this.GetTable<User.ShopData>("ShopData") == null)
            return false;

        var offerMatches = offerRows.Where(row => row != null && row.Event_Id == offer.Event_Id && row.EventshopListTable_Id == offer.EventshopListTable_Id).Take(2).ToArray();
        var productMatches = shopRows.Where(row => row.ShopTable_ID == product.ShopTable_ID).Take(2).ToArray();
        var viewProductMatches = shopRows.Where(row => row.ShopTable_ID == offer.View_Product).Take(2).ToArray();
        // The offer and the product must each be the only chart row with their ids, and also the
        // very instance passed in (ReferenceEquals), so copies fail. View_Product must resolve to
        // exactly one shop row as well.
        if (offerMatches.Length != 1 || !ReferenceEquals(offerMatches[0], offer)) return false;
        if (productMatches.Length != 1 || !ReferenceEquals(productMatches[0], product)) return false;
        if (viewProductMatches.Length != 1) return false;

        // Both the currently displayed product and the bound product have purchase limits.
        int buyCount = offer.GetBuyCount();
        int displayedLimit = viewProductMatches[0].Purchase_Limit_Count;
        // && binds tighter than ||, so any negative limit rejects, and a positive limit rejects
        // once buyCount has reached it; zero means no limit. With a displayed limit of 3, a
        // product limit of 0 and 3 buys it fails, while 2 buys pass.
        if (displayedLimit < 0 || product.Purchase_Limit_Count < 0
            || displayedLimit > 0 && buyCount >= displayedLimit
            || product.Purchase_Limit_Count > 0 && buyCount >= product.Purchase_Limit_Count)
            return false;

        // Unlock order is enforced except on the review path or on a Test server.
        if (!isChristmasReviewProduct && Singleton<GameManager>.Instance.serverType != GameManager.ServerType.Test)
        {
            if (offer.Product_Unlock > 0)
            {
                // Product_Unlock names another offer of the same event. That offer must exist
                // exactly once, have a popup link and already be purchased.
                var unlockMatches = offerRows.Where(row => row != null && row.Event_Id == offer.Event_Id && row.EventshopListTable_Id == offer.Product_Unlock).Take(2).ToArray();
                if (unlockMatches.Length != 1 || unlockMatches[0].Product_Popup_Link == null || !unlockMatches[0].IsPurchased())
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Translates a shop price type to the matching currency type. The names match except
    /// Friend_Point, which maps to FriendPoint, and any unlisted type gives None.
    /// </summary>
    public Chart.CostType ShopPriceTypeToCostType(Chart.ShopPriceType type)
    {
        switch (type)
        {
            case Chart.ShopPriceType.EventCoin_2:
                return Chart.CostType.EventCoin_2;
            case Chart.ShopPriceType.EventCoin_4:
                return Chart.CostType.EventCoin_4;
            case Chart.ShopPriceType.EventCoin_6:
                return Chart.CostType.EventCoin_6;
            case Chart.ShopPriceType.EventCoin_8:
                return Chart.CostType.EventCoin_8;
            case Chart.ShopPriceType.EventCoin_10:
                return Chart.CostType.EventCoin_10;
            case Chart.ShopPriceType.EventCoin_12:
                return Chart.CostType.EventCoin_12;
            case Chart.ShopPriceType.EventCoin_14:
                return Chart.CostType.EventCoin_14;
            case Chart.ShopPriceType.EventCoin_16:
                return Chart.CostType.EventCoin_16;
            case Chart.ShopPriceType.EventCoin_18:
                return Chart.CostType.EventCoin_18;
            case Chart.ShopPriceType.Gem:
                return Chart.CostType.Gem;
            case Chart.ShopPriceType.Mileage:
                return Chart.CostType.Mileage;
            case Chart.ShopPriceType.Friend_Point:
                return Chart.CostType.FriendPoint;
            case Chart.ShopPriceType.KnightPartsMTL:
                return Chart.CostType.KnightPartsMTL;
            case Chart.ShopPriceType.EventCoin_20:
                return Chart.CostType.EventCoin_20;
            case Chart.ShopPriceType.EventCoin_22:
                return Chart.CostType.EventCoin_22;
            case Chart.ShopPriceType.EventCoin_24:
                return Chart.CostType.EventCoin_24;
            case Chart.ShopPriceType.EventCoin_26:
                return Chart.CostType.EventCoin_26;
            case Chart.ShopPriceType.EventCoin_28:
                return Chart.CostType.EventCoin_28;
            case Chart.ShopPriceType.EventCoin_30:
                return Chart.CostType.EventCoin_30;
            case Chart.ShopPriceType.EventCoin_32:
                return Chart.CostType.EventCoin_32;
            case Chart.ShopPriceType.EventCoin_34:
                return Chart.CostType.EventCoin_34;
            case Chart.ShopPriceType.EventCoin_36:
                return Chart.CostType.EventCoin_36;
            case Chart.ShopPriceType.EventCoin_38:
                return Chart.CostType.EventCoin_38;
            case Chart.ShopPriceType.EventCoin_40:
                return Chart.CostType.EventCoin_40;
            case Chart.ShopPriceType.EventCoin_42:
                return Chart.CostType.EventCoin_42;
            case Chart.ShopPriceType.EventCoin_44:
                return Chart.CostType.EventCoin_44;
            case Chart.ShopPriceType.EventCoin_46:
                return Chart.CostType.EventCoin_46;
            case Chart.ShopPriceType.EventCoin_48:
                return Chart.CostType.EventCoin_48;
            case Chart.ShopPriceType.EventCoin_50:
                return Chart.CostType.EventCoin_50;
            default:
                return Chart.CostType.None;
        }
    }

    /// <summary>
    /// Inverse of ShopPriceTypeToCostType over the same set of types, so a listed type survives a
    /// round trip unchanged; anything else gives None.
    /// </summary>
    public Chart.ShopPriceType CostTypeToShopPriceType(Chart.CostType type)
    {
        switch (type)
        {
            case Chart.CostType.EventCoin_2:
                return Chart.ShopPriceType.EventCoin_2;
            case Chart.CostType.EventCoin_4:
                return Chart.ShopPriceType.EventCoin_4;
            case Chart.CostType.EventCoin_6:
                return Chart.ShopPriceType.EventCoin_6;
            case Chart.CostType.EventCoin_8:
                return Chart.ShopPriceType.EventCoin_8;
            case Chart.CostType.EventCoin_10:
                return Chart.ShopPriceType.EventCoin_10;
            case Chart.CostType.EventCoin_12:
                return Chart.ShopPriceType.EventCoin_12;
            case Chart.CostType.EventCoin_14:
                return Chart.ShopPriceType.EventCoin_14;
            case Chart.CostType.EventCoin_16:
                return Chart.ShopPriceType.EventCoin_16;
            case Chart.CostType.EventCoin_18:
                return Chart.ShopPriceType.EventCoin_18;
            case Chart.CostType.EventCoin_20:
                return Chart.ShopPriceType.EventCoin_20;
            case Chart.CostType.EventCoin_22:
                return Chart.ShopPriceType.EventCoin_22;
            case Chart.CostType.EventCoin_24:
                return Chart.ShopPriceType.EventCoin_24;
            case Chart.CostType.EventCoin_26:
                return Chart.ShopPriceType.EventCoin_26;
            case Chart.CostType.EventCoin_28:
                return Chart.ShopPriceType.EventCoin_28;
            case Chart.CostType.EventCoin_30:
                return Chart.ShopPriceType.EventCoin_30;
            case Chart.CostType.EventCoin_32:
                return Chart.ShopPriceType.EventCoin_32;
            case Chart.CostType.EventCoin_34:
                return Chart.ShopPriceType.EventCoin_34;
            case Chart.CostType.EventCoin_36:
                return Chart.ShopPriceType.EventCoin_36;
            case Chart.CostType.EventCoin_38:
                return Chart.ShopPriceType.EventCoin_38;
            case Chart.CostType.EventCoin_40:
                return Chart.ShopPriceType.EventCoin_40;
            case Chart.CostType.EventCoin_42:
                return Chart.ShopPriceType.EventCoin_42;
            case Chart.CostType.EventCoin_44:
                return Chart.ShopPriceType.EventCoin_44;
            case Chart.CostType.EventCoin_46:
                return Chart.ShopPriceType.EventCoin_46;
            case Chart.CostType.EventCoin_48:
                return Chart.ShopPriceType.EventCoin_48;
            case Chart.CostType.EventCoin_50:
                return Chart.ShopPriceType.EventCoin_50;
            case Chart.CostType.Gem:
                return Chart.ShopPriceType.Gem;
            case Chart.CostType.Mileage:
                return Chart.ShopPriceType.Mileage;
            case Chart.CostType.FriendPoint:
                return Chart.ShopPriceType.Friend_Point;
            case Chart.CostType.KnightPartsMTL:
                return Chart.ShopPriceType.KnightPartsMTL;
            default:
                return Chart.ShopPriceType.None;
        }
    }
    
    /// <summary>
    /// 해당 이벤트의 재화 타입을 반환 (Chart.EventShop에서 EventId를 기준으로 찾음)
    /// </summary>
    public Chart.CostType GetEventCostType(int eventId)
    {
        var chart = GetChart<Chart.EventShopTable>("EventShop");
        
        // The first EventShop row for the event decides the currency, and an event with no shop
        // row gives None.
        Chart.EventShopInfo eventInfo = chart.rows.FirstOrDefault(x => x.Event_Id == eventId);

        if (eventInfo == null)
        {
            return Chart.CostType.None;
        }
        
        return eventInfo.Price_Type;
    }

    /// <summary>
    /// 해당 이벤트의 보상 타입을 반환 (Chart.EventReward에서 EventId를 기준으로 찾음)
    /// </summary>
    public Chart.CostType GetEventRewardCostType(int eventId)
    {
        var chart = GetChart<Chart.EventRewardTable>("EventReward");
        
        // Same first-row rule over EventReward, returning that row's Target_Type.
        Chart.EventRewardInfo eventInfo = chart.rows.FirstOrDefault(x => x.Event_Id == eventId);

        if (eventInfo == null)
        {
            return Chart.CostType.None;
        }
        
        return eventInfo.Target_Type;
    }

    /// <summary>
    /// 해당 이벤트재화 타입과 일치하는 상품에서 획득가능한 코스튬 세트 ID를 반환 <br />
    /// 오직 이벤트재화상점의 코스튬의 경우만 해당됨
    /// </summary>
    public int GetEventCostumeSetId(int eventId)
    {
        // The lookup chains from the event to its shop currency, then to a shop product in that
        // currency, then to a costume in that product, and returns the costume's Set_Id. Any miss
        // along the way returns 0.
        var chart = GetChart<Chart.EventShopTable>("EventShop");
        
        Chart.EventShopInfo eventInfo = chart.rows.FirstOrDefault(x => x.Event_Id == eventId);
        if (eventInfo == null)
            return 0;

        Chart.CostType eventCostType = eventInfo.Price_Type;
        //싱핑정보에 코스튬인 항목은?
        var shopChart = GetChart<Chart.ShopTable>("Shop");
        // Takes the first Event-category product that grants a COSTUME reward. Shop price types
        // are converted with ShopPriceTypeToCostType so they can be compared with the currency
        // from the EventShop chart.
        Chart.ShopInfo shopInfo = shopChart.rows.FirstOrDefault(x => x.Product_Category == Chart.ShopCategory.Event
                                                                     && ShopPriceTypeToCostType(x.Price_Type) == eventCostType
                                                                     && x.Product_Reward_Type != null
                                                                     && x.Product_Reward_Type.Contains(CostItem.Type.COSTUME));

        //상품정보가 없는 경우 or 코스튬을 획득할 수 없는 상품인 경우
        if (shopInfo == null || shopInfo.Product_Id == null)
            return 0;

        //찾은 상점 정보에 Product_Id에 해당되는 코스튬을 돌며 Set_Id를 찾는다.
        foreach (var id in shopInfo.Product_Id)
        {
            // GetCostumeData returns null for ids missing from the costume chart or lists, so
            // those ids are skipped and the first hit decides the set.
            CostumeList.Data costume = GetCostumeData(id);
            if (costume != null)
            {
                return costume.info.Set_Id;
            }
        }

        return 0;
    }

    public string GetEventName(int eventId)
    {
        // Reverse of GetEventId(string), using shorter names; an unknown id gives an empty string.
        switch (eventId)
        {
            case 1: // 연초 설 이벤트
                return "NewYear";
            case 2: // 화이트데이 이벤트
                return "WhiteDay";
            case 3: // 가정의 달 이벤트
                return "FamilyMonth";
            case 4: // 어린이날 이벤트
                return "FlowerDay";
            case 5: // 여름 이벤트1
                return "Summer1";
            case 6: // 여름 이벤트2
                return "Summer2";
            case 7: // 가을방학 이벤트
                return "Fall";
            case 8: // 할로윈 이벤트
                return "Halloween";
            case 9: // 크리스마스 이벤트
                return "Christmas";
            case 10: // 발렌타인데이 이벤트
                return "Valentine";
            case 11: // 신학기 이벤트
                return "NewSemester";
            case 12: // 웨딩 이벤트 1
                return "Wedding";
            case 13: // 웨딩 이벤트 2
                return "Wedding2";
            case 14: // 풍선 이벤트
                return "Balloon";
            case 15: // 무예 이벤트
                return "MartialArts";
            case 16: // 가을학기 이벤트
                return "FallSemester";
            case 17: // 동화 이벤트
                return "Fairytale";
            case 18: // 음양 이벤트
                return "Art";
            case 19: // 낚시 이벤트
                return "Fishing";
            case 20: // 새해 이벤트2
                return "NewYear2";
            case 21: // 만두
                return "Dumpling";
            case 22: // 요리보물찾기
                return "Bread";
            case 23: // 무예2
                return "MartialArts2";
            case 24: // 체력단련
                return "Health";
            case 25: // 체력단련2
                return "Health2";
            default:
                return "";
        }
    }

    /// <summary>
    /// 현재 활성화된 이벤트의 Event_ID를 반환한다.
    /// 현재 진행 중인 이벤트가 없을 경우 0을 반환한다.
    /// </summary>
    public int GetActivateEventId()
    {
        // The order of checks is the schedule's featured event at the current UTC time, then the
        // review-mode preview id, then the first tail event, and finally 0.
        SeasonEventSchedule schedule = EventSchedule;
        DateTime now = Singleton<ACManager>.Instance.dateTimeUtc;
        int featured = schedule.Featured(now);
        if (featured != 0)
            return featured;

        int seasonPreview = AppReviewMode.SeasonPreviewEventId;
        if (seasonPreview != 0)
            return seasonPreview;

        IReadOnlyList<int> tailEvents = schedule.TailEvents(now);
        return tailEvents.Count > 0 ? tailEvents[0] : 0;
    }

    /// <summary>
    /// 현재 활성화된 드롭 이벤트의 이벤트 재화 타입을 반환(EventInfo에서 찾음) <br />
    /// 현재 진행 중인 드롭 이벤트 없을생황서 CostType.None을 반환한다.
    /// </summary>
    public Chart.CostType GetDropEventCostType()
    {
        // The result is cached in currentDropEventCostType. Once it is non-None, later calls
        // return it without rereading the chart, and nothing in this method clears it.
        if (currentDropEventCostType != Chart.CostType.None)
            return currentDropEventCostType;

        // When several CoinDrop rows are current, the last one in chart order supplies the event
        // id. GetEventCostType can still return None for it, which leaves the cache unset so the
        // next call looks again.
        if (GetChart<Chart.EventInfoTable>("EventInfo").rows.Any(x => x.IsCurrentDate() && x.Type == Chart.EventType.CoinDrop))
            currentDropEventCostType = GetEventCostType(GetChart<Chart.EventInfoTable>("EventInfo").rows.Where(x => x.IsCurrentDate() && x.Type == Chart.EventType.CoinDrop).Last().Event_Id);
        
        return currentDropEventCostType;
    }
}
