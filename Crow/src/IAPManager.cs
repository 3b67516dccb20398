/*
 * Runs in-app purchases on top of Unity IAP. It initializes Unity Gaming Services, connects a
 * StoreController, fetches the cash products listed in the Shop chart, and turns each pending
 * store order into a server-validated, saved reward before confirming it with the store.
 * OnPurchasePending checks that the signed-in account and its data generation still match at every
 * asynchronous step. It asks BackendManager to validate, applies the grant through a critical
 * save, reports fulfillment to the server, and only then confirms the order.
 * AccountPurchaseReplayGate allows one purchase fetch at a time and one automatic fetch per
 * account generation. UnfinishedPurchaseTracker remembers delivered but unconfirmed transactions
 * so they can be fetched again after a delay, up to five times each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Chart;
using Unity.Services.Core;
using Unity.Services.Core.Environments;
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// State here is touched from store callbacks, backend callbacks and a coroutine; the flags and
/// sets below are what stop those entry points from starting duplicate fetches or validations.
/// </summary>
public class IAPManager : Singleton<IAPManager>
{
    private const string TracePrefix = "[IAPTrace]";

    /// <summary>
    /// Stays null until InitializePurchasing creates it; public entry points such as Buy, Restore
    /// and RestorePurchaseIOS reach the store only after a null check or a product lookup that
    /// returns null without a controller.
    /// </summary>
    private StoreController m_StoreController = default;
    /// <summary>
    /// Keys of orders between the start of validation and ReleasePurchaseValidation: the store
    /// transaction ID, or the product ID when the order has none. A second delivery of a key
    /// already here is dropped, and while the set is non-empty no account fetch or retry fetch can
    /// start.
    /// </summary>
    private readonly HashSet<string> purchaseValidationInFlight = new HashSet<string>();
    /// <summary>
    /// Decides whether a FetchPurchases call may start; the per-account fetch and the
    /// unfinished-purchase retry share it, so only one fetch is in flight at a time.
    /// </summary>
    private readonly AccountPurchaseReplayGate accountPurchaseReplay = new AccountPurchaseReplayGate();
    /// <summary>
    /// Remembers transactions delivered to OnPurchasePending that have not reached a successful
    /// OnPurchaseConfirmed, plus the snapshot a retry fetch should replay.
    /// </summary>
    private readonly UnfinishedPurchaseTracker unfinishedPurchases = new UnfinishedPurchaseTracker();
    /// <summary>
    /// Used with WaitForSecondsRealtime, so the wait is not stretched or shortened by
    /// Time.timeScale.
    /// </summary>
    private const float UnfinishedPurchaseRetryDelaySeconds = 30f;
    /// <summary>
    /// True while a RetryUnfinishedPurchasesAfterDelay coroutine is pending; keeps at most one
    /// scheduled and stops extra schedule calls from spending retry allowance.
    /// </summary>
    private bool unfinishedPurchaseRetryScheduled;
    /// <summary>
    /// Set when a retry was wanted but the gate refused it because the account was not ready or a
    /// fetch or validation was running; the next purchase-fetch result or validation release runs
    /// the retry then.
    /// </summary>
    private bool unfinishedPurchaseRetryWaiting;

    private bool isInitUGS = false;
    /// <summary>
    /// Records an InitializePurchasing call made before UGS finished, so Start can replay it.
    /// </summary>
    private bool isWaitInitPurchase = false;
    /// <summary>
    /// Blocks a second Connect while one is underway; cleared when products are fetched or fail, on
    /// disconnect, and when initialization throws.
    /// </summary>
    private bool isInitializationStarted = false;
    /// <summary>
    /// True only when the last product fetch left at least one product available to purchase;
    /// purchase fetches, retries and both restore methods check it.
    /// </summary>
    private bool isProductsReady = false;
    /// <summary>
    /// Only numbers the trace lines of one Buy request.
    /// </summary>
    private int purchaseAttemptSequence = 0;
    /// <summary>
    /// Product ID of the purchase the user started through Buy. Failure paths show a popup only
    /// when the callback's product matches it, then clear it; empty means no user-started purchase
    /// is outstanding.
    /// </summary>
    private string activePurchaseProductId = string.Empty;

    /// <summary>
    /// Environment name passed to the Unity Gaming Services initialization options; as a public
    /// field it can be set in the inspector.
    /// </summary>
    public string environment = "production";

    /// <summary>
    /// Raised with the matching ShopTable_ID after a purchase reward is saved, before server
    /// fulfillment and store confirmation; subscriber exceptions are logged, not passed on.
    /// </summary>
    public static event Action<int> PurchaseFulfilled;

    /// <summary>
    /// 광고 제거 상품 ID
    /// </summary>
    public const int RemoveAdvertiseShopTableId = 1100;

    /// <summary>
    /// 자동 상자 개봉 상품 ID
    /// </summary>
    public const int AutoSurpriseBox = 1900;

    /// <summary>
    /// 자동 스테이지 이동 상품 ID
    /// </summary>
    public const int AutoStageMove = 1110;

    /// <summary>
    /// 자동 스테이지 이동 세일 상품 ID
    /// </summary>
    public const int AutoStageMoveSale = 1111;

    public const int MonthlyPackage = 1300;
    public const int ArenaResetTicketShopTableId = 3310;

    /// <summary>
    /// Older Apple product IDs that map to shop rows by ShopTable_ID rather than by a row's current
    /// iOS code. The values equal RemoveAdvertiseShopTableId, AutoStageMove, AutoStageMoveSale and
    /// AutoSurpriseBox. They are added to the store catalog so old transactions can still be
    /// matched and rewarded.
    /// </summary>
    static readonly IReadOnlyDictionary<string, int> LegacyAppleProductShopIds = new Dictionary<string, int>
    {
        { "cat.package_no_ads_11000", 1100 },
        { "cat.package_auto_stagemove_11000", 1110 },
        { "cat.package_auto_stagemove_5500", 1111 },
        { "cat.package_auto_surprisebox_11000", 1900 }
    };

    private async void Start()
    {
        // Start is async void, so failures only surface through the catch below.
        Trace("Start: environment=" + environment);

        try
        {
            var options = new InitializationOptions()
                .SetEnvironmentName(environment);

            Trace("UGS initialization started.");
            await UnityServices.InitializeAsync(options);
            isInitUGS = true;
            Trace("UGS initialization completed: deferredPurchaseInit=" + isWaitInitPurchase);

            // If InitializePurchasing ran before this point it only recorded the request, so it is
            // replayed now.
            if (isWaitInitPurchase)
            {
                InitializePurchasing();
            }
        }
        catch (Exception exception)
        {
            // isInitUGS stays false after a failure, so later InitializePurchasing calls only set
            // the deferral flag.
            Trace("UGS initialization failed: " + exception.Message);
            Debug.LogError("[IAPManager] UGS initialization failed: " + exception.Message);
        }
    }

    /// <summary>
    /// 게임 시작 시 초기화
    /// </summary>
    public async void InitializePurchasing()
    {
        // Can be called repeatedly: the early returns below defer the call, turn it into an
        // account purchase fetch once products are ready, or ignore it while a connect is
        // underway.
        Trace("InitializePurchasing requested: ugsReady=" + isInitUGS +
              ", productsReady=" + isProductsReady +
              ", initializationStarted=" + isInitializationStarted);

        if (isInitUGS == false)
        {
            isWaitInitPurchase = true;
            Trace("Store initialization deferred until UGS is ready.");
            return;
        }

        if (isProductsReady)
        {
            // With the catalog loaded, a repeat call becomes a request to replay purchases for the
            // current account, which the gate still limits to once per uid and data generation.
            FetchPurchasesForReadyAccount();
            return;
        }

        if (isInitializationStarted)
        {
            Trace("Store initialization skipped because it is already in progress.");
            return;
        }

        List<ProductDefinition> productDefinitions = BuildProductDefinitions();
        Trace("Product definitions built: count=" + productDefinitions.Count);

        // Reached when the Shop chart or its rows are missing, because BuildProductDefinitions
        // then returns before adding the legacy IDs; no flag is set, so a later call tries again.
        if (productDefinitions.Count == 0)
        {
            Debug.LogWarning("[IAPManager] No cash products are available for store initialization.");
            return;
        }

        // Both flags change before the first await, so a call arriving during Connect takes the
        // skip branch instead of creating a second controller.
        isWaitInitPurchase = false;
        isInitializationStarted = true;

        try
        {
            m_StoreController = UnityIAPServices.StoreController();
            Trace("Store controller created: controllerPresent=" + (m_StoreController != null));

            // Receipt refresh and event subscriptions are set up before Connect, so
            // OnStoreConnected, which starts the product fetch, cannot be missed.
            ConfigureAppleReceiptRefresh();
            SubscribeStoreEvents();
            Trace("Store event callbacks subscribed.");

            Trace("Store connect started.");
            await m_StoreController.Connect();
            Trace("Store connect task completed.");
        }
        catch (Exception exception)
        {
            // Clearing the flag lets a later call start initialization again from scratch.
            isInitializationStarted = false;
            Trace("Store initialization failed: " + exception.Message);
            Debug.LogError("[IAPManager] Store initialization failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Returns without change when there is no controller or the Apple extended purchase service is
    /// null.
    /// </summary>
    private void ConfigureAppleReceiptRefresh()
    {
        var appleService = m_StoreController?.AppleStoreExtendedPurchaseService;
        if (appleService == null)
        {
            return;
        }

        appleService.SetRefreshAppReceipt(true);
        Debug.Log("[IAPManager] Apple app receipt refresh enabled.");
    }

    /// <summary>
    /// Builds the catalog from Shop chart rows whose Price_Type is Cash and whose iOS purchase code
    /// is non-empty, one definition per code, all Consumable. The legacy Apple IDs are then
    /// appended as NonConsumable unless a row already uses that code. Example: cash rows coded x, x
    /// and y give x and y plus the four legacy IDs, six definitions.
    /// </summary>
    private List<ProductDefinition> BuildProductDefinitions()
    {
        ShopTable table = DataManager.Instance.GetChart<ShopTable>("Shop");
        var definitions = new List<ProductDefinition>();
        var productIds = new HashSet<string>();
        if (table?.rows == null)
        {
            return definitions;
        }

        for (int i = 0; i < table.rows.Length; i++)
        {
            ShopInfo info = table.rows[i];
            if (info == null || info.Price_Type != ShopPriceType.Cash)
            {
                continue;
            }

            string productId = GetStorePurchaseCode(info);
            if (string.IsNullOrEmpty(productId))
            {
                continue;
            }

            // HashSet.Add returns false for a code already seen, so duplicate rows add no second
            // definition.
            if (productIds.Add(productId) == false)
            {
                continue;
            }

            definitions.Add(new ProductDefinition(productId, GetProductType(info.ShopTable_ID)));
        }

        foreach (string productId in LegacyAppleProductShopIds.Keys)
        {
            if (productIds.Add(productId) == false)
            {
                continue;
            }

            definitions.Add(new ProductDefinition(productId, ProductType.NonConsumable));
        }

        return definitions;
    }

    public static bool IsArenaResetTicketCashProduct(ShopInfo info)
    {
        // True for a cash row whose Product_Type array contains ArenaResetTicket; a null info or
        // null array gives false.
        return info != null &&
               info.Price_Type == ShopPriceType.Cash &&
               info.Product_Type != null &&
               Array.IndexOf(info.Product_Type, CostType.ArenaResetTicket) >= 0;
    }

    /// <summary>
    /// Arena-reset cash offers are hidden from the shop list unless app review mode is enabled.
    /// </summary>
    public static bool IsHiddenFromShopList(ShopInfo info)
    {
        return IsArenaResetTicketCashProduct(info) && AppReviewMode.IsEnabled == false;
    }

    public void BuyShopProduct(ShopInfo info)
    {
        // Buy handles an unknown or unavailable code by showing the failure popup.
        Buy(GetStorePurchaseCode(info));
    }

    public bool IsShopProductAvailable(ShopInfo info)
    {
        // False when info is null, the store has no such product, or the store marks it
        // unavailable.
        Product product = info != null ? GetStoreProduct(GetStorePurchaseCode(info)) : null;
        return product != null && product.availableToPurchase;
    }

    public string GetShopPriceString(ShopInfo info)
    {
        // Yields null, not an empty string, when the product is unknown; GetProductInfo logs a
        // warning in that case.
        return GetPriceString(info, GetProductInfo(GetStorePurchaseCode(info)));
    }

    /// <summary>
    /// Maps the store product back to its shop row, legacy Apple IDs included, and raises
    /// PurchaseFulfilled with that row's ShopTable_ID; no event fires when no row matches. A
    /// throwing subscriber is only logged, so the caller goes on to server fulfillment.
    /// </summary>
    private static void NotifyPurchaseFulfilled(string productId)
    {
        ShopInfo info = FindShopInfoByProductId(
            DataManager.Instance.GetChart<ShopTable>("Shop"), productId);
        if (info == null)
        {
            return;
        }

        try
        {
            PurchaseFulfilled?.Invoke(info.ShopTable_ID);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    private static string GetStorePurchaseCode(ShopInfo info)
    {
		// Store product IDs always come from the iOS column, whatever the running platform.
		return info.StorePurchaseCode_iOS;
    }

    private static ProductType GetProductType(int productId)
    {
		// Every chart-driven product is declared Consumable; the argument does not change the
		// result.
		return ProductType.Consumable;
    }

    private void SubscribeStoreEvents()
    {
        // Runs once per controller before Connect; UnsubscribeStoreEvents removes the same ten
        // handlers.
        m_StoreController.OnStoreConnected += OnStoreConnected;
        m_StoreController.OnStoreDisconnected += OnStoreDisconnected;
        m_StoreController.OnProductsFetched += OnProductsFetched;
        m_StoreController.OnProductsFetchFailed += OnProductsFetchFailed;
        m_StoreController.OnPurchasesFetched += OnPurchasesFetched;
        m_StoreController.OnPurchasesFetchFailed += OnPurchasesFetchFailed;
        m_StoreController.OnPurchasePending += OnPurchasePending;
        m_StoreController.OnPurchaseFailed += OnPurchaseFailed;
        m_StoreController.OnPurchaseDeferred += OnPurchaseDeferred;
        m_StoreController.OnPurchaseConfirmed += OnPurchaseConfirmed;
    }

    private void UnsubscribeStoreEvents()
    {
        if (m_StoreController == null)
        {
            Trace("Store event callback unsubscribe skipped: controller is null.");
            return;
        }

        m_StoreController.OnStoreConnected -= OnStoreConnected;
        m_StoreController.OnStoreDisconnected -= OnStoreDisconnected;
        m_StoreController.OnProductsFetched -= OnProductsFetched;
        m_StoreController.OnProductsFetchFailed -= OnProductsFetchFailed;
        m_StoreController.OnPurchasesFetched -= OnPurchasesFetched;
        m_StoreController.OnPurchasesFetchFailed -= OnPurchasesFetchFailed;
        m_StoreController.OnPurchasePending -= OnPurchasePending;
        m_StoreController.OnPurchaseFailed -= OnPurchaseFailed;
        m_StoreController.OnPurchaseDeferred -= OnPurchaseDeferred;
        m_StoreController.OnPurchaseConfirmed -= OnPurchaseConfirmed;
        Trace("Store event callbacks unsubscribed.");
    }

    private void OnStoreConnected()
    {
        Debug.Log("[IAPManager] Store connected. Fetching products.");

        // Rebuilds the definitions instead of reusing the list from InitializePurchasing, so chart
        // changes made in between are picked up.
        var productDefinitions = BuildProductDefinitions();
        Trace("OnStoreConnected: fetching product metadata, count=" +
              productDefinitions.Count);
        m_StoreController.FetchProducts(productDefinitions);
    }

    private void OnStoreDisconnected(StoreConnectionFailureDescription failure)
    {
        // Clearing readiness stops purchase fetches, retries and restores until products are
        // fetched again. ResetConnection forgets the fetched account, so the next fetch replays
        // purchases even for the same account and generation.
        isInitializationStarted = false;
        isProductsReady = false;
        accountPurchaseReplay.ResetConnection();
        Trace("OnStoreDisconnected: " + failure.Message);
        Debug.LogWarning("[IAPManager] Store disconnected: " + failure.Message);
    }

    private void OnProductsFetched(List<Product> products)
    {
        isInitializationStarted = false;
        // The catalog counts as ready when at least one product is available to purchase, even if
        // others are not.
        isProductsReady = products != null && products.Any(product =>
            product != null && product.availableToPurchase);
        Debug.Log($"[IAPManager] Products fetched: {products.Count}");
        string productIds = string.Join(",", products
            .Where(product => product?.definition != null)
            .Select(product => product.definition.storeSpecificId));
        Trace($"OnProductsFetched: total={products.Count}, " +
              $"available={products.Count(product => product != null && product.availableToPurchase)}, " +
              $"productIds=[{productIds}]");
        RefreshShopUI();

        Trace("Pending-order redelivery enabled; fetching existing purchases.");
        // Enables redelivery of pending orders found by FetchPurchases through OnPurchasePending,
        // then starts the account fetch if the gate allows it.
        m_StoreController.ProcessPendingOrdersOnPurchasesFetched(true);
        FetchPurchasesForReadyAccount();
    }

    private void OnProductsFetchFailed(ProductFetchFailed failure)
    {
        isInitializationStarted = false;
        var products = m_StoreController?.GetProducts();
        int fetchedCount = products?.Count ?? 0;
        int availableCount = products?.Count(product =>
            product != null && product.availableToPurchase) ?? 0;
        // A failed fetch still keeps what the controller already holds. Example: three products
        // fetched with one available gives isProductsReady true, and purchases are still fetched
        // below.
        isProductsReady = availableCount > 0;
        string failedProductIds = string.Join(",", failure?.FailedFetchProducts?
            .Where(product => product != null)
            .Select(product => product.storeSpecificId) ?? Enumerable.Empty<string>());
        Trace($"OnProductsFetchFailed: reason={failure?.FailureReason ?? "unknown"}, " +
              $"partialCatalogReady={isProductsReady}, fetched={fetchedCount}, " +
              $"available={availableCount}, failedProductIds=[{failedProductIds}]");
        Debug.LogWarning($"[IAPManager] Product fetch failed: {failure?.FailureReason ?? "unknown"}");
        FetchPurchasesForReadyAccount();
    }

    private void OnPurchasesFetched(Orders orders)
    {
        int pendingCount = orders?.PendingOrders?.Count ?? 0;
        int confirmedCount = orders?.ConfirmedOrders?.Count ?? 0;
        int deferredCount = orders?.DeferredOrders?.Count ?? 0;
        string result = $"pending={pendingCount}, confirmed={confirmedCount}, deferred={deferredCount}";
        Debug.Log($"[IAPManager] Purchases fetched: {result}");
        Trace($"OnPurchasesFetched completed: {result}");
        // CompleteFetch must come first: the gate refuses any new fetch, including the one at the
        // end of this method, while its in-flight flag is set.
        accountPurchaseReplay.CompleteFetch();
        // Replays only orders from a retry snapshot. Each replay adds its key to the validation
        // set, so the account fetch below is refused until those validations are released.
        foreach (PendingOrder order in unfinishedPurchases.TakeRetryOrders(orders?.PendingOrders,
            order => order?.Info?.TransactionID, purchaseValidationInFlight.Contains))
        {
            Trace("Retrying unfinished purchase from fetched orders.");
            OnPurchasePending(order);
        }
        FetchPurchasesForReadyAccount();
        // A retry the gate refused earlier runs now that this fetch has finished.
        if (unfinishedPurchaseRetryWaiting)
        {
            RetryUnfinishedPurchases();
        }
    }

    private void OnPurchasesFetchFailed(PurchasesFetchFailureDescription failure)
    {
        Trace("OnPurchasesFetchFailed: " + failure.Message);
        Debug.LogWarning($"[IAPManager] Purchase fetch failed: {failure.Message}");
        accountPurchaseReplay.CompleteFetch();
        // When the failed fetch was a retry fetch, another delayed retry is scheduled; this spends
        // one more of that transaction's automatic retries.
        if (unfinishedPurchases.CancelRetryFetch())
        {
            ScheduleAnyUnfinishedPurchaseRetry();
        }
        FetchPurchasesForReadyAccount();
    }

    private void RefreshShopUI()
    {
        // Each manager is touched only if its instance exists; otherwise that refresh is skipped.
        if (UIManager.HasInstance)
        {
            UIManager.Instance.RefreshPopup<MainPopupShop>();
        }

        if (PopupManager.HasInstance)
        {
            PopupManager.Instance.UpdateAllPopup();
        }
    }

    public string GetPrice(string id)
    {
        // Empty string when the product or its metadata is missing.
        return GetStoreProduct(id)?.metadata?.localizedPriceString ?? string.Empty;
    }

    public Product GetProductInfo(string id)
    {
        // Same lookup as GetStoreProduct, plus a warning with the controller and catalog state
        // when nothing is found; productCount shows -1 when there is no controller or product
        // list.
        Product product = GetStoreProduct(id);
        if (product == null)
        {
            Debug.LogWarning($"[IAPManager] Product not found: id={id}, controller={(m_StoreController == null ? "NULL" : "set")}, productsReady={isProductsReady}, productCount={m_StoreController?.GetProducts()?.Count ?? -1}");
        }
        return product;
    }

    /// <summary>
    /// Looks up by ID first, then scans the fetched products for a matching store-specific ID. Null
    /// for a null or empty ID or when there is no controller.
    /// </summary>
    private Product GetStoreProduct(string id)
    {
        if (m_StoreController == null || string.IsNullOrEmpty(id))
        {
            return null;
        }

        Product directProduct = m_StoreController.GetProductById(id);
        if (directProduct != null)
        {
            return directProduct;
        }

        return m_StoreController.GetProducts()
            .FirstOrDefault(item => item.definition.storeSpecificId == id);
    }

    public static string GetPriceString(ShopInfo info, Product product)
    {
        return product?.metadata?.localizedPriceString;
    }

    public void Buy(string id)
    {
        // Refuses unknown or unavailable products with a popup and leaves activePurchaseProductId
        // unchanged.
        int attemptId = ++purchaseAttemptSequence;
        Trace($"Purchase request #{attemptId}: product={id ?? "null"}, " +
              $"controllerPresent={m_StoreController != null}, productsReady={isProductsReady}");

        Product product = GetProductInfo(id);
        if (product == null || product.availableToPurchase == false)
        {
            Trace($"Purchase request #{attemptId} blocked: productFound={product != null}, " +
                  $"available={product?.availableToPurchase ?? false}");
            Debug.LogWarning("[IAPManager] Blocked purchase of unavailable product: " + id);
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Fail"));
            return;
        }

        // Recorded before handing the product to the store, so the later failure callbacks can
        // tell this purchase from a replayed pending order.
        activePurchaseProductId = id;
        Trace($"Purchase request #{attemptId} launching store UI: " +
              $"storeProduct={product.definition.storeSpecificId}");
        m_StoreController.PurchaseProduct(product);
        Trace($"Purchase request #{attemptId} handed to StoreController.");
    }

    /// <summary>
    /// Starts FetchPurchases at most once per signed-in uid and account data generation. It also
    /// needs products to be ready, the managers to exist, account shop data to be loaded, no
    /// validation running and no fetch in flight. Example: after a fetch for uid A at generation 3,
    /// a second call does nothing; once the generation becomes 4 it fetches again.
    /// </summary>
    private void FetchPurchasesForReadyAccount()
    {
        if (isProductsReady == false ||
            m_StoreController == null ||
            !FirebaseAuthManager.HasInstance ||
            !FirebaseUserDataManager.HasInstance ||
            !DataManager.HasInstance)
        {
            return;
        }

        string uid = FirebaseAuthManager.Instance.UserId;
        int generation = FirebaseUserDataManager.Instance.AccountDataGeneration;
        bool accountReady = IsPurchaseAccountCurrent(uid, generation) &&
                            DataManager.Instance.GetTable<User.ShopData>("ShopData") != null;
        if (accountPurchaseReplay.TryBegin(uid, generation, accountReady,
            purchaseValidationInFlight.Count > 0) == false)
        {
            return;
        }

        try
        {
            // Redelivery is enabled here too because this path also runs without
            // OnProductsFetched, for example from InitializePurchasing or after a validation is
            // released.
            m_StoreController.ProcessPendingOrdersOnPurchasesFetched(true);
            m_StoreController.FetchPurchases();
        }
        catch (Exception exception)
        {
            // Only the in-flight flag is cleared; the uid and generation stay recorded, so the
            // gate will not start another automatic fetch for this same account and generation.
            accountPurchaseReplay.CompleteFetch();
            Debug.LogWarning("[IAPManager] Pending purchase fetch could not start: " + exception.Message);
        }
    }

    /// <summary>
    /// Each exit after OnPurchasePending adds a key calls this; skipping it would leave the key in
    /// the set and block every later fetch and retry. A delivered but unconfirmed transaction gets
    /// a delayed retry. The account fetch and any waiting retry then get their chance now that one
    /// validation has ended.
    /// </summary>
    private void ReleasePurchaseValidation(string transactionKey)
    {
        purchaseValidationInFlight.Remove(transactionKey);
        if (unfinishedPurchases.IsUnfinished(transactionKey))
        {
            ScheduleUnfinishedPurchaseRetry(transactionKey);
        }
        FetchPurchasesForReadyAccount();
        if (unfinishedPurchaseRetryWaiting)
        {
            RetryUnfinishedPurchases();
        }
    }

    private void ConfirmOrder(PendingOrder order)
    {
        // Does nothing without a controller; the outcome of a confirmation arrives in
        // OnPurchaseConfirmed.
        if (m_StoreController == null)
        {
            return;
        }

        m_StoreController.ConfirmPurchase(order);
    }

    private void ScheduleAnyUnfinishedPurchaseRetry()
    {
        // Charges the retry to the first unfinished transaction in set order, since a retry fetch
        // replays all unfinished ones anyway.
        string transactionId = unfinishedPurchases.FirstUnfinished();
        if (transactionId != null)
        {
            ScheduleUnfinishedPurchaseRetry(transactionId);
        }
    }

    private void ScheduleUnfinishedPurchaseRetry(string transactionId)
    {
        // Does nothing if a retry is already scheduled or the transaction has used
        // MaxAutomaticRetries. The scheduled check comes first, so a call while a retry is pending
        // does not use up an attempt.
        if (unfinishedPurchaseRetryScheduled ||
            !unfinishedPurchases.TryConsumeAutomaticRetry(transactionId))
        {
            return;
        }

        unfinishedPurchaseRetryScheduled = true;
        StartCoroutine(RetryUnfinishedPurchasesAfterDelay());
    }

    private System.Collections.IEnumerator RetryUnfinishedPurchasesAfterDelay()
    {
        yield return new WaitForSecondsRealtime(UnfinishedPurchaseRetryDelaySeconds);
        // The flag is cleared before retrying, so a failure inside the retry can schedule the next
        // one.
        unfinishedPurchaseRetryScheduled = false;
        RetryUnfinishedPurchases();
    }

    /// <summary>
    /// Requests a fetch that replays every currently unfinished transaction. If the gate refuses,
    /// the waiting flag lets the next fetch result or validation release try again; the other early
    /// returns drop the request. Unlike the account fetch, this ignores which uid and generation
    /// were fetched last.
    /// </summary>
    private void RetryUnfinishedPurchases()
    {
        if (!unfinishedPurchases.HasUnfinished ||
            !isProductsReady ||
            m_StoreController == null ||
            !FirebaseAuthManager.HasInstance ||
            !FirebaseUserDataManager.HasInstance ||
            !DataManager.HasInstance)
        {
            return;
        }

        bool accountReady = IsPurchaseAccountCurrent(FirebaseAuthManager.Instance.UserId,
                                                    FirebaseUserDataManager.Instance.AccountDataGeneration) &&
                            DataManager.Instance.GetTable<User.ShopData>("ShopData") != null;
        if (accountPurchaseReplay.TryBeginRetry(accountReady,
            purchaseValidationInFlight.Count > 0) == false)
        {
            unfinishedPurchaseRetryWaiting = true;
            return;
        }

        unfinishedPurchaseRetryWaiting = false;
        // The snapshot is taken before FetchPurchases, so OnPurchasesFetched knows which pending
        // orders to replay.
        unfinishedPurchases.BeginRetryFetch();
        Trace("Unfinished purchase retry fetch started.");
        try
        {
            m_StoreController.FetchPurchases();
        }
        catch (Exception exception)
        {
            // Undoes both the snapshot and the gate's in-flight flag, then schedules another
            // delayed attempt.
            unfinishedPurchases.CancelRetryFetch();
            accountPurchaseReplay.CompleteFetch();
            Debug.LogWarning("[IAPManager] Unfinished purchase retry could not start: " +
                             exception.Message);
            ScheduleAnyUnfinishedPurchaseRetry();
        }
    }

    /// <summary>
    /// True only while the same uid is logged in, the account data generation is unchanged and no
    /// account transition is running. Later callbacks compare against values captured when the
    /// order arrived, so a callback that returns after an account switch releases the order instead
    /// of acting on it.
    /// </summary>
    private static bool IsPurchaseAccountCurrent(string uid, int generation)
    {
        return FirebaseAuthManager.HasInstance &&
               FirebaseAuthManager.Instance.IsLoggedIn &&
               FirebaseAuthManager.Instance.UserId == uid &&
               FirebaseUserDataManager.HasInstance &&
               FirebaseUserDataManager.Instance.AccountDataGeneration == generation &&
               !FirebaseUserDataManager.Instance.IsAccountTransitionInProgress;
    }
            
    /// <summary>
    /// Handles one pending store order: validate it with the server, apply and save the reward,
    /// report fulfillment to the server, then confirm with the store. The store confirmation
    /// happens only after the server reports canConfirm, so any failure leaves the order pending
    /// for a later fetch or retry to deliver again.
    /// </summary>
    private void OnPurchasePending(PendingOrder order)
    {
        Product product = GetFirstProduct(order);
        Trace("OnPurchasePending entered: orderPresent=" + (order != null) +
              ", product=" + (product?.definition?.storeSpecificId ?? "unknown") +
              ", activeRequest=" + GetActivePurchaseProductId());

        if (product == null)
        {
            Debug.LogError("[IAPManager] Pending order contains no product.");
            return;
        }
        // The order is marked delivered before the account checks, so one left pending here still
        // counts as unfinished for retries.
        unfinishedPurchases.MarkDelivered(order.Info?.TransactionID);

        if (!FirebaseAuthManager.HasInstance || !FirebaseAuthManager.Instance.IsLoggedIn)
        {
            Debug.LogWarning("[IAPManager] Firebase authentication is not ready; purchase remains pending.");
            return;
        }
        string purchaseUid = FirebaseAuthManager.Instance.UserId;
        // -1 stands for a missing user-data manager; the account check right after then fails.
        int purchaseGeneration = FirebaseUserDataManager.HasInstance
            ? FirebaseUserDataManager.Instance.AccountDataGeneration
            : -1;
        if (!IsPurchaseAccountCurrent(purchaseUid, purchaseGeneration) ||
            !DataManager.HasInstance ||
            DataManager.Instance.GetTable<User.ShopData>("ShopData") == null)
        {
            Debug.LogWarning("[IAPManager] Account data is not ready; purchase remains pending.");
            return;
        }

        string productId = product.definition.storeSpecificId;
        string receipt = order.Info.Receipt;
        string appleJwsRepresentation = GetAppleJwsRepresentation(order);
        // Falls back to the product ID when the store gives no transaction ID, so two such orders
        // for the same product cannot validate at the same time. The tracker ignores empty IDs, so
        // such orders are not tracked as unfinished.
        string transactionKey = string.IsNullOrEmpty(order.Info.TransactionID)
            ? productId
            : order.Info.TransactionID;
        Trace("Pending order details: product=" + productId +
              ", receiptPresent=" + (!string.IsNullOrEmpty(receipt)) +
              ", appleJwsPresent=" + (!string.IsNullOrEmpty(appleJwsRepresentation)) +
              ", transactionIdPresent=" + (!string.IsNullOrEmpty(order.Info.TransactionID)) +
              ", firebaseAuthenticated=" + FirebaseAuthManager.Instance.IsLoggedIn);

        // Add returns false for a key already being validated, so a redelivered order is dropped
        // instead of being rewarded twice in parallel.
        if (!purchaseValidationInFlight.Add(transactionKey))
        {
            Debug.LogWarning("[IAPManager] Purchase validation is already in progress: " + productId);
            return;
        }

        if (string.IsNullOrEmpty(receipt))
        {
            ReleasePurchaseValidation(transactionKey);
            Debug.LogError("[IAPManager] Pending purchase has no receipt: " + productId);
            return;
        }

        Debug.Log("[IAPManager] Validating pending purchase: " + productId);
        Trace("Server validation requested: product=" + productId);
        BackendManager.Instance.ValidatePurchase(receipt, productId, appleJwsRepresentation, result =>
        {
            // Each callback step rechecks the captured uid and generation and releases the key
            // when they no longer match.
            if (!IsPurchaseAccountCurrent(purchaseUid, purchaseGeneration))
            {
                ReleasePurchaseValidation(transactionKey);
                return;
            }

            Trace("Server validation callback: product=" + productId +
                  ", resultPresent=" + (result != null) +
                  ", valid=" + (result?.isValid ?? false) +
                  ", duplicate=" + (result?.duplicate ?? false) +
                  ", grantRequired=" + (result?.grantRequired ?? false) +
                  ", canConfirm=" + (result?.canConfirm ?? false) +
                  ", status=" + (result?.status ?? -1));

            // A null result is treated as a failed request; the order stays pending.
            if (result == null)
            {
                ReleasePurchaseValidation(transactionKey);
                Debug.LogWarning("[IAPManager] Purchase validation request failed; confirmation remains pending: " + productId);
                NotifyPurchaseFailureIfUserInitiated(productId);
                return;
            }

            // The server says the order can be confirmed and no grant is owed, so it is confirmed
            // without applying any reward.
            if (result.canConfirm && result.grantRequired == false)
            {
                Debug.Log("[IAPManager] Purchase fulfillment was already completed: " + productId);
                Trace("ConfirmPurchase requested for completed fulfillment: product=" + productId);
                ConfirmOrder(order);
                ReleasePurchaseValidation(transactionKey);
                return;
            }

            // Any other result lacking a required grant and a grant ID leaves the order pending
            // and may show the user the failure popup.
            if (result.grantRequired == false || string.IsNullOrEmpty(result.grantId))
            {
                ReleasePurchaseValidation(transactionKey);
                Debug.LogWarning("[IAPManager] Purchase validation failed; confirmation remains pending: " + productId);
                NotifyPurchaseFailureIfUserInitiated(productId);
                return;
            }

            User.ShopData shopData = DataManager.Instance.GetTable<User.ShopData>("ShopData");
            if (shopData == null)
            {
                ReleasePurchaseValidation(transactionKey);
                return;
            }

            Trace("Critical reward grant started: product=" + productId);
            // The first delegate applies the reward; the second receives whether the result was
            // saved.
            FirebaseUserDataManager.Instance.ExecuteCriticalMutation(() =>
            {
                if (!IsPurchaseAccountCurrent(purchaseUid, purchaseGeneration))
                {
                    // Throwing aborts the mutation when the account changed while validation was
                    // running.
                    throw new InvalidOperationException("Purchase account changed before reward application.");
                }

                // The grant ID makes this step idempotent: a replayed order whose grant is already
                // recorded in ShopData saves and completes without adding items again.
                if (shopData.HasFulfillmentGrant(result.grantId) == false)
                {
                    AddPurchaseItem(productId, result.grantId);
                }
            }, saved =>
            {
                if (!IsPurchaseAccountCurrent(purchaseUid, purchaseGeneration))
                {
                    ReleasePurchaseValidation(transactionKey);
                    return;
                }

                if (!saved)
                {
                    // An unsaved reward leaves the store order unconfirmed, so it will be
                    // delivered again.
                    ReleasePurchaseValidation(transactionKey);
                    Debug.LogError("[IAPManager] Purchase reward save failed; confirmation remains pending: " + productId);
                    NotifyPurchaseFailureIfUserInitiated(productId);
                    return;
                }

                Trace("Critical reward grant saved: product=" + productId);
                // Fires once the reward is saved and before the server completion call, so
                // listeners do not wait for store confirmation.
                NotifyPurchaseFulfilled(productId);
                CompletePurchaseFulfillment(result.grantId, productId, transactionKey,
                    order, purchaseUid, purchaseGeneration);
            });
        });
    }

    /// <summary>
    /// Tells the server the grant was applied, and confirms the store order only when the server
    /// answers canConfirm. Any other answer or an error leaves the order pending; the tracker may
    /// then schedule a replay of the transaction.
    /// </summary>
    private void CompletePurchaseFulfillment(string grantId,
                                             string productId,
                                             string transactionKey,
                                             PendingOrder order,
                                             string purchaseUid,
                                             int purchaseGeneration)
    {
        if (!IsPurchaseAccountCurrent(purchaseUid, purchaseGeneration))
        {
            ReleasePurchaseValidation(transactionKey);
            return;
        }

        BackendManager.Instance.CompletePurchaseFulfillment(grantId, result =>
        {
            if (!IsPurchaseAccountCurrent(purchaseUid, purchaseGeneration))
            {
                ReleasePurchaseValidation(transactionKey);
                return;
            }

            if (result == null || result.canConfirm == false)
            {
                ReleasePurchaseValidation(transactionKey);
                Debug.LogWarning("[IAPManager] Server did not complete purchase fulfillment: " + productId);
                return;
            }

            Trace("Server fulfillment completed; ConfirmPurchase requested: product=" + productId);
            ConfirmOrder(order);
            ReleasePurchaseValidation(transactionKey);
        }, error =>
        {
            ReleasePurchaseValidation(transactionKey);
            Debug.LogWarning("[IAPManager] Purchase fulfillment completion failed; confirmation remains pending: " + productId);
        });
    }

    private static string GetAppleJwsRepresentation(PendingOrder order)
    {
        return order?.Info?.Apple?.jwsRepresentation;
    }

    /// <summary>
    /// Returns the first cart item's product, or null when the order or its cart is missing or the
    /// cart is empty; further items are ignored.
    /// </summary>
    private static Product GetFirstProduct(Order order)
    {
        if (order?.CartOrdered == null)
        {
            return null;
        }

        var items = order.CartOrdered.Items();
        if (items.Count <= 0)
        {
            return null;
        }

        return items[0].Product;
    }

    private void OnPurchaseFailed(FailedOrder order)
    {
        string productId = GetFirstProduct(order)?.definition?.storeSpecificId ?? "unknown";
        Trace("OnPurchaseFailed entered: product=" + productId +
              ", activeRequest=" + GetActivePurchaseProductId() +
              ", reason=" + order.FailureReason);
        Debug.LogWarning($"[IAPManager] Purchase failed: {productId}, reason={order.FailureReason}, details={order.Details}");

        // Reasons other than a user cancel show the failure popup with details, but only when the
        // product is the user's active request.
        if (order.FailureReason != PurchaseFailureReason.UserCancelled)
        {
            NotifyPurchaseFailureIfUserInitiated(productId, order.Details);
            return;
        }

        // A user cancel shows nothing and clears the active request only when it matches.
        if (ShouldShowPurchaseFailure(activePurchaseProductId, productId))
        {
            activePurchaseProductId = string.Empty;
        }
    }

    /// <summary>
    /// Returns true when the callback belongs to the purchase the user started in this client.
    /// </summary>
    /// <param name="activeProductId">Product selected in the running client.</param>
    /// <param name="callbackProductId">Product attached to the late callback.</param>
    public static bool ShouldShowPurchaseFailure(string activeProductId, string callbackProductId)
    {
        // Example: active "p1" with callback "p1" gives true; an empty active ID gives false
        // whatever the callback product is.
        return string.IsNullOrEmpty(activeProductId) == false && activeProductId == callbackProductId;
    }

    private void NotifyPurchaseFailureIfUserInitiated(string productId, string details = null)
    {
        if (!ShouldShowPurchaseFailure(activePurchaseProductId, productId))
        {
            Trace("Automatic pending-purchase failure popup suppressed: product=" + productId);
            return;
        }

        // Cleared before showing the popup, so one purchase produces at most one failure message.
        activePurchaseProductId = string.Empty;

        string message = TextManager.Get("Popup/Notice/Shop/Product/Purchase/Fail");
        // Example: details "x" are added on a new line below the localized failure text.
        if (string.IsNullOrEmpty(details) == false)
        {
            message = new StringBuilder(message)
                .AppendLine()
                .Append(details).ToString();
        }

        PopupManager.Instance.Message(message);
    }

    private void OnPurchaseDeferred(DeferredOrder order)
    {
        Product product = GetFirstProduct(order);
        Trace("OnPurchaseDeferred entered: product=" +
              (product?.definition?.storeSpecificId ?? "unknown") +
              ", activeRequest=" + GetActivePurchaseProductId());

        // Deferred orders are only logged; no state changes here.
        Debug.Log("[IAPManager] Purchase deferred: " + (product?.definition?.storeSpecificId ?? "unknown"));
    }

    private void OnPurchaseConfirmed(Order order)
    {
        string productId = GetFirstProduct(order)?.definition?.storeSpecificId ?? "unknown";
        Trace("OnPurchaseConfirmed entered: product=" + productId +
              ", activeRequest=" + GetActivePurchaseProductId() +
              ", orderType=" + (order?.GetType().Name ?? "null"));
        // A FailedOrder here means the store confirmation itself failed. The transaction stays
        // unfinished and gets a delayed retry when it was delivered and is within its retry
        // allowance.
        if (order is FailedOrder failed)
        {
            activePurchaseProductId = string.Empty;
            Debug.LogError($"[IAPManager] Purchase confirmation failed: {productId}, reason={failed.FailureReason}, details={failed.Details}");
            string transactionKey = order.Info?.TransactionID;
            if (unfinishedPurchases.IsUnfinished(transactionKey))
            {
                ScheduleUnfinishedPurchaseRetry(transactionKey);
            }
        }
        else
        {
            // Marking it confirmed removes the transaction from all later retries.
            unfinishedPurchases.MarkConfirmed(order?.Info?.TransactionID);
            Debug.Log("[IAPManager] Purchase confirmed: " + productId);
        }
        activePurchaseProductId = string.Empty;
    }

    /// <summary>
    /// Applies the purchase to ShopData, recording the grant ID when one is given. It then
    /// refreshes the shop UI and adds one to the Shop_Purchase_Count mission for the row. It throws
    /// when no shop row matches, so the critical mutation that calls it receives the exception.
    /// </summary>
    private void AddPurchaseItem(string id, string fulfillmentGrantId = null)
    {
        ShopInfo info = FindShopInfoByProductId(DataManager.Instance.GetChart<ShopTable>("Shop"), id);
        if (info == null)
        {
            throw new InvalidOperationException("Shop data not found for product: " + id);
        }

        User.ShopData shopData = DataManager.Instance.GetTable<User.ShopData>("ShopData");
        Trace($"Applying purchase to account data: product={id}, shopTableId={info.ShopTable_ID}");
        if (string.IsNullOrEmpty(fulfillmentGrantId))
        {
            shopData.AddPurchase(info);
        }
        else
        {
            shopData.AddPurchase(info, fulfillmentGrantId);
        }

        if (UIManager.HasInstance)
        {
            UIManager.Instance.RefreshPopup<MainPopupShop>();
        }

        DataManager.Instance.UpdateMissionCount(MissionType.Shop_Purchase_Count, 1, info.ShopTable_ID);
        PopupManager.Instance.UpdateAllPopup();
    }

    /// <summary>
    /// Matches the row whose iOS purchase code equals the product ID. Failing that, a legacy Apple
    /// ID is matched through its mapped ShopTable_ID. SingleOrDefault throws if two rows share the
    /// code or the table ID. Example: a legacy ID mapped to 1110 returns the row with ShopTable_ID
    /// 1110 even though that row lists a different iOS code.
    /// </summary>
    private static ShopInfo FindShopInfoByProductId(ShopTable shopTable, string productId)
    {
        ShopInfo[] rows = shopTable?.rows;
        if (rows == null || string.IsNullOrEmpty(productId))
        {
            return null;
        }

        ShopInfo currentMapping = rows.SingleOrDefault(row =>
            row != null && GetStorePurchaseCode(row) == productId);
        if (currentMapping != null)
        {
            return currentMapping;
        }

        if (LegacyAppleProductShopIds.TryGetValue(productId, out int shopTableId))
        {
            ShopInfo legacyMapping = rows.SingleOrDefault(row =>
                row != null && row.ShopTable_ID == shopTableId);
            if (legacyMapping != null)
            {
                Trace("Legacy Apple product mapped: product=" + productId +
                      ", shopTableId=" + shopTableId +
                      ", currentProduct=" + legacyMapping.StorePurchaseCode_iOS);
            }
            return legacyMapping;
        }

        return null;
    }

    public void Restore()
    {
        Trace("Restore requested: controllerPresent=" + (m_StoreController != null) +
              ", productsReady=" + isProductsReady);
        // When the store is not ready, failure is reported through OnRestore only. Otherwise a
        // restore starts, and a retry fetch is also requested for unfinished transactions.
        if (m_StoreController == null || isProductsReady == false)
        {
            OnRestore(false, "Store is not initialized.");
            return;
        }

        m_StoreController.RestoreTransactions(OnRestore);
        RetryUnfinishedPurchases();
    }

    private void OnRestore(bool success, string message)
    {
        Trace("Restore callback: success=" + success);
        Debug.Log($"[IAPManager] Restore result: success={success}, message={message}");
    }

    private void OnApplicationPause(bool paused)
    {
        Trace("Application pause changed: paused=" + paused +
              ", activeRequest=" + GetActivePurchaseProductId());
        // Returning to the foreground retries unfinished transactions; the request is dropped when
        // none exist or the store is not ready.
        if (!paused)
        {
            RetryUnfinishedPurchases();
        }
    }

    private void OnApplicationFocus(bool focused)
    {
        Trace("Application focus changed: focused=" + focused +
              ", activeRequest=" + GetActivePurchaseProductId());
    }

    /// <summary>
    /// Gives "none" for trace output when no user-started purchase is active.
    /// </summary>
    private string GetActivePurchaseProductId()
    {
        if (string.IsNullOrEmpty(activePurchaseProductId) == false)
        {
            return activePurchaseProductId;
        }

        return "none";
    }

    private static void Trace(string message)
    {
        GameLog.Diagnostic("IAPTrace", message);
    }

    /// <summary>
    /// True when the product's shop row, legacy Apple IDs included, has a buy count above zero in
    /// ShopData; false when no row matches or ShopData is missing.
    /// </summary>
    public bool HasPurchased(string id)
    {
        ShopInfo info = FindShopInfoByProductId(DataManager.Instance.GetChart<ShopTable>("Shop"), id);
        if (info == null)
        {
            return false;
        }

        User.ShopData shopData = DataManager.Instance.GetTable<User.ShopData>("ShopData");
        return shopData != null && shopData.GetPurchaseBuyCount(info) > 0;
    }

    public void RestorePurchaseIOS()
    {
        // Unlike Restore, this shows a popup both for the not-ready case and for the restore
        // result.
        if (m_StoreController == null || isProductsReady == false)
        {
            PopupManager.Instance.SimpleMessage(TextManager.Get("Popup/Notice/Shop/Product/Purchase/Fail"));
            return;
        }

        m_StoreController.RestoreTransactions((success, message) =>
        {
            Debug.Log($"[IAPManager] iOS restore result: success={success}, message={message}");
            var noticeId = success ? "Popup/Notice/RestorePurchase/Complete" : "Popup/Notice/Shop/Product/Purchase/Fail";
            PopupManager.Instance.SimpleMessage(TextManager.Get(noticeId));
        });
    }

    protected override void OnDestroy()
    {
        Trace("IAPManager destroyed.");
        // Detaches the ten store handlers from the controller before the base cleanup.
        UnsubscribeStoreEvents();
        base.OnDestroy();
    }

    /// <summary>
    /// Pure account-state identity/replay gate; the manager owns Unity IAP objects.
    /// </summary>
    public sealed class AccountPurchaseReplayGate
    {
        /// <summary>
        /// uid and generation of the last fetch TryBegin allowed; a later TryBegin for the same
        /// pair is refused.
        /// </summary>
        private string fetchedUid;
        private int fetchedGeneration;
        /// <summary>
        /// Shared by account fetches and retry fetches so only one FetchPurchases runs at a time;
        /// cleared by CompleteFetch or ResetConnection.
        /// </summary>
        private bool fetchInFlight;

        /// <summary>
        /// Refused when the account is not ready, a validation is running, a fetch is in flight,
        /// the uid is empty, or this uid and generation were already fetched. On success it records
        /// the pair and marks a fetch in flight until CompleteFetch.
        /// </summary>
        public bool TryBegin(string uid, int generation, bool accountReady, bool validationInFlight)
        {
            if (!accountReady || validationInFlight || fetchInFlight || string.IsNullOrEmpty(uid))
            {
                return false;
            }
            if (fetchedUid == uid && fetchedGeneration == generation)
            {
                return false;
            }

            fetchedUid = uid;
            fetchedGeneration = generation;
            fetchInFlight = true;
            return true;
        }

        public void CompleteFetch()
        {
            fetchInFlight = false;
        }

        /// <summary>
        /// Same readiness and in-flight checks as TryBegin, but a repeat for an already fetched
        /// account is allowed and nothing is recorded.
        /// </summary>
        public bool TryBeginRetry(bool accountReady, bool validationInFlight)
        {
            if (!accountReady || validationInFlight || fetchInFlight)
            {
                return false;
            }

            fetchInFlight = true;
            return true;
        }

        /// <summary>
        /// A disconnected restored query cannot deliver results, so retry that same account immediately upon reconnect.
        /// </summary>
        public void ResetConnection()
        {
            fetchInFlight = false;
            // Clearing only the uid is enough: TryBegin rejects empty uids, so the uid it receives
            // never equals null and the next call fetches again.
            fetchedUid = null;
        }
    }

    /// <summary>
    /// Tracks native deliveries until confirmation so one interrupted App Store
    /// callback can force a bounded later replay of that same transaction.
    /// </summary>
    public sealed class UnfinishedPurchaseTracker
    {
        /// <summary>
        /// Per-transaction cap on delayed retries; nothing in this class resets a transaction's
        /// count.
        /// </summary>
        public const int MaxAutomaticRetries = 5;
        private readonly HashSet<string> delivered = new HashSet<string>();
        private readonly HashSet<string> confirmed = new HashSet<string>();
        private readonly Dictionary<string, int> automaticRetries = new Dictionary<string, int>();
        /// <summary>
        /// Unfinished IDs captured by BeginRetryFetch for the fetch in flight; null when no retry
        /// fetch is pending.
        /// </summary>
        private HashSet<string> retryFetchCandidates;

        public void MarkDelivered(string transactionId)
        {
            // Empty IDs are ignored, so orders without a transaction ID are never tracked.
            if (!string.IsNullOrEmpty(transactionId))
            {
                delivered.Add(transactionId);
            }
        }

        public void MarkConfirmed(string transactionId)
        {
            if (!string.IsNullOrEmpty(transactionId))
            {
                confirmed.Add(transactionId);
            }
        }

        public bool IsUnfinished(string transactionId)
        {
            return !string.IsNullOrEmpty(transactionId) &&
                   delivered.Contains(transactionId) && !confirmed.Contains(transactionId);
        }

        /// <summary>
        /// Scans all delivered IDs; the sets only grow, so the cost follows every transaction seen
        /// since this object was created.
        /// </summary>
        public bool HasUnfinished => delivered.Any(id => !confirmed.Contains(id));

        /// <summary>
        /// Example: five calls for one unfinished ID return true and store counts 1 through 5; the
        /// sixth finds 5 and returns false. Confirmed or never-delivered IDs return false without
        /// being counted.
        /// </summary>
        public bool TryConsumeAutomaticRetry(string transactionId)
        {
            if (!IsUnfinished(transactionId))
            {
                return false;
            }
            automaticRetries.TryGetValue(transactionId, out int attempts);
            if (attempts >= MaxAutomaticRetries)
            {
                return false;
            }
            automaticRetries[transactionId] = attempts + 1;
            return true;
        }

        public void BeginRetryFetch()
        {
            // Replaces any earlier snapshot with the transactions unfinished right now.
            retryFetchCandidates = new HashSet<string>(delivered.Where(id => !confirmed.Contains(id)));
        }

        /// <summary>
        /// Cancels the pending retry fetch, if any.
        /// </summary>
        /// <returns>True if the preceding fetch was for unfinished-purchase retry.</returns>
        public bool CancelRetryFetch()
        {
            bool hadCandidates = retryFetchCandidates != null;
            retryFetchCandidates = null;
            return hadCandidates;
        }

        public string FirstUnfinished()
        {
            return delivered.FirstOrDefault(id => !confirmed.Contains(id));
        }

        /// <summary>
        /// Consumes the snapshot, so later fetch results replay nothing until BeginRetryFetch runs
        /// again. It keeps pending orders whose ID was in the snapshot, is still unfinished and is
        /// not being validated. Example: snapshot {t1, t2} with pending orders t1 and t3, and t1
        /// not in flight, gives [t1].
        /// </summary>
        public List<T> TakeRetryOrders<T>(IEnumerable<T> pendingOrders,
                                          Func<T, string> transactionId,
                                          Func<string, bool> isInFlight)
        {
            HashSet<string> candidates = retryFetchCandidates;
            retryFetchCandidates = null;
            var result = new List<T>();
            if (candidates == null || pendingOrders == null)
            {
                return result;
            }

            foreach (T order in pendingOrders)
            {
                string id = transactionId(order);
                if (candidates.Contains(id) && IsUnfinished(id) && !isInFlight(id))
                {
                    result.Add(order);
                }
            }
            return result;
        }
    }
}
