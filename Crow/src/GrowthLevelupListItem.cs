/*
 * Drives one row of the stat-growth upgrade list: it shows the stat's icon, level, cap and current
 * and next value, and works out how many levels the player's balance of the stat's price currency
 * can buy. Fixed multipliers take their cost from the row data's GetNeedCoin. The max multiplier
 * (-1) asks GrowthMaxPlanner, which sums per-level costs and keeps its running total and
 * checkpoints between calls, so repeated queries only walk the part that changed. SetData and
 * OnEnable rebuild the whole row and subscribe to the currency balance. After that, each balance
 * change only re-checks affordability and, in max mode, the shown level count.
 */
using static Chart;
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

public static class ListMultiplierMode
{
    /// <summary>
    /// Sentinel multiplier meaning "buy as many levels as the balance allows"; any other value is
    /// used as a literal level count.
    /// </summary>
    public const int Max = -1;
    public static bool IsMax(int multiplier) => multiplier == Max;
}

public static class GrowthMaxPrice
{
    /// <summary>把花費整理成能安全算術的正數。
    ///   NaN / ±Infinity 一律當成最大值，≤0 當成 1，不能讓它變成「免費無限購買」。</summary>
    public static double Normalize(double total)
    {
        if (double.IsNaN(total) || double.IsInfinity(total)) return double.MaxValue;
        return total > 0 ? total : 1;
    }

    /// <summary>把傳進來的 budget 整理成能安全比較、相加的正數。
    ///   NaN / ±Infinity / ≤0 一律當成 0。</summary>
    public static double SanitizeBudget(double budget)
    {
        if (double.IsNaN(budget) || double.IsInfinity(budget) || budget <= 0) return 0;
        return budget;
    }

    /// <summary>固定單價時，預算之內最多能買幾級（最多 remaining 級）。</summary>
    public static int ResolveFlatCount(double price, int remaining, double budget)
    {
        // With nothing left to buy this returns 0 before the budget or price is even examined.
        if (remaining <= 0) return 0;

        budget = SanitizeBudget(budget);

        // 非法價格一律回 0，讓呼叫端走「不可買」路徑。
        if (double.IsNaN(price) || double.IsInfinity(price) || price <= 0) return 0;

        // 近似式只作上界與起點，不能取代真實乘法驗證。
        double quotient = Math.Floor(budget / price);
        // Comparing the double quotient before the cast keeps a huge budget from overflowing int;
        // e.g. price 3, budget 10 and remaining 5 give quotient 3 and count 3.
        int count = quotient >= remaining ? remaining : (int)quotient;
        // Rounding in budget / price can overshoot by one, so step down until the real product
        // fits; price 3 with budget 9 still ends at 3 because 9 <= 9.
        while (count > 0 && !(price * count <= budget))
        {
            count--;
        }
        return count;
    }
}

/// <summary>
/// 逐階成本累加器。
///
/// 累加的結果會暫存下來並供下次呼叫沿用；預算變大時直接接著往下累加，
/// 預算變小時退回到預算之內最後一個檢查點再往下走。
/// 只有來源或 level 不同時才整個重算。
/// </summary>
public sealed class GrowthMaxPlanner
{
    /// <summary>每這麼多級就在快取裡記一個檢查點（當時「前 N 級的成本總和」）。
    ///   下次想知道「budget 之內最多買幾級」時先在檢查點上二分搜尋，只剩一個小區段要逐階。</summary>
    public const int CheckpointInterval = 256;

    /// <summary>辨識這份快取的來源（等級資料 + 具體能力），換對象時整個重來。</summary>
    private object identity;

    /// <summary>
    /// count and sum describe the cached walk: the first count levels from baseLevel cost sum in
    /// total, and sum never exceeds the budget that produced it.
    /// </summary>
    private int count;
    private double sum;

    /// <summary>
    /// Index k holds the cost of the first k * CheckpointInterval levels; index 0 is always 0, so a
    /// sanitized budget, which is never negative, always matches at least that checkpoint.
    /// </summary>
    private readonly List<double> checkpoints = new List<double> { 0 };
    private int baseLevel = int.MinValue;
    /// <summary>
    /// Offset of the first level whose cost came back invalid; no walk reaches or passes it until
    /// Clear, because that cost would poison the sum.
    /// </summary>
    private int blockedAt = int.MaxValue;

    public int Count => count;
    public double Total => sum;

    public void Reset()
    {
        identity = null;
        baseLevel = int.MinValue;
        Clear();
    }

    private void Clear()
    {
        checkpoints.Clear();
        checkpoints.Add(0);
        blockedAt = int.MaxValue;
        count = 0;
        sum = 0;
    }

    /// <summary>算出 budget 之內最多能買幾級（不檢查資金/上限；由呼叫端剪裁）。</summary>
    public int Resolve(object identity, IGrowthStepCost cost, int level, int remaining, double budget)
    {
        // Null inputs or no levels left also drop the cache, so a later call cannot reuse sums
        // built from a different source.
        if (identity == null || cost == null || remaining <= 0)
        {
            Reset();
            return 0;
        }
        // The same source object and start level mean the cached sums are still valid prefix sums;
        // anything else starts over from an empty walk.
        if (!ReferenceEquals(identity, this.identity) || level != baseLevel)
        {
            this.identity = identity;
            baseLevel = level;
            Clear();
        }

        // 全程只用這份「已整理過的預算」比較、相加；
        // NaN 進到比較就全是 false，負成本會讓累積成本越花越小，兩者都必須在這裡擋。
        budget = GrowthMaxPrice.SanitizeBudget(budget);

        int want = Math.Min(remaining, blockedAt);
        // 在檢查點之間二分搜尋「預算之內最遠到第幾個檢查點」。
        int checkpoint = LastCheckpointWithin(budget, want);
        int target = checkpoint * CheckpointInterval;
        // Keep the cached walk only if it still fits the budget, does not exceed want and is not
        // behind the best checkpoint; otherwise jump to that checkpoint. E.g. a cached count of
        // 300 from a larger budget, now facing a smaller budget whose best checkpoint is 1,
        // rewinds to count 256 with sum checkpoints[1].
        if (!(sum <= budget && want >= count && target <= count))
        {
            count = target;
            sum = checkpoints[checkpoint];
        }

        while (count < want)
        {
            // Costs are fetched for the level count steps above the start level, so each level's
            // cost is requested once across calls unless the walk rewinds.
            double next = cost.GetCostAtLevel(level + count);
            if (double.IsNaN(next) || double.IsInfinity(next) || next < 0)
            {
                // Remembered so later calls cap want here instead of fetching the same bad cost
                // again.
                blockedAt = count;
                break;
            }
            double candidateSum = sum + next;
            // NaN 與 budget 任何比較都 false，這裡也會被擋住，不會有 NaN 總和進快取。
            if (!(candidateSum <= budget)) break;
            sum = candidateSum;
            count += 1;
            // Only the next checkpoint in order is appended, so a walk that resumes past an
            // existing checkpoint never adds a duplicate or leaves a gap.
            if (count % CheckpointInterval == 0 && count / CheckpointInterval == checkpoints.Count)
                checkpoints.Add(sum);
        }

        return count;
    }

    /// <summary>在 checkpoints[0 .. limit / CheckpointInterval] 裡找最後一個 ≤ budget 的檢查點（二分搜尋）。</summary>
    private int LastCheckpointWithin(double budget, int limit)
    {
        // Capping at limit / CheckpointInterval keeps the chosen checkpoint's level count at or
        // below limit, so a rewind never starts beyond want.
        int hi = Math.Min(checkpoints.Count - 1, limit / CheckpointInterval);
        int lo = 0;
        while (lo < hi)
        {
            // Rounding mid up keeps lo moving when hi is lo + 1; because costs are never negative
            // the checkpoint sums never decrease, which the search relies on.
            int mid = (lo + hi + 1) / 2;
            if (checkpoints[mid] <= budget) lo = mid;
            else hi = mid - 1;
        }
        return lo;
    }
}
/// <summary>
/// List row for one growth stat; maxPlanner and the step-cost fields are per-row caches tied to
/// this row's data and level.
/// </summary>
public class GrowthLevelupListItem : ListItem<GrowthLevelupList.Data>
{
    const float LevelupEffectMinimumInterval = 0.1f;
    
    [SerializeField] Image iconImage;

    [SerializeField] Text levelText;

    [SerializeField] Text nameText;

    [SerializeField] Text maxLevelText;

    [SerializeField] Text currentStatText;

    [SerializeField] Text nextStatText;
    [SerializeField] ButtonUtil buttonObj;

    [SerializeField] Text costText;

    [SerializeField] GameObject buttonMaxObj;

    [SerializeField] GameObject lockObj;

    [SerializeField] Text unlockText;

    const string currentStatFormat = "{0}  <size=26>(<color=#4dff30>+{1}</color>)</size>";
    const string unlockConditionFormat = "<color=#ffc790>{0}</color> 레벨 <color=#FFD75C>{1}</color>이상 달성시 오픈";
    [SerializeField] StatAbilityListItem statItem;
    
    readonly GrowthMaxPlanner maxPlanner = new GrowthMaxPlanner();
    /// <summary>
    /// Subscription to this row's currency balance; it is replaced on each subscribe and released
    /// when the row is disabled.
    /// </summary>
    System.IDisposable coinDataDisposable;

    /// <summary>全滿模式下上次顯示的可買級數。</summary>
    int shownMaxCount = -1;

    /// <summary>等級或倍率沒變時沿用的階梯花費。</summary>
    double stepNeedCoin;
    int cachedStepLevel = -1;
    int cachedStepMultiplier = -1;

    [SerializeField] string levelupEffectPath;
    public override void SetData(GrowthLevelupList.Data data)
    {
        base.SetData(data);
        iconImage.sprite = BundleManager.Load<Sprite>(
            $"Graphic/Stat/{data.info.Passive_Skill}");
        levelText.text = data.level.ToString();
        nameText.text = TextManager.Get(data.info.StatName_Title);
        maxLevelText.text = $"Max Lv.{data.info.Max_Stat_Level_Count}";

        UpdateButton();
        SubscribeCoinChanges();

        // A stat with an unlock requirement stays locked until the stat it names reaches
        // Unlock_Stat_Level; with no requirement (id 0 or less) the lock is hidden.
        if (data.info.Unlock_Stat_Id > 0)
        {
            var growthLevelTable = DataManager.Instance.GetTable<User.GrowthLevelData>("GrwothData");
            if (growthLevelTable.GetLevel(data.info.Unlock_Stat_Id) < data.info.Unlock_Stat_Level)
            {
                lockObj.SetActive(true);
                var needInfo = DataManager.Instance.GetGrowthLevelupDatas().SingleOrDefault(x => x.id == data.info.Unlock_Stat_Id);
                var levelText = string.Format(TextManager.Get("Growth/StatGrow/Unlock/Info_Level"), TextManager.Get(TextManager.Get(needInfo.info.StatName_Title)), data.info.Unlock_Stat_Level);
                unlockText.text = levelText;
            }
            else
            {
                lockObj.SetActive(false);
            }
        }
        else
        {
            lockObj.SetActive(false);
        }
    }

    void SubscribeCoinChanges()
    {
        // The old subscription is disposed first, so repeated SetData or OnEnable calls never
        // leave two handlers on the same balance.
        coinDataDisposable?.Dispose();
        var coinData = DataManager.Instance.GetCurrentCoinData();
        if (coinData == null) return;

        // Skip(1) drops the first value the stream emits, since the caller has just drawn the row
        // with UpdateButton.
        coinDataDisposable = coinData.ObserveValue(data.info.StatGrow_Price_Type)
            .Skip(1)
            .Subscribe(_ =>
            {
                // Unity's overloaded == reports a destroyed component as null; the handler then
                // unsubscribes itself.
                if (this == null)
                {
                    coinDataDisposable?.Dispose();
                    return;
                }
                if (gameObject.activeInHierarchy)
                {
                    UpdateAffordability();
                }
            });
    }

    void OnEnable()
    {
        // The row is redrawn and resubscribed because balance changes made while it was disabled
        // were not observed.
        if (data == null) return;
        UpdateButton();
        SubscribeCoinChanges();
    }

    void OnDisable()
    {
        coinDataDisposable?.Dispose();
        coinDataDisposable = null;
    }

    bool IsMaxMode => ListMultiplierMode.IsMax(ListMultiplier);

    /// <summary>
    ///   以目前持有的貨幣算出最多能升幾級；needCoin 是這些級數的總花費，
    ///   一級都買不起時則是升一級的花費。
    /// </summary>
    public int ResolveMaxPurchase(out double needCoin)
    {
        // Levels left before the cap, clamped so that a level at or over the cap gives 0 and the
        // planner resets.
        var remainingLevel = Mathf.Max(0, data.info.Max_Stat_Level_Count - data.level);
        var priceType = DataManager.Instance.GetCurrentCost(data.info.StatGrow_Price_Type);
        // The row's info object is the planner identity and the row data supplies per-level costs,
        // so switching rows or levelling up recomputes from scratch.
        var affordable = maxPlanner.Resolve(data.info, data, data.level, remainingLevel, priceType);
        needCoin = affordable > 0 ? GrowthMaxPrice.Normalize(maxPlanner.Total) : data.GetNeedCoin(1);
        return affordable;
    }

    /// <summary>
    ///   這一次要買幾級：
    ///     全滿 → 能升多少就升多少（至少一級）；
    ///     其餘 → 照列表倍率，但不超過剩餘可升的級數。
    /// </summary>
    int GetStep()
    {
        var count = ListMultiplier;
        if (ListMultiplierMode.IsMax(count))
        {
            return Mathf.Max(1, ResolveMaxPurchase(out _));
        }
        if (count <= 1) return 1;
        // E.g. multiplier 10 at level 95 of 100 yields 5; at or past the cap the upper bound
        // becomes 1.
        return Mathf.Clamp(count, 1, Mathf.Max(1, data.info.Max_Stat_Level_Count - data.level));
    }

    /// <summary>
    ///   按照目前的倍率算出購買 step 級需要花費的金幣。
    ///   非全滿模式以 (data.level, multiplier) 為鍵快取。
    /// </summary>
    double GetStepNeedCoin()
    {
        var multiplier = ListMultiplier;
        if (ListMultiplierMode.IsMax(multiplier))
        {
            ResolveMaxPurchase(out var needCoin);
            return needCoin;
        }
        // Outside max mode the step depends only on level and multiplier, so a matching key reuses
        // the stored cost.
        if (cachedStepLevel != data.level || cachedStepMultiplier != multiplier)
        {
            cachedStepLevel = data.level;
            cachedStepMultiplier = multiplier;
            stepNeedCoin = data.GetNeedCoin(GetStep());
        }
        return stepNeedCoin;
    }

    /// <summary>清掉階梯花費與全滿級數的快取。</summary>
    void InvalidateStepCache()
    {
        cachedStepLevel = -1;
        cachedStepMultiplier = -1;
        // Resetting shownMaxCount forces the next max-mode comparison in UpdateAffordability to
        // redraw.
        shownMaxCount = -1;
    }

    bool CanBuyStep(double needCoin)
    {
        // In max mode, having nothing affordable disables buying even though needCoin then holds
        // the one-level price.
        if (IsMaxMode && ResolveMaxPurchase(out _) <= 0)
        {
            return false;
        }

        return DataManager.Instance.HasCost(data.info.StatGrow_Price_Type, needCoin);
    }

    void UpdateButton()
    {
        // Cleared first so a cost cached for the previous level or multiplier is not shown after a
        // purchase.
        InvalidateStepCache();

        var step = GetStep();
        var needCoin = GetStepNeedCoin();

        var statInfo = DataManager.Instance.GetPossesionInfo(data.info.Passive_Skill);
        var Mark = statInfo.Mark_Percent;

        var stat = new StatAbilityList.Data();
        stat.type = data.info.Passive_Skill;
            
        // At the cap the buy button is swapped for the max marker and the next value equals the
        // current one.
        if (data.level >= data.info.Max_Stat_Level_Count)
        {
            stat.value = data.GetStatValue();
            stat.nextValue = stat.value;
            buttonObj.gameObject.SetActive(false);
            buttonMaxObj.SetActive(true);
        }
        else
        {
            buttonObj.gameObject.SetActive(true);
            buttonMaxObj.SetActive(false);
            stat.value = data.GetStatValue();
            stat.nextValue = data.GetNextStatValue(step);
            // Holding the button to repeat purchases is only allowed at multiplier 1.
            buttonObj.SetContinuousPress(ListMultiplier == 1);
            if (IsMaxMode) 
            {
                // Recorded so UpdateAffordability redraws only when the affordable count later
                // changes.
                shownMaxCount = ResolveMaxPurchase(out _);
            }

            if (CanBuyStep(needCoin))
            {
                buttonObj.Enable();
                costText.text = needCoin.ToCurrencyString(0);
            }
            else
            {
                buttonObj.Disable();
                costText.text = needCoin.ToCurrencyString(0);
            }
        }

        statItem.SetData(stat);
    }

    /// <summary>
    ///   金幣餘額變動時呼叫：更新按鈕能否按下；
    ///   全滿模式下可買級數有變時一併更新花費與下一級數值的顯示。
    /// </summary>
    void UpdateAffordability()
    {
        // At the cap there is nothing to buy and UpdateButton has already hidden the button.
        if (data == null || data.level >= data.info.Max_Stat_Level_Count) return;

        var needCoin = GetStepNeedCoin();
        if (CanBuyStep(needCoin))
        {
            buttonObj.Enable();
        }
        else
        {
            buttonObj.Disable();
        }

        // A fixed multiplier's cost does not depend on the balance, so only the button state
        // needed updating.
        if (!IsMaxMode) return;

        int affordable;
        affordable = ResolveMaxPurchase(out _);
        if (affordable == shownMaxCount) return;
        shownMaxCount = affordable;

        if (costText != null) costText.text = needCoin.ToCurrencyString(0);
        if (statItem != null)
        {
            var stat = new StatAbilityList.Data();
            stat.type = data.info.Passive_Skill;
            stat.value = data.GetStatValue();
            // At least one level is previewed, matching GetStep when nothing is affordable.
            stat.nextValue = data.GetNextStatValue(Mathf.Max(1, affordable));
            statItem.SetData(stat);
        }
    }

    public void PressComplete()
    {
        DataManager.Instance.CompleteLevelup();
    }

    /// <summary>
    ///   升等時在圖示位置播放一次特效，兩次之間至少間隔 LevelupEffectMinimumInterval 秒。
    /// </summary>
    public void LevelupEffect()
    {
        if (!string.IsNullOrEmpty(levelupEffectPath))
            Singleton<EffectManager>.Instance.TryPlayPooledEffect(levelupEffectPath, transform, iconImage.transform.position, 1, 0, LevelupEffectMinimumInterval);
    }

    public override void ClickItem()
    {
        base.ClickItem();
    }

    public override void SetCountEvent(CustomList<GrowthLevelupList.Data>.ClickCountEvent clickEvent)
    {
        base.SetCountEvent(clickEvent);
        if (buttonObj != null)
        {
            // Routes the button's count events through this item's ClickCountItem.
            buttonObj.SetCountEvent(ClickCountItem);
        }
    }

}
