/*
 * Defines mailbox entries and their attachments. Data carries the server mail fields, the receive
 * and rank flags and the expiry. A second constructor turns a shop product and purchase time into
 * the same shape, so shop purchases can appear as mail. ItemInfo and ItemData describe each
 * attached reward, and the helper methods wrap them as CostItem data for display.
 */
using System.Collections.Generic;

public class MailList : CustomList<MailList.Data>
{
    /// <summary>
    /// Returns true to the base list's virtualization switch.
    /// </summary>
    protected override bool VirtualizationRequested => true;

    public class Data
    {
        public string content;
        public string expirationDate;
        public string reservationDate;
        public string nickname;
        public string inDate;
        public string title;
        public string author;
        public string sentDate;
        public ItemData[] items;

        public int idx;

        public bool isReceive;
        public bool isRank;
        public int rank;
        public string rankType;
        public string seasonId;

        /// <summary>
        /// Absolute expiry in Unix milliseconds; MailListItem prefers it over expirationDate when
        /// it is above zero.
        /// </summary>
        public long expiresAt;

        /// <summary>
        /// Only the first attachment is returned, or null when there are none. The mail row shows
        /// just this one.
        /// </summary>
        public CostItem.Data GetRewardData()
        {
            if (items.Length > 0)
                return new CostItem.Data(items[0]);
            else
                return null;
        }
        public List<CostItem.Data> GetRewardDatas()
        {
            var datas = new List<CostItem.Data>();
            for (int i = 0; i < items.Length; i++)
            {
                datas.Add(new CostItem.Data(items[i]));
            }
            return datas;
        }

		#region DailyShop

		public Data(){}
		/// <summary>
		/// count is the purchase count. It is stored in idx, and when above zero it is appended to
		/// the content. For example, 2 bought of a daily limit of 5 appends " (2/5)". The purchase
		/// time fills both reservationDate and sentDate.
		/// </summary>
		public Data(Chart.ShopInfo shopInfo,string purchaseTime,int count = 0)
        {
			author = shopInfo.ShopTable_ID.ToString();
			content = TextManager.Get(shopInfo.Product_Name);
            if(count > 0)
			    content += " (" + count.ToString() + "/" + shopInfo.Daily_Product_Number.ToString() + ")";
			idx = count;
			expirationDate = "";
			reservationDate = purchaseTime;
			title = TextManager.Get(shopInfo.Product_Name);
			sentDate = purchaseTime;


			var shopData = Singleton<DataManager>.Instance.GetTable<User.ShopData>("ShopData");

			// Shop table 1300 builds its items from the daily product arrays and types each one as
			// a currency. Those arrays are read by the same index, so Daily_Product_Value needs at
			// least as many entries as Daily_Product_Type.
			if(shopInfo.ShopTable_ID == 1300)
			{
				items = new ItemData[shopInfo.Daily_Product_Type.Length];
				for (int i = 0; i < shopInfo.Daily_Product_Type.Length; i++)
				{
					items[i] = new ItemData();
					items[i].item = new ItemInfo();
					items[i].item.RewardType = CostItem.Type.COST;
					items[i].item.CoinTable_Title = shopInfo.Daily_Product_Type[i];
					// The cast to int drops any fractional part of the chart value.
					items[i].itemCount = (int)shopInfo.Daily_Product_Value[i];
				}
			}
			else
			{
				items = new ItemData[shopInfo.Product_Type.Length];
				for (int i = 0; i < shopInfo.Product_Type.Length; i++)
				{
					items[i] = new ItemData();
					items[i].item = new ItemInfo();
					items[i].item.RewardType = shopInfo.Product_Reward_Type[i];
					items[i].item.CoinTable_Title = shopInfo.Product_Type[i];
					// IsFirstBonus decides whether the first-bonus amount or the regular amount is
					// used; either array is read at the same index as Product_Type.
					items[i].itemCount = shopData.IsFirstBonus(shopInfo) ? (int)shopInfo.Product_First_Bonus_Value[i] : (int)shopInfo.Product_Value[i];			
					items[i].item.ProductId = shopInfo.Product_Id[i];
				}
			}

			// Tables 1110 and 1111 get an extra AUTO_STAGEMOVE item at index 0. For these products
			// that item becomes the one GetRewardData returns.
			if (shopInfo.ShopTable_ID == 1110 || shopInfo.ShopTable_ID == 1111)
			{
				var tmp = new ItemData();
				tmp.item = new ItemInfo();
				tmp.item.RewardType = CostItem.Type.AUTO_STAGEMOVE;
				tmp.itemCount = 1;

				var list = new List<ItemData>(items);
				list.Insert(0, tmp);
				items = list.ToArray();

			}


		}
		#endregion
	}

	public class ItemInfo
	{
        public CostItem.Type RewardType;
        public Chart.CostType CoinTable_Title;
        public int WeaponTable_Id;
        public int CoreTable_Id;
        public int ShopTable_Id;
        public int SkillTable_Id;
        public int RingTable_Id;
        public int CostumeTable_Id;

        public int ProductId;

        /// <summary>
        /// Writes RewardType, CoinTable_Title, WeaponTable_Id, SkillTable_Id, RingTable_Id,
        /// CostumeTable_Id and ProductId as "name : value" lines, with no newline after the last.
        /// </summary>
        public override string ToString()
        {
			var sb = new System.Text.StringBuilder();

			sb.Append("RewardType : ");
			sb.Append(RewardType);
			sb.AppendLine();

			sb.Append("CoinTable_Title : ");
			sb.Append(CoinTable_Title);
			sb.AppendLine();

			sb.Append("WeaponTable_Id : ");
			sb.Append(WeaponTable_Id);
			sb.AppendLine();

	
			sb.Append("SkillTable_Id : ");
			sb.Append(SkillTable_Id);
			sb.AppendLine();

			sb.Append("RingTable_Id : ");
			sb.Append(RingTable_Id);
			sb.AppendLine();

			sb.Append("CostumeTable_Id : ");
			sb.Append(CostumeTable_Id);
			sb.AppendLine();

			sb.Append("Product_Id : ");
			sb.Append(ProductId);

			return sb.ToString();

		}
	}
	public class ItemData
	{
        public ItemInfo item;
        public int itemCount;
		public string chartName;
                
	}
}
