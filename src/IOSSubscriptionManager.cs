/*
 * Sells the same three subscription products through Unity IAP and keeps a locally stored
 * encrypted account code in step with the store's receipts. Start initializes the store and wires
 * the purchase buttons, but the restore button runs a receipt check rather than a transaction
 * restore. That check reads each product's receipt expiry. When that date is later than the expiry
 * held in the account code, it rewrites the code with the new date and plan. Completed purchases
 * write a new account code with a locally computed expiry.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using System;
using System.Linq;
using UnityEngine.UI;
using TMPro;

public class IOSSubscriptionManager : MonoBehaviour, IStoreListener
{
    /// <summary>
    /// Static, so the handles set by OnInitialized are shared by all instances of this class;
    /// IsInitialized needs both.
    /// </summary>
    private static IStoreController storeController;
    private static IExtensionProvider storeExtensionProvider;

    public const string PRODUCT_ID_MONTHLY = "com.fenvotor.audiocue3.monthly";
    public const string PRODUCT_ID_6MONTHLY = "com.fenvotor.audiocue3.6monthly";
    public const string PRODUCT_ID_YEARLY = "com.fenvotor.audiocue3.yearly";

    public Button monthlyButton;
    public Button sixMonthlyButton;
    public Button yearlyButton;
    public Button restoreButton;

    FileSystemManager fileSystemManager;

    void Start()
    {
        // Cached here for ProcessPurchase; the receipt sync looks the manager up again on each use
        // instead.
        fileSystemManager = FindObjectOfType<FileSystemManager>();
        InitializeIAP();

        if (monthlyButton != null)
            monthlyButton.onClick.AddListener(() => BuySubscription(PRODUCT_ID_MONTHLY));
        if (sixMonthlyButton != null)
            sixMonthlyButton.onClick.AddListener(() => BuySubscription(PRODUCT_ID_6MONTHLY));
        if (yearlyButton != null)
            yearlyButton.onClick.AddListener(() => BuySubscription(PRODUCT_ID_YEARLY));

        if (restoreButton != null)
            restoreButton.onClick.AddListener(CheckSubscriptionStatus);
    }

    /// <summary>
    /// Registers the three IDs as subscriptions with this object as the listener, so the store's
    /// callbacks arrive here; a call after a successful initialization only logs.
    /// </summary>
    private void InitializeIAP()
    {
        if (IsInitialized())
        {
            Debug.Log("Unity IAP is already initialized.");
            return;
        }

        ConfigurationBuilder builder = ConfigurationBuilder.Instance(
            StandardPurchasingModule.Instance()
        );

        builder.AddProduct(PRODUCT_ID_MONTHLY, ProductType.Subscription);
        builder.AddProduct(PRODUCT_ID_6MONTHLY, ProductType.Subscription);
        builder.AddProduct(PRODUCT_ID_YEARLY, ProductType.Subscription);

        UnityPurchasing.Initialize(this, builder);
    }

    /// <summary>
    /// When the store is not ready the request is logged and dropped, and nothing restarts
    /// initialization here.
    /// </summary>
    public void BuySubscription(string productId)
    {
        if (!IsInitialized())
        {
            Debug.LogError("Unity IAP is not initialized. Cannot process purchase.");
            return;
        }

        Product product = storeController.products.WithID(productId);

        if (product != null && product.availableToPurchase)
        {
            Debug.Log("Attempting to purchase product: " + productId);
            storeController.InitiatePurchase(product);
        }
        else
        {
            Debug.LogError("Product " + productId + " is not available for purchase.");
        }
    }

    /// <summary>
    /// Runs the sync for monthly, six-month and yearly in that order, and each call reloads the
    /// settings. Example: with a stored expiry at day 0, monthly at day 20 and yearly at day 300,
    /// monthly is saved first and yearly then overwrites it, leaving the latest date and its plan
    /// type.
    /// </summary>
    private void CheckSubscriptionStatus()
    {
        if (!IsInitialized())
        {
            Debug.LogError("Unity IAP is not initialized. Cannot check subscription status.");
            return;
        }

        Product monthlyProduct = storeController.products.WithID(PRODUCT_ID_MONTHLY);
        Product sixMonthlyProduct = storeController.products.WithID(PRODUCT_ID_6MONTHLY);
        Product yearlyProduct = storeController.products.WithID(PRODUCT_ID_YEARLY);

        DebugSubscriptionStatus(monthlyProduct, "Monthly");
        DebugSubscriptionStatus(sixMonthlyProduct, "6-Monthly");
        DebugSubscriptionStatus(yearlyProduct, "Yearly");
    }

    /// <summary>
    /// Any product with a receipt gets its expiry parsed, even an expired one; a missing product or
    /// receipt only logs a warning.
    /// </summary>
    private void DebugSubscriptionStatus(Product product, string subscriptionName)
    {
        if (product != null && product.receipt != null)
        {
            try
            {
                SubscriptionManager manager = new SubscriptionManager(product, null);
                SubscriptionInfo info = manager.getSubscriptionInfo();
                DateTime expireDate = info.getExpireDate();
                Debug.Log($"{subscriptionName} Subscription Expiration Date from Apple: {expireDate}");

                // Settings are loaded fresh here rather than taken from the cached field, which
                // lets successive calls see each other's saves.
                UserSettings settings = FindObjectOfType<FileSystemManager>().LoadSettings();
                string code = settings.accountCode;
                string[] decodedAccount = FindObjectOfType<FileSystemManager>().Decrypt(code).Split('|');

                if (decodedAccount.Length >= 3)
                {
                    // Index 2 holds the Unix-seconds expiry written by ProcessPurchase.
                    long rawExpiry = long.Parse(decodedAccount[2]);
                    DateTime storedExpiryDate = DateTimeOffset.FromUnixTimeSeconds(rawExpiry).UtcDateTime;

                    string subscriptionType = GetSubscriptionType(product.definition.id);

                    // Only a later store date is written; an equal or earlier one leaves the
                    // account untouched, so this path never moves the stored expiry backwards.
                    if (expireDate > storedExpiryDate)
                    {
                        // Keeps fields 0 and 1 unchanged and replaces the expiry and plan type,
                        // preserving the four-field layout that ProcessPurchase writes.
                        string updatedAccountDetails = $"{decodedAccount[0]}|{decodedAccount[1]}|{new DateTimeOffset(expireDate).ToUnixTimeSeconds()}|{subscriptionType}";
                        string encryptedCode = FindObjectOfType<FileSystemManager>().Encrypt(updatedAccountDetails);

                        settings.accountCode = encryptedCode;
                        FindObjectOfType<FileSystemManager>().SaveSettings(settings);

                        Debug.Log("Subscription expiry and type updated and saved.");
                    }
                    else
                    {
                        Debug.Log("Stored expiry date is up-to-date.");
                    }
                }
                else
                {
                    Debug.LogError("Decrypted account details have an invalid format.");
                }
            }
            catch (Exception ex)
            {
                // Covers anything thrown in the block, including receipt parsing and long.Parse,
                // so one failing product does not stop the checks for the others.
                Debug.LogError($"Failed to parse subscription info for {subscriptionName} subscription: {ex.Message}");
            }
        }
        else
        {
            Debug.LogWarning($"{subscriptionName} subscription is NOT active.");
        }
    }

    private bool IsInitialized()
    {
        return storeController != null && storeExtensionProvider != null;
    }

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        Debug.Log("Unity IAP initialized successfully.");
        storeController = controller;
        storeExtensionProvider = extensions;
    }

    public void OnInitializeFailed(InitializationFailureReason error)
    {
        Debug.LogError($"Unity IAP initialization failed: {error}");
    }

    /// <summary>
    /// Called by Unity IAP for each completed purchase. The expiry is computed from the product ID,
    /// not read from the receipt, and both branches return Complete, so the transaction is finished
    /// even with an empty receipt.
    /// </summary>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args)
    {
        Debug.Log("Purchase completed: " + args.purchasedProduct.definition.id);

        if (!string.IsNullOrEmpty(args.purchasedProduct.receipt))
        {
            Debug.Log("Receipt is valid, processing subscription...");

            DateTime expiryDate = CalculateExpiryDate(args.purchasedProduct.definition.id);
            long unixTimestamp = new DateTimeOffset(expiryDate).ToUnixTimeSeconds(); // Convert to UTC Unix timestamp

            string subscriptionType = GetSubscriptionType(args.purchasedProduct.definition.id);
            // Four pipe-separated fields; the expiry at index 2 is what the receipt sync later
            // compares against.
            string extendedDetails = $"{fileSystemManager.hwid}|dummyCode|{unixTimestamp}|{subscriptionType}";
            string encryptedAccount = fileSystemManager.Encrypt(extendedDetails);
            fileSystemManager.AccountUpdate(encryptedAccount);

            Debug.Log($"Subscription updated with expiry date: {expiryDate} and type: {subscriptionType}");
        }
        else
        {
            Debug.LogError("Receipt is empty or null. Cannot process subscription.");
        }

        return PurchaseProcessingResult.Complete;
    }

    private string GetSubscriptionType(string productId)
    {
        if (productId == PRODUCT_ID_MONTHLY) return "monthly";
        if (productId == PRODUCT_ID_6MONTHLY) return "6-monthly";
        if (productId == PRODUCT_ID_YEARLY) return "yearly";
        return "unknown";
    }
    public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
    {
        Debug.LogError($"Purchase failed for product {product.definition.id}: {failureReason}");
    }

    /// <summary>
    /// Example: a yearly purchase gives UtcNow plus one year, and an unrecognised ID gives the
    /// current time, which any later comparison treats as already expired.
    /// </summary>
    private DateTime CalculateExpiryDate(string productId)
    {
        if (productId == PRODUCT_ID_MONTHLY)
        {
            return DateTime.UtcNow.AddMonths(1);
        }
        else if (productId == PRODUCT_ID_6MONTHLY)
        {
            return DateTime.UtcNow.AddMonths(6);
        }
        else if (productId == PRODUCT_ID_YEARLY)
        {
            return DateTime.UtcNow.AddYears(1);
        }
        return DateTime.UtcNow;
    }

    /// <summary>
    /// Asks the Apple extension to restore transactions and logs only the boolean result; this
    /// callback does not update the account code.
    /// </summary>
    public void RestorePurchases()
    {
        if (!IsInitialized())
        {
            Debug.LogError("Unity IAP is not initialized. Cannot restore purchases.");
            return;
        }

        Debug.Log("Restoring purchases...");

        storeExtensionProvider.GetExtension<IAppleExtensions>().RestoreTransactions((bool result) =>
        {
            Debug.Log($"Restore purchases completed: {result}");
        });
    }

    /// <summary>
    /// This overload discards the message and forwards to the single-argument handler.
    /// </summary>
    public void OnInitializeFailed(InitializationFailureReason error, string message)
    {
        OnInitializeFailed(error);
    }
}
