// Stand-in for Unity IAP 5 StoreController and UnityIAPServices (UnityEngine.Purchasing), written from the game's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using UnityEngine.Headless;

namespace UnityEngine.Purchasing
{
    /// <summary>
    /// Test-only switch: nothing in the program sets it. When a test sets NextPurchaseSucceeds, the
    /// next purchase becomes a pending order instead of failing, and the flag goes back to false.
    /// </summary>
    public static class StoreTestHooks
    {
        public static bool NextPurchaseSucceeds;
    }

    public static class UnityIAPServices
    {
        static StoreController controller;

        public static StoreController StoreController() => controller ?? (controller = new StoreController());
    }

    /// <summary>
    /// There is no store on this platform, so it answers unpaid: it connects and lists the defined
    /// products with blank metadata, every purchase fails with PurchasingUnavailable, a fetch finds no
    /// purchases and a restore fails. Callbacks come on the main thread in a later frame, as from a store.
    /// Only StoreTestHooks (set by a test) makes a pending order; confirming that order confirms it.
    /// </summary>
    public class StoreController
    {
        const string Unavailable = "Purchasing is not available on this platform.";

        readonly ObservableCollection<Product> products = new ObservableCollection<Product>();
        readonly List<PendingOrder> pending = new List<PendingOrder>();
        bool processPendingOnFetch;

        internal StoreController() { }

        public event Action OnStoreConnected;
        public event Action<StoreConnectionFailureDescription> OnStoreDisconnected;
        public event Action<List<Product>> OnProductsFetched;
        public event Action<ProductFetchFailed> OnProductsFetchFailed;
        public event Action<Orders> OnPurchasesFetched;
        public event Action<PurchasesFetchFailureDescription> OnPurchasesFetchFailed;
        public event Action<PendingOrder> OnPurchasePending;
        public event Action<Order> OnPurchaseConfirmed;
        public event Action<FailedOrder> OnPurchaseFailed;
        public event Action<DeferredOrder> OnPurchaseDeferred;

        /// <summary>Not the Apple App Store here, so there is no Apple service.</summary>
        public IAppleStoreExtendedPurchaseService AppleStoreExtendedPurchaseService => null;

        public Task Connect()
        {
            Engine.Post(() => OnStoreConnected?.Invoke());
            return Task.CompletedTask;
        }

        public void FetchProducts(List<ProductDefinition> definitions)
        {
            var fetched = new List<Product>();
            foreach (ProductDefinition definition in definitions)
            {
                Product product = GetProductById(definition.id);
                if (product == null)
                {
                    product = new Product(definition) { availableToPurchase = true };
                    products.Add(product);
                }
                fetched.Add(product);
            }
            Engine.Post(() => OnProductsFetched?.Invoke(fetched));
        }

        public ReadOnlyObservableCollection<Product> GetProducts() => new ReadOnlyObservableCollection<Product>(products);

        public Product GetProductById(string productId)
        {
            foreach (Product product in products)
                if (product.definition.id == productId) return product;
            return null;
        }

        public void ProcessPendingOrdersOnPurchasesFetched(bool shouldProcess) => processPendingOnFetch = shouldProcess;

        public void FetchPurchases()
        {
            var orders = new Orders(pending.ToArray());
            Engine.Post(() =>
            {
                if (processPendingOnFetch)
                    foreach (PendingOrder order in orders.PendingOrders) OnPurchasePending?.Invoke(order);
                OnPurchasesFetched?.Invoke(orders);
            });
        }

        public void PurchaseProduct(Product product)
        {
            var cart = new Cart(product);
            if (StoreTestHooks.NextPurchaseSucceeds)
            {
                StoreTestHooks.NextPurchaseSucceeds = false;
                var order = new PendingOrder(cart, new OrderInfo(Guid.NewGuid().ToString("N"), "{}"));
                pending.Add(order);
                Engine.Post(() => OnPurchasePending?.Invoke(order));
                return;
            }
            var failed = new FailedOrder(cart, new OrderInfo(null, null), PurchaseFailureReason.PurchasingUnavailable, Unavailable);
            Engine.Post(() => OnPurchaseFailed?.Invoke(failed));
        }

        public void ConfirmPurchase(PendingOrder order)
        {
            if (!pending.Remove(order)) return;
            var confirmed = new ConfirmedOrder(order.CartOrdered, order.Info);
            Engine.Post(() => OnPurchaseConfirmed?.Invoke(confirmed));
        }

        public void RestoreTransactions(Action<bool, string> callback) => Engine.Post(() => callback?.Invoke(false, Unavailable));
    }
}
