/*
 * Keeps the player's balance per currency type in a reactive dictionary, loads it from JSON, and
 * sends back only the fields DataManager reports as changed since they were registered. Types that
 * Chart marks as server-owned are not stored here: reads and observations of them go to
 * GuildTicketCurrency, and writes to them are ignored. Charge saves can be grouped between
 * BeginChargeSaveBatch and EndChargeSaveBatch so that one save covers the batch. Gem and Gem_Cash
 * form one spendable pool: spends drain Gem first and take the rest from Gem_Cash.
 */
using System;
using System.Globalization;
using System.Linq;
using static Chart;
using Crow;
using Crow.Arena;
using Crow.Guild;
using LitJson;
using UniRx;
using UnityEngine;

namespace User {
	public class CoinData : UserData {
		public enum ChargeSavePolicy {
			Immediate = 0,
			CombatCoalesced = 1
		}
		/// <summary>
		/// Revision stamps set by Create; a JSON record that lacks these keys leaves them at 0.
		/// </summary>
		public const int DefenseTicketResetRevisionCurrent = 1;
		public const int CostumeTicketResetRevisionCurrent = 1;

		/// <summary>
		/// Balances are changed in place through WriteCoin and AddCoin; assigning a new dictionary
		/// to this field would leave existing subscriptions from ObserveDefinedValue on the old
		/// one.
		/// </summary>
		public ReactiveDictionary<CostType, double> hasCoin = new ReactiveDictionary<CostType, double>();
	    public string LastChargeDate;
		public int DefenseTicketResetRevision;
		public int CostumeTicketResetRevision;
		/// <summary>
		/// Depth of open batches; while it is above zero, Charge only sets hasDeferredChargeSave
		/// instead of saving.
		/// </summary>
		int chargeSaveBatchDepth;
		bool hasDeferredChargeSave;
		ChargeSavePolicy chargeSaveBatchPolicy = ChargeSavePolicy.Immediate;

	    /// <summary>
	    /// Server-owned types are skipped even when present in hasCoin, so they never enter the
	    /// payload.
	    /// </summary>
	    public override Param GetParam() {
	        Param data = new Param();
	        foreach (CostType data2 in hasCoin.Keys) {
				if (Chart.IsServerOwnedCostType(data2))
					continue;
	            if (Singleton<DataManager>.Instance.IsChangeUserData(this.tableName, data2.ToString(), hasCoin[data2])) {
	                data.Add(data2.ToString(), hasCoin[data2]);
	            }
	        }
	        if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "LastChargeDate", LastChargeDate)) {
	            data.Add("LastChargeDate", LastChargeDate);
	        }
	        if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "DefenseTicketResetRevision", DefenseTicketResetRevision)) {
	            data.Add("DefenseTicketResetRevision", DefenseTicketResetRevision);
	        }
	        if (Singleton<DataManager>.Instance.IsChangeUserData(tableName, "CostumeTicketResetRevision", CostumeTicketResetRevision)) {
	            data.Add("CostumeTicketResetRevision", CostumeTicketResetRevision);
	        }

	        return data;
	    }

	    public override UserData Create(string name) {
	        tableName = name;
			// Seeds each persisted type with its DataManager default; unlike the JSON constructor,
			// nothing is registered as a baseline.
			foreach (CostType type in Chart.PersistedCostTypes()) {
	            hasCoin.Add(type, Singleton<DataManager>.Instance.GetDefaultCostValue(type));
	        }
	        LastChargeDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
			DefenseTicketResetRevision = DefenseTicketResetRevisionCurrent;
			CostumeTicketResetRevision = CostumeTicketResetRevisionCurrent;
	        return this;
	    }

	    public CoinData() { }

	    public CoinData(string tableName, JsonData jsonData) {
	        this.tableName = tableName;
	        // Balances may be nested under "hasCoin" or sit at the top level of the record.
	        JsonData values = jsonData.ContainsKey("hasCoin") ? jsonData["hasCoin"] : jsonData;
	        foreach (var type in Chart.PersistedCostTypes()) {
	            // Only values found in the JSON are registered; a missing type gets its default
	            // without a baseline. Parsing uses the invariant culture, so "12.5" reads as 12.5
	            // under any device locale.
	            if (values.ContainsKey(type.ToString())) {
	                hasCoin.Add(type, double.Parse(Util.JN(values[type.ToString()]), CultureInfo.InvariantCulture));
	                Singleton<DataManager>.Instance.RegistUserData(tableName, type.ToString(), hasCoin[type]);
	            } else {
	                hasCoin.Add(type, Singleton<DataManager>.Instance.GetDefaultCostValue(type));
	            }
	        }
	        if (jsonData.ContainsKey("LastChargeDate")) {
	            LastChargeDate = Util.JS(jsonData["LastChargeDate"]);
	            Singleton<DataManager>.Instance.RegistUserData(tableName, "LastChargeDate", LastChargeDate);
	        }
	        else
	        {
	            LastChargeDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
	        }
	        if (jsonData.ContainsKey("DefenseTicketResetRevision")) {
	            DefenseTicketResetRevision = Convert.ToInt32(Util.JN(jsonData["DefenseTicketResetRevision"]),
	                CultureInfo.InvariantCulture);
	            Singleton<DataManager>.Instance.RegistUserData(tableName, "DefenseTicketResetRevision", DefenseTicketResetRevision);
	        }
	        if (jsonData.ContainsKey("CostumeTicketResetRevision")) {
	            CostumeTicketResetRevision = Convert.ToInt32(Util.JN(jsonData["CostumeTicketResetRevision"]),
	                CultureInfo.InvariantCulture);
	            Singleton<DataManager>.Instance.RegistUserData(tableName, "CostumeTicketResetRevision", CostumeTicketResetRevision);
	        }

	    }

	    // 일일 충전
	    public void CheckDailyCharge() {
	        if (LastChargeDate.IsFutureDate(Singleton<ACManager>.Instance.dateTimeUtc)) {
	            LastChargeDate = Singleton<ACManager>.Instance.dateTimeUtc.ToDate();
	            // Daily_Reset_Coin_Value가 설정된 코인 가져오기
	            var list = Singleton<DataManager>.Instance.GetChart<Chart.CoinTable>("Coin").rows.Where(x => x.Daily_Reset_Coin_Value > 0 && !Chart.IsServerOwnedCostType(x.CoinTable_Title)).ToArray();
	            for (int i = 0; i < list.Count(); i++) {
	                // The daily amount is added, not set: a balance of 3 with a daily value of 5
	                // becomes 8. Unlike Charge, nothing is floored or recorded, and a single
	                // SaveData(true) follows all the grants.
	                if (hasCoin.ContainsKey(list[i].CoinTable_Title)) {
	                    WriteCoin(list[i].CoinTable_Title, hasCoin[list[i].CoinTable_Title] + list[i].Daily_Reset_Coin_Value);
	                }
	                else {
	                    AddCoin(list[i].CoinTable_Title, list[i].Daily_Reset_Coin_Value);
					}
	            }
	            Singleton<PopupManager>.Instance.SimpleMessage(TextManager.Get("Popup/System/Desc/Daily_Reset"));
	            SaveData(true);
	        }
	    }

	    // 갖고있는 재화량
	    public double GetValueDefine(Chart.CostType type) {
			// Raw balance of a single type, with Gem and Gem_Cash kept apart; an unavailable
			// server-owned balance or an unknown type reads as 0.
			if (Chart.IsServerOwnedCostType(type)) {
				long balance;
				return GuildTicketCurrency.TryGetBalance(out balance) ? balance : 0L;
			}
	        if(hasCoin.ContainsKey(type)) {
	            return hasCoin[type];
	        }
	        return 0;
	    }

	    public double GetValue(Chart.CostType type) {
			if (Chart.IsServerOwnedCostType(type))
				return GetValueDefine(type);
	        // Either gem type returns the combined pool: Gem 30 and Gem_Cash 20 give 50 for both.
	        if (type == CostType.Gem || type == CostType.Gem_Cash) {
	            double result = 0;
	            if (hasCoin.ContainsKey(CostType.Gem)) {
	                result += hasCoin[CostType.Gem];
	            }
	            if (hasCoin.ContainsKey(CostType.Gem_Cash)) {
	                result += hasCoin[CostType.Gem_Cash];
	            }
	            return result;
	        }
	        else {
	            if(hasCoin.ContainsKey(type)) {
	                return hasCoin[type];
	            }
	            else {
	                return 0;
	            }
	        }
	    }

	    public IObservable<double> ObserveValue(Chart.CostType type) {
			if (Chart.IsServerOwnedCostType(type))
				return GuildTicketCurrency.Observe()
					.Select(state => state.Available ? state.Balance : 0d)
					.DistinctUntilChanged();
	        var observable = ObserveDefinedValue(type);
	        // Only Gem is combined with Gem_Cash, so observing Gem_Cash yields the cash balance
	        // alone, whereas GetValue(Gem_Cash) returns the pool.
	        if (type != CostType.Gem)
	            return observable;

	        // CombineLatest emits after each write, so a spend that overdraws Gem shows interim
	        // sums: Gem 30 and Gem_Cash 50 spending 45 emit 35, 20, then 35.
	        return observable
	            .CombineLatest(ObserveDefinedValue(CostType.Gem_Cash), (gem, cashGem) => gem + cashGem)
	            .DistinctUntilChanged();
	    }

	    IObservable<double> ObserveDefinedValue(Chart.CostType type) {
	        // Removals are not observed. The starting value is read when this method runs, not at
	        // subscription, so a later subscriber first receives that earlier value.
	        var observable = hasCoin.ObserveAdd()
	            .Where(change => change.Key == type)
	            .Select(change => change.Value);
	        var changeObservable = hasCoin.ObserveReplace()
	            .Where(change => change.Key == type)
	            .Select(change => change.NewValue);

	        return observable
	            .Merge(changeObservable)
	            .StartWith(GetValueDefine(type))
	            .DistinctUntilChanged();
	    }

	    void WriteCoin(Chart.CostType type, double value) {
			if (Chart.IsServerOwnedCostType(type))
				return;
	        try {
	            hasCoin[type] = value;
	        } catch (Exception exception) {
	            Debug.LogException(exception);
	        }
	    }

	    void AddCoin(Chart.CostType type, double value) {
			if (Chart.IsServerOwnedCostType(type))
				return;
	        // The filter catches only when the key was absent beforehand, so a duplicate-key
	        // exception from Add reaches the caller.
	        bool hadCoin = hasCoin.ContainsKey(type);
	        try {
	            hasCoin.Add(type, value);
	        } catch (Exception exception) when (!hadCoin) {
	            Debug.LogException(exception);
	        }
	    }

	    // 재화량 셋팅
	    public void SetValue(Chart.CostType type, double amount) {
			if (Chart.IsServerOwnedCostType(type))
				return;
	        // Overwrites instead of adding, and neither saves nor records; persisting is left to a
	        // later save.
	        if(hasCoin.ContainsKey(type)) {
	            WriteCoin(type, amount);
	        }
	        else {
	            AddCoin(type, amount);
	        }
	    }

	    // 재화 충전
	    public void Charge(Chart.CostType type, double value) {
	        if (Chart.IsServerOwnedCostType(type))
	            return;
	        // The amount is floored through WholeAmount.Floor first; a negative amount lowers the
	        // balance without any balance check.
	        value = WholeAmount.Floor(value);
	        if (hasCoin.ContainsKey(type)) {
	            WriteCoin(type, hasCoin[type] + value);
	        }
	        else {
	            AddCoin(type, value);
	        }
	        if (value > 0 && Singleton<DataManager>.HasInstance)
	            Singleton<DataManager>.Instance.RecordEventDailyGain(type, value);
	        // Inside a batch the balance is already updated, and only the save waits for
	        // EndChargeSaveBatch.
	        if (chargeSaveBatchDepth > 0) {
	            hasDeferredChargeSave = true;
	            return;
	        }

	        // RequiresImmediateFlushForCharge returns true for every type, so an unbatched charge
	        // always calls SaveData(true).
	        SaveData(RequiresImmediateFlushForCharge(type));
	    }

		public void BeginChargeSaveBatch(
			ChargeSavePolicy policy = ChargeSavePolicy.Immediate) {
			// The outermost call sets the policy, and a nested Immediate overrides it: outer
			// CombatCoalesced with inner Immediate ends Immediate, while outer Immediate with
			// inner CombatCoalesced stays Immediate. Every call needs a matching
			// EndChargeSaveBatch, or later charges keep deferring their saves.
			if (chargeSaveBatchDepth == 0
			    || policy == ChargeSavePolicy.Immediate) {
				chargeSaveBatchPolicy = policy;
			}
			chargeSaveBatchDepth++;
		}

		public void EndChargeSaveBatch() {
			// An unmatched End is ignored. Only the outermost End acts, and only if a Charge ran
			// during the batch.
			if (chargeSaveBatchDepth <= 0)
				return;
			chargeSaveBatchDepth--;
			if (chargeSaveBatchDepth > 0 || !hasDeferredChargeSave)
				return;
			hasDeferredChargeSave = false;
			// A coalesced batch is handed to FirebaseUserDataManager when it exists and accepts
			// it; otherwise the batch falls back to an immediate save.
			if (chargeSaveBatchPolicy == ChargeSavePolicy.CombatCoalesced
			    && Singleton<FirebaseUserDataManager>.HasInstance
			    && Singleton<FirebaseUserDataManager>.Instance
				    .EnqueueCombatRewardCoin(this)) {
				return;
			}

			SaveData(true);
		}

		public static bool RequiresImmediateFlushForCharge(
			Chart.CostType type) {
			return true;
		}

	    // 재화가 갖고 있는지
	    public bool Has(Chart.CostType type, double value) {
			// Rejects NaN, infinite and negative amounts, and reads false when no server balance
			// is available.
			if (Chart.IsServerOwnedCostType(type)) {
				long balance;
				return !double.IsNaN(value) && !double.IsInfinity(value)
				    && value >= 0d && GuildTicketCurrency.TryGetBalance(out balance)
				    && balance >= value;
			}
	        // Both gem types must pass the unreserved-gem gate first; then Gem is checked against
	        // the pool, while Gem_Cash, in the else branch, is checked against its own balance.
	        if (type == CostType.Gem || type == CostType.Gem_Cash) {
	            if (!CanSpendUnreservedGems(value))
	                return false;
	        }
	        if(type == CostType.Gem) {
	            double result = 0;
	            if (hasCoin.ContainsKey(CostType.Gem)) {
	                result += hasCoin[CostType.Gem];
	            }
	            if (hasCoin.ContainsKey(CostType.Gem_Cash)) {
	                result += hasCoin[CostType.Gem_Cash];
	            }
	            return result >= value;
	        }
	        else {
				return hasCoin.ContainsKey(type) && hasCoin[type] >= value;
			}
	    }

	    // 재화 소모(보이는 재화 우선 차감)
	    public bool Use(Chart.CostType type, double value) {
			if (Chart.IsServerOwnedCostType(type))
				return false;
	        if (type == CostType.Gem || type == CostType.Gem_Cash) {
	            if (!CanSpendUnreservedGems(value))
	                return false;
	        }

	        return UseCore(type, value);
	    }

	    /// <summary>
	    /// Tests the value against the pool minus the gems reserved for guild creation: 100 gems
	    /// with 40 reserved leave 60.
	    /// </summary>
	    protected virtual bool CanSpendUnreservedGems(double value) {
	        return ArenaResetTicketGemPurchaseCoordinator.CanSpendGems(
	            GetValue(CostType.Gem) - GuildCreateCharge.ReservedGems, value);
	    }

	    public bool UseReservedGuildCreateGems(string commandId, double value) {
	        // Amount and both balances must be finite, the amount positive and the balances
	        // non-negative. Gem is drained first: Gem 30, Gem_Cash 50 and value 45 give gemSpend
	        // 30 and cashSpend 15, leaving Gem 0 and Gem_Cash 35.
	        double gem = GetValueDefine(CostType.Gem);
	        double cashGem = GetValueDefine(CostType.Gem_Cash);
	        if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value)
	            || gem < 0 || double.IsNaN(gem) || double.IsInfinity(gem)
	            || cashGem < 0 || double.IsNaN(cashGem)
	            || double.IsInfinity(cashGem))
	            return false;
	        double gemSpend = Math.Min(gem, value);
	        double cashSpend = value - gemSpend;
	        if (cashGem < cashSpend)
	            return false;
	        // Uses the full pool without subtracting GuildCreateCharge.ReservedGems, unlike
	        // UseReservedArenaResetTicketGems.
	        if (!ArenaResetTicketGemPurchaseCoordinator.CanSpendGems(
	            gem + cashGem, value)) {
	            return false;
	        }
	        if (!GuildCreateCharge.CanConsumeReservation(commandId, value))
	            return false;
	        // Balances change only after every check passes, and nothing here calls SaveData,
	        // unlike UseCore.
	        if (gemSpend > 0) {
	            WriteCoin(CostType.Gem, gem - gemSpend);
	        }
	        if (cashSpend > 0) {
	            WriteCoin(CostType.Gem_Cash, cashGem - cashSpend);
	        }
	        // The full value is recorded under Gem and the cash part again under Gem_Cash; a
	        // failed record is logged and does not undo the spend.
	        try {
	            Singleton<DataManager>.Instance.RecordUseCost(
	                CostType.Gem, value);
	        } catch (Exception exception) { Debug.LogException(exception); }
	        if (cashSpend > 0) {
	            try {
	                Singleton<DataManager>.Instance.RecordUseCost(
	                    CostType.Gem_Cash, cashSpend);
	            } catch (Exception exception) {
	                Debug.LogException(exception);
	            }
	        }
	        return true;
	    }

	    public bool UseReservedArenaResetTicketGems(
	        string purchaseId,
	        double value) {
	        double gem = GetValueDefine(CostType.Gem);
	        double cashGem = GetValueDefine(CostType.Gem_Cash);
	        if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value)
	            || gem < 0 || double.IsNaN(gem) || double.IsInfinity(gem)
	            || cashGem < 0 || double.IsNaN(cashGem)
	            || double.IsInfinity(cashGem)) {
	            return false;
	        }
	        double gemSpend = Math.Min(gem, value);
	        double cashSpend = value - gemSpend;
	        // Unlike the guild-creation spend, gems reserved for guild creation are excluded: Gem
	        // 30, Gem_Cash 50 and 40 reserved allow at most 40.
	        if (cashGem < cashSpend
	            || gem + cashGem - GuildCreateCharge.ReservedGems < value) {
	            return false;
	        }
	        if (!ArenaResetTicketGemPurchaseCoordinator.CanConsumeReservation(
	            purchaseId, value)) {
	            return false;
	        }
	        if (gemSpend > 0) {
	            WriteCoin(CostType.Gem, gem - gemSpend);
	        }
	        if (cashSpend > 0) {
	            WriteCoin(CostType.Gem_Cash, cashGem - cashSpend);
	        }
	        try {
	            Singleton<DataManager>.Instance.RecordUseCost(
	                CostType.Gem, value);
	        } catch (Exception exception) { Debug.LogException(exception); }
	        if (cashSpend > 0) {
	            try {
	                Singleton<DataManager>.Instance.RecordUseCost(
	                    CostType.Gem_Cash, cashSpend);
	            } catch (Exception exception) {
	                Debug.LogException(exception);
	            }
	        }
	        return true;
	    }

	    bool UseCore(Chart.CostType type, double value) {
	        // The whole amount comes off Gem first, possibly below zero, and the shortfall then
	        // moves to Gem_Cash: Gem 30, Gem_Cash 50 and value 45 give Gem -15, then Gem_Cash 35
	        // with 15 recorded for it, then Gem 0. Gem is still recorded with the full 45.
	        if (type == CostType.Gem) {
	            double result = 0;
	            if (hasCoin.ContainsKey(CostType.Gem)) {
	                result += hasCoin[CostType.Gem];
	            }
	            if (hasCoin.ContainsKey(CostType.Gem_Cash)) {
	                result += hasCoin[CostType.Gem_Cash];
	            }
	            if (result >= value) {
	                if (hasCoin.ContainsKey(CostType.Gem)) {
	                    WriteCoin(CostType.Gem, hasCoin[CostType.Gem] - value);
	                    Singleton<DataManager>.Instance.RecordUseCost(CostType.Gem, value);
	                    if (hasCoin[CostType.Gem] < 0
	                        && hasCoin.ContainsKey(CostType.Gem_Cash)) {
	                        WriteCoin(
	                            CostType.Gem_Cash,
	                            hasCoin[CostType.Gem_Cash] + hasCoin[CostType.Gem]);
	                        Singleton<DataManager>.Instance.RecordUseCost(
	                            CostType.Gem_Cash,
	                            -hasCoin[CostType.Gem]);
	                        WriteCoin(CostType.Gem, 0);
	                    }
	                }
	                SaveData(false, true);
	                return true;
	            } else {
	                return false;
	            }
	        }
	        else {
				// Any other type, Gem_Cash included, is spent from its own balance and fails when
				// that balance is missing or short.
				if (hasCoin.ContainsKey(type) && hasCoin[type] >= value) {
					WriteCoin(type, hasCoin[type] - value);
					Singleton<DataManager>.Instance.RecordUseCost(type, value);
					SaveData(false, true);
					return true;
				} else {
					return false;
				}
	        }
	    }
	}
}
