// Stand-in for Unity IAP 5 products, orders and failure descriptions (UnityEngine.Purchasing), written from the game's calls.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable, NonConsumable }

    public enum PurchaseFailureReason { PurchasingUnavailable, UserCancelled }

    public class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type)
        {
            // The type argument is dropped, unlike Unity IAP, whose definition keeps it as its
            // type property.
            this.id = id;
        }

        public string id { get; }
        /// <summary>
        /// Always the plain id here; Unity IAP lets a definition carry a separate store-specific
        /// id.
        /// </summary>
        public string storeSpecificId => id;
    }

    public class ProductMetadata
    {
        /// <summary>
        /// Always empty here, where Unity IAP fills it with the store's formatted price.
        /// </summary>
        public string localizedPriceString { get; } = string.Empty;
    }

    public class Product
    {
        internal Product(ProductDefinition definition)
        {
            this.definition = definition;
        }

        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; } = new ProductMetadata();
        public bool availableToPurchase { get; internal set; }
    }

    public class CartItem
    {
        internal CartItem(Product product)
        {
            Product = product;
        }

        public Product Product { get; }
    }

    public interface ICart
    {
        IReadOnlyList<CartItem> Items();
    }

    internal sealed class Cart : ICart
    {
        readonly List<CartItem> items;

        internal Cart(Product product)
        {
            items = new List<CartItem> { new CartItem(product) };
        }

        public IReadOnlyList<CartItem> Items() => items;
    }

    public interface IAppleOrderInfo
    {
        string jwsRepresentation { get; }
    }

    public interface IOrderInfo
    {
        string TransactionID { get; }
        string Receipt { get; }
        IAppleOrderInfo Apple { get; }
    }

    internal sealed class OrderInfo : IOrderInfo
    {
        internal OrderInfo(string transactionId, string receipt)
        {
            TransactionID = transactionId;
            Receipt = receipt;
        }

        public string TransactionID { get; }
        public string Receipt { get; }
        public IAppleOrderInfo Apple => null;
    }

    public abstract class Order
    {
        protected Order(ICart cart, IOrderInfo info)
        {
            CartOrdered = cart;
            Info = info;
        }

        public ICart CartOrdered { get; }
        public IOrderInfo Info { get; }
    }

    public class PendingOrder : Order
    {
        internal PendingOrder(ICart cart, IOrderInfo info) : base(cart, info) { }
    }

    public class ConfirmedOrder : Order
    {
        internal ConfirmedOrder(ICart cart, IOrderInfo info) : base(cart, info) { }
    }

    public class DeferredOrder : Order
    {
        internal DeferredOrder(ICart cart, IOrderInfo info) : base(cart, info) { }
    }

    public class FailedOrder : Order
    {
        internal FailedOrder(ICart cart, IOrderInfo info, PurchaseFailureReason reason, string details) : base(cart, info)
        {
            FailureReason = reason;
            Details = details;
        }

        public PurchaseFailureReason FailureReason { get; }
        public string Details { get; }
    }

    public class Orders
    {
        internal Orders(IReadOnlyList<PendingOrder> pending)
        {
            PendingOrders = pending;
        }

        public IReadOnlyList<PendingOrder> PendingOrders { get; }
        public IReadOnlyList<ConfirmedOrder> ConfirmedOrders { get; } = new ConfirmedOrder[0];
        public IReadOnlyList<DeferredOrder> DeferredOrders { get; } = new DeferredOrder[0];
    }

    public class StoreConnectionFailureDescription
    {
        public string Message { get; }
    }

    public class PurchasesFetchFailureDescription
    {
        public string Message { get; }
    }

    public class ProductFetchFailed
    {
        public string FailureReason { get; }
        public IEnumerable<ProductDefinition> FailedFetchProducts { get; }
    }

    public interface IAppleStoreExtendedPurchaseService
    {
        void SetRefreshAppReceipt(bool refreshAppReceipt);
    }
}
