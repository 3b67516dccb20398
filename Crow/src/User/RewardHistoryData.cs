using System.Collections.Generic;
using LitJson;
using UnityEngine;
using static Chart;
using Newtonsoft.Json;

namespace User
{
    public class RewardHistoryInfo
    {
        public int couponId;
        public string title;
        public string date;
        public CostItem.Type type;
        public int id;
        public double amount;
        public CostItem.Data[] rewardDatas;

        public RewardHistoryInfo()
        {

        }

        /// <summary>
        /// Rewards are not read from JSON, so rewardDatas stays null on entries loaded this way.
        /// </summary>
        public RewardHistoryInfo(JsonData json)
        {
            title = json.JField("title").JS();
            date = json.JField("date").JS();
            couponId = json.JField("couponId").JInt();
            type = (CostItem.Type)(json.JField("type").JInt());
            id = json.JField("id").JInt();
            amount = json.JField("amount").JDouble();
        }

        /// <summary>
        /// Leaves couponId at 0, so AddHistory always refuses entries built from a purchase.
        /// </summary>
        public RewardHistoryInfo(ShopInfo shopInfo, PurchaseData purchaseData, bool isBonus)
        {
            title = shopInfo.Product_Name;
            date = purchaseData.receiveTime;
            rewardDatas = isBonus ? shopInfo.GetFirstBonusRewardDatas().ToArray() : shopInfo.GetRewardDatas().ToArray();
        }
    }

    public class RewardHistoryData : UserData
    {
        List<RewardHistoryInfo> receiptHistory = new List<RewardHistoryInfo>();
        bool requiresRepair;
        string corruptHistoryEvidence;

        public List<RewardHistoryInfo> history
        {
            get => receiptHistory;
            // Null becomes an empty list. An unreadable-history marker latches the repair state
            // and keeps its evidence, and assigning a normal list later never clears it.
            set
            {
                receiptHistory = value ?? new List<RewardHistoryInfo>();
                if (value is LegacyUserDataConverter.UnreadableRewardHistory repairRecord)
                {
                    requiresRepair = true;
                    corruptHistoryEvidence = repairRecord.Evidence;
                }
            }
        }
        public bool RequiresRepair
        {
            get { return requiresRepair || !string.IsNullOrEmpty(corruptHistoryEvidence); }
            // OR-assign: setting false never clears a repair flag once it is raised.
            set { requiresRepair |= value; }
        }
        public string CorruptHistoryEvidence
        {
            get { return corruptHistoryEvidence; }
            set
            {
                // Null or empty evidence is ignored, so it cannot wipe evidence already held.
                if (!string.IsNullOrEmpty(value))
                {
                    corruptHistoryEvidence = value;
                    requiresRepair = true;
                }
            }
        }
        [JsonIgnore] public bool CanClaimCoupons => !RequiresRepair;

        public override UserData Create(string name)
        {
            tableName = name;
            return this;
        }

        public override Param GetParam()
        {
            var param = new Param();
            param.Add("history", history);
            param.Add("RequiresRepair", RequiresRepair);
            param.Add("CorruptHistoryEvidence", CorruptHistoryEvidence ?? string.Empty);
            return param;
        }
        public bool AddHistory(RewardHistoryInfo info)
        {
            // Refused while repair is pending, for null info, for non-positive coupon ids and for
            // coupon ids already in history. The save is queued unforced.
            if (!CanClaimCoupons || info == null || info.couponId <= 0 || IsRewardCoupon(info.couponId)) return false;

            history.Add(info);
            SaveData(force: false);
            return true;
        }

        public bool IsRewardCoupon(int id)
        {
            return history.Exists(x => x != null && x.couponId == id);
        }
    }
}
