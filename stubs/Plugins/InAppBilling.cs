// Stand-in for Plugin.InAppBilling (not served here). Billing is not rebuilt: the stand-in store is
// reachable and answers unpaid. It sells nothing (a purchase ends with none made) and holds no
// purchases, unless a test's own call puts one in Purchases.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling.Abstractions
{
    public enum ItemType
    {
        InAppPurchase,
        Subscription
    }

    public enum PurchaseState
    {
        Purchased,
        Canceled
    }

    public enum PurchaseError
    {
        UserCancelled,
        AlreadyOwned
    }

    public class InAppBillingProduct
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProductId { get; set; }
        public string LocalizedPrice { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public DateTime TransactionDateUtc { get; set; }
        public PurchaseState State { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error) : base(error.ToString())
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync(ItemType itemType = ItemType.InAppPurchase);
        Task DisconnectAsync();
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload);
        Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken);
        Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, ItemType itemType, string payload);
    }
}

namespace Plugin.InAppBilling
{
    using Plugin.InAppBilling.Abstractions;

    public static class CrossInAppBilling
    {
        /// <summary>
        /// The account's purchases; empty unless a test adds one.
        /// </summary>
        public static readonly List<InAppBillingPurchase> Purchases = new List<InAppBillingPurchase>();

        public static IInAppBilling Current { get; } = new UnpaidStore();

        public static void Dispose()
        {
        }
    }

    public static class InAppBillingImplementation
    {
        public static void HandleActivityResult(int requestCode, global::Android.App.Result resultCode, global::Android.Content.Intent data)
        {
        }
    }

    class UnpaidStore : IInAppBilling
    {
        public Task<bool> ConnectAsync(ItemType itemType = ItemType.InAppPurchase)
        {
            // Reports success without reaching any billing service in this stub, unlike the
            // plugin, which connects to the store.
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            return Task.CompletedTask;
        }

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
        {
            // Gives no products for any ids in this stub, whereas the plugin asks the store for
            // the listed ones.
            return Task.FromResult(Enumerable.Empty<InAppBillingProduct>());
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            return Task.FromResult<IEnumerable<InAppBillingPurchase>>(CrossInAppBilling.Purchases.ToList());
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload)
        {
            // Ends with null at once in this stub and shows no purchase flow, whereas the plugin
            // opens the store's purchase screen.
            return Task.FromResult<InAppBillingPurchase>(null);
        }

        public Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken)
        {
            InAppBillingPurchase purchase = CrossInAppBilling.Purchases.FirstOrDefault(p => p.ProductId == productId && p.PurchaseToken == purchaseToken);
            CrossInAppBilling.Purchases.Remove(purchase);
            return Task.FromResult(purchase);
        }

        public Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, ItemType itemType, string payload)
        {
            InAppBillingPurchase purchase = CrossInAppBilling.Purchases.FirstOrDefault(p => p.ProductId == productId);
            CrossInAppBilling.Purchases.Remove(purchase);
            return Task.FromResult(purchase);
        }
    }
}
