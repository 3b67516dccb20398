/*
 * PurchaseData reads store purchase fields from a JSON object. DecryptedPurchaseData copies them
 * from a PurchaseData, replacing a null purchaseDateUtc or fulfillmentGrantId with an empty
 * string.
 */
using LitJson;
using Newtonsoft.Json;

namespace User
{
    public class PurchaseData
    {
        public string storeId;
        public string purchaseTime;
        public string purchaseDateUtc;
        public string receiveTime;
        public string fulfillmentGrantId;
        public int count;

        public PurchaseData() { }

        public PurchaseData(JsonData json)
        {
            storeId = Util.JS(Util.JField(json, "storeId"));
            purchaseTime = Util.JS(Util.JField(json, "purchaseTime"));
            purchaseDateUtc = Util.JS(Util.JField(json, "purchaseDateUtc"));
            receiveTime = Util.JS(Util.JField(json, "receiveTime"));
            fulfillmentGrantId = Util.JS(Util.JField(json, "fulfillmentGrantId"));
            count = Util.JInt(Util.JField(json, "count"), 0);
        }
    }

    public class DecryptedPurchaseData
    {
        public string storeId;
        public string purchaseTime;
        public string purchaseDateUtc;
        public string receiveTime;
        public string fulfillmentGrantId;
        public int count;

        public DecryptedPurchaseData(PurchaseData data)
        {
            storeId = data.storeId;
            purchaseTime = data.purchaseTime;
            count = data.count;
            // Only purchaseDateUtc and fulfillmentGrantId are turned from null into empty strings.
            // storeId, purchaseTime and receiveTime are copied as they are, null included.
            purchaseDateUtc = data.purchaseDateUtc == null ? string.Empty : data.purchaseDateUtc;
            receiveTime = data.receiveTime;
            fulfillmentGrantId = data.fulfillmentGrantId == null ? string.Empty : data.fulfillmentGrantId;
        }
    }
}
