/*
 * Keeps running totals of currency spent per cost type and, like the balance record, sends back
 * only the totals DataManager reports as changed.
 */
using System.Globalization;
using static Chart;
using LitJson;
using UniRx;
using UnityEngine;

namespace User {
    // 재화 사용 통계용 데이터
    public class CoinUseData : UserData {

        public ReactiveDictionary<Chart.CostType, double> useCoin = new ReactiveDictionary<CostType, double>();

        public override Param GetParam() {
            Param data = new Param();
            foreach (var type in useCoin.Keys) {
                if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, type.ToString(),
                    useCoin[type])) {
                    data.Add(type.ToString(), useCoin[type]);
                }
            }

            return data;
        }

        public override UserData Create(string name) {
            tableName = name;
            foreach (var type in Chart.PersistedCostTypes()) {
                useCoin.Add(type, 0);
            }
            return this;
        }

        public CoinUseData() { }

        public CoinUseData(string tableName, JsonData jsonData) {
            this.tableName = tableName;
            // Totals may be nested under "useCoin" or sit at the top level; types absent from the
            // JSON get no entry and no registration, so a later Use adds them.
            JsonData values = jsonData.ContainsKey("useCoin") ? jsonData["useCoin"] : jsonData;
            foreach (var type in Chart.PersistedCostTypes()) {
                if(values.ContainsKey(type.ToString())) {
                    useCoin.Add(type, double.Parse(Util.JN(values[type.ToString()]), CultureInfo.InvariantCulture));
                    Singleton<DataManager>.Instance.RegistUserData(tableName, type.ToString(), useCoin[type]);
                }
            }
        }

        /// <summary>
        /// Adds the value to the running total with no sign check, then saves after every call.
        /// </summary>
        public void Use(Chart.CostType type, double value) {
            if(useCoin.ContainsKey(type)) {
                useCoin[type] = useCoin[type] + value;
            }
            else {
                useCoin.Add(type, value);
            }
    		SaveData(false, true);
    	}
    }
}
