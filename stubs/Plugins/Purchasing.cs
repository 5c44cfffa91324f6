// Stands in for Unity In-App Purchasing (UnityEngine.Purchasing): a store that initialises with the
// products asked for and answers unpaid. Purchases fail, restores report failure, no product has a
// receipt. Only a test's own call to StandardPurchasingModule.TestOnlyAnswerPaid makes purchases succeed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    /// <summary>
    /// Only Subscription is defined here, while Unity IAP's ProductType also has Consumable and
    /// NonConsumable.
    /// </summary>
    public enum ProductType
    {
        Subscription
    }

    public enum PurchaseProcessingResult
    {
        Complete
    }

    public enum PurchaseFailureReason
    {
        PaymentDeclined
    }

    public enum InitializationFailureReason
    {
        PurchasingUnavailable
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        void OnInitializeFailed(InitializationFailureReason error, string message);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args);
        void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
    }

    public interface IStoreExtension
    {
    }

    public interface IAppleExtensions : IStoreExtension
    {
        void RestoreTransactions(Action<bool> callback);
    }

    public interface IExtensionProvider
    {
        T GetExtension<T>() where T : IStoreExtension;
    }

    public class ProductDefinition
    {
        public string id { get; internal set; }
        public ProductType type { get; internal set; }
    }

    public class Product
    {
        public ProductDefinition definition { get; internal set; }
        public bool availableToPurchase { get; internal set; }
        internal string testReceipt;
        // Only a purchase made while a test has the store answer paid carries a receipt.
        public string receipt => StandardPurchasingModule.TestOnlyAnswerPaid ? testReceipt : null;
        internal bool hasReceipt => !string.IsNullOrEmpty(receipt);
        internal DateTime expires;
    }

    public class ProductCollection
    {
        internal readonly List<Product> all = new List<Product>();

        public Product WithID(string id) => all.FirstOrDefault(p => p.definition.id == id);
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct { get; internal set; }
    }

    public class StandardPurchasingModule
    {
        static bool paid;

        /// <summary>
        /// For tests only: when a test sets it, purchases succeed with a receipt. Nothing else sets it;
        /// a reset of the engine clears it.
        /// </summary>
        public static bool TestOnlyAnswerPaid
        {
            get => paid;
            set
            {
                Store.Hook();
                paid = value;
            }
        }

        public static StandardPurchasingModule Instance() => new StandardPurchasingModule();
    }

    public class ConfigurationBuilder
    {
        internal readonly ProductCollection products = new ProductCollection();

        public static ConfigurationBuilder Instance(StandardPurchasingModule module) => new ConfigurationBuilder();

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            products.all.Add(new Product
            {
                definition = new ProductDefinition { id = id, type = type },
                availableToPurchase = true
            });
            return this;
        }
    }

    public static class UnityPurchasing
    {
        /// <summary>
        /// The store answers on the next frame, as a real store answers later.
        /// </summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            Store store = new Store { listener = listener, products = builder.products };
            // Initialisation always succeeds here, whatever the products, whereas Unity IAP calls
            // OnInitializeFailed when purchasing is unavailable.
            Store.Later(() => listener.OnInitialized(store, store));
        }
    }

    internal class Store : IStoreController, IExtensionProvider, IAppleExtensions
    {
        static readonly List<Action> pending = new List<Action>();

        public IStoreListener listener;
        public ProductCollection products { get; set; }

        internal static void Hook()
        {
            Engine.FrameStart -= RunPending;
            Engine.FrameStart += RunPending;
            Engine.Resetting -= Reset;
            Engine.Resetting += Reset;
        }

        static void Reset()
        {
            pending.Clear();
            StandardPurchasingModule.TestOnlyAnswerPaid = false;
        }

        internal static void Later(Action action)
        {
            Hook();
            pending.Add(action);
        }

        static void RunPending()
        {
            Action[] due = pending.ToArray();
            pending.Clear();
            foreach (Action action in due)
                action();
        }

        public void InitiatePurchase(Product product)
        {
            if (!StandardPurchasingModule.TestOnlyAnswerPaid)
            {
                Engine.Output?.Invoke("[store] purchase of " + product.definition.id + " declined");
                Later(() => listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined));
                return;
            }

            string id = product.definition.id;
            // The expiry is guessed from the product id: six months, a year, or else a month.
            // Unity IAP's SubscriptionManager reads it from the store receipt instead.
            product.expires = id.Contains("6month") ? DateTime.UtcNow.AddMonths(6)
                : id.Contains("year") ? DateTime.UtcNow.AddYears(1) : DateTime.UtcNow.AddMonths(1);
            product.testReceipt = "{\"Store\":\"TestOnly\",\"Payload\":\"" + id + "\"}";
            Later(() => listener.ProcessPurchase(new PurchaseEventArgs { purchasedProduct = product }));
        }

        /// <summary>
        /// This returns the store itself, which implements only IAppleExtensions, so any other
        /// extension type throws InvalidCastException. Unity IAP instead gives the extension
        /// registered for the platform.
        /// </summary>
        public T GetExtension<T>() where T : IStoreExtension => (T)(object)this;

        public void RestoreTransactions(Action<bool> callback)
        {
            bool restored = products.all.Any(p => p.hasReceipt);
            Later(() => callback(restored));
        }
    }

    public class SubscriptionInfo
    {
        readonly DateTime expires;

        internal SubscriptionInfo(DateTime expires)
        {
            this.expires = expires;
        }

        public DateTime getExpireDate() => expires;
    }

    public class SubscriptionManager
    {
        readonly Product product;

        public SubscriptionManager(Product product, string introductoryPriceJson)
        {
            // The introductory price JSON is ignored here, while Unity IAP uses it for the
            // introductory price details of the subscription.
            this.product = product;
        }

        public SubscriptionInfo getSubscriptionInfo()
        {
            if (!product.hasReceipt)
                throw new InvalidOperationException("The product has no receipt.");
            return new SubscriptionInfo(product.expires);
        }
    }
}
