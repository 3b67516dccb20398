/*
 * Turns a notice's Data fields into display text and an optional reward. Regular notices pack
 * everything into content.S as pipe-separated parts: text key, second text key, reward type, type
 * id and amount, with whitespace stripped from each part. When the isFirebaseNotice flag is set,
 * the getters return content as it is and use firebaseReward in place of parsing.
 */
using System;
using System.Globalization;
using System.Linq;

namespace BackendCustom
{
    public class NoticeData
    {
        public Data  content;
        public Data  imageKey;
        public Data  postingDate;
        public Data  inDate;
        public Data  uuid;
        public Data  linkUrl;
        public Data  linkButtonName;
        public Data  isPublic;
        public Data  author;
        public Data  title;
        
        public bool isFirebaseNotice;
        public string   summary;
        public CostItem.Data firebaseReward;

        /// <summary>
        /// For regular notices, the first part becomes a TextManager key, so " NOTICE_A | …" looks
        /// up "NOTICE_A".
        /// </summary>
        public string GetContent1()
        {
            if( isFirebaseNotice)
                return content?.S ?? "";

            var split = content.S.Split('|');
            return (split.Length > 0) 
                ? TextManager.Get( string.Concat(split[0].Where(c => !Char.IsWhiteSpace(c)))) 
                : "";
        }
        
        /// <summary>
        /// Returns empty when the content has no second part.
        /// </summary>
        public string GetContent2()
        {
            if (isFirebaseNotice)
            {
                return "";
            }
            
            var split = content.S.Split('|');
            return (split.Length > 1) 
                ? TextManager.Get(string.Concat(split[1].Where(c => !Char.IsWhiteSpace(c))))
                : "";            
        }
        
        public CostItem.Data GetRewardData()
        {
            if( isFirebaseNotice)
                return firebaseReward;
            
            var split = content.S.Split('|');
            // A notice with fewer than five parts has no reward, so "A|B" returns null.
            if (split.Length < 5)
            {
                return null;
            }
            
            var type   = string.Concat(split[2].Where(c => !Char.IsWhiteSpace(c)));
            var typeId = string.Concat(split[3].Where(c => !Char.IsWhiteSpace(c)));
            var amount = string.Concat(split[4].Where(c => !Char.IsWhiteSpace(c)));

            CostItem.Data data = new CostItem.Data();
            data.type = Util.EnumParse<CostItem.Type>(type);
            // COST rewards resolve part 3 through DataManager into a costType and leave typeId
            // unset. Other types store the number directly. Parsing uses the invariant culture,
            // and a non-numeric part throws.
            if (data.type == CostItem.Type.COST)
            {
                data.costType = Singleton<DataManager>.Instance.GetCostType(int.Parse(typeId, CultureInfo.InvariantCulture));
            }
            else
            {
                data.typeId = int.Parse(typeId, CultureInfo.InvariantCulture);
            }
            
            data.amount = double.Parse(amount, CultureInfo.InvariantCulture);
            return data;
        }
    }
}
