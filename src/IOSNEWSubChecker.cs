/*
 * Sells three subscription products through Unity IAP and reconciles them with a locally stored
 * encrypted account code. Start kicks off store initialization and reads the decrypted account
 * string, whose third pipe-separated field is a Unix-seconds expiry. If that expiry has passed, it
 * polls once a second until the store is ready and then checks receipts. Receipt checks show an
 * active-plan message, hide the restore button and grey out shorter plans. A completed purchase
 * writes a fresh account code and re-runs the check, and a successful restore reloads the scene.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using System;
using System.Collections;
using UnityEngine.UI;
using TMPro;

public class IOSNEWSubChecker : MonoBehaviour, IStoreListener
{
    /// <summary>
    /// Static, so the handles set by OnInitialized are shared by every instance of this class and
    /// persist across the scene reload that RestorePurchases triggers; IsInitialized needs both to
    /// be non-null.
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
    public TextMeshProUGUI subsMessage;
    public GameObject normalPricesBox;

    FileSystemManager fileSystemManager;
    private bool hasCheckedSubscription = false;

    void Start()
    {
        // Initialization is asynchronous and its result arrives later in OnInitialized, which is
        // why the expiry path below goes through the polling coroutine instead of calling
        // CheckSubscriptionStatus directly.
        InitializeIAP();
        fileSystemManager = FindObjectOfType<FileSystemManager>();

        string code = fileSystemManager.LoadSettings().accountCode;
        // ProcessPurchase writes this string as four pipe-separated fields (hwid, a fixed second
        // field, expiry in Unix seconds, plan type), so index 2 is the expiry.
        string[] accountAttributes = fileSystemManager.Decrypt(code).Split('|');

        // With fewer than three fields neither branch runs, so the restore button stays visible
        // and no store check starts.
        if (accountAttributes.Length >= 3)
        {
            long rawExpiry = long.Parse(accountAttributes[2]);
            DateTime expiryDate = DateTimeOffset.FromUnixTimeSeconds(rawExpiry).UtcDateTime;

            // Example: a stored expiry one hour in the past sends control to the polling check,
            // while one still in the future hides the restore button and treats the local record
            // as an active plan.
            if (DateTime.UtcNow > expiryDate && !hasCheckedSubscription)
            {
                StartCoroutine(StartSubsCheck());
            }
            else
            {
                restoreButton.gameObject.SetActive(false);
            }
        }

        // Each button gets BuySubscription with its fixed product ID; a null button reference is
        // skipped.
        if (monthlyButton != null)
            monthlyButton.onClick.AddListener(() => BuySubscription(PRODUCT_ID_MONTHLY));
        if (sixMonthlyButton != null)
            sixMonthlyButton.onClick.AddListener(() => BuySubscription(PRODUCT_ID_6MONTHLY));
        if (yearlyButton != null)
            yearlyButton.onClick.AddListener(() => BuySubscription(PRODUCT_ID_YEARLY));
        if (restoreButton != null)
            restoreButton.onClick.AddListener(RestorePurchases);
    }

    /// <summary>
    /// Waits a second, then either runs the check or starts a fresh copy of itself, so it retries
    /// once per second until OnInitialized has stored both handles.
    /// </summary>
    private IEnumerator StartSubsCheck()
    {
        yield return new WaitForSeconds(1f);
        if (IsInitialized())
        {
            CheckSubscriptionStatus();
            hasCheckedSubscription = true;
        }
        else
        {
            StartCoroutine(StartSubsCheck());
        }
    }

    /// <summary>
    /// Registers the three IDs as subscriptions and passes this object to Unity IAP as the
    /// listener, so OnInitialized, ProcessPurchase and the failure callbacks are delivered here.
    /// Returns early when the static handles are already set.
    /// </summary>
    private void InitializeIAP()
    {
        if (IsInitialized()) return;

        ConfigurationBuilder builder = ConfigurationBuilder.Instance(
            StandardPurchasingModule.Instance()
        );

        builder.AddProduct(PRODUCT_ID_MONTHLY, ProductType.Subscription);
        builder.AddProduct(PRODUCT_ID_6MONTHLY, ProductType.Subscription);
        builder.AddProduct(PRODUCT_ID_YEARLY, ProductType.Subscription);

        UnityPurchasing.Initialize(this, builder);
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
    /// When the store is not ready this only restarts initialization and returns; the tap is not
    /// queued, so the user must press again.
    /// </summary>
    public void BuySubscription(string productId)
    {
        if (!IsInitialized())
        {
            Debug.LogError("IAP not initialized yet.");
            InitializeIAP();
            return;
        }

        Product product = storeController.products.WithID(productId);
        Debug.Log("Attempting to purchase: " + productId);

        // A product missing from the collection and one the store marks unavailable both end in
        // the error log.
        if (product != null && product.availableToPurchase)
        {
            storeController.InitiatePurchase(product);
        }
        else
        {
            Debug.LogError("Product " + productId + " is not available.");
        }
    }

    /// <summary>
    /// Checks the plans in the order monthly, six-month, yearly, and each active one overwrites the
    /// message, so the text ends up describing the longest active plan.
    /// </summary>
    public void CheckSubscriptionStatus()
    {
        if (IsInitialized())
        {
            bool monthlyActive = CheckProductSubscription(PRODUCT_ID_MONTHLY, "Monthly");
            bool sixMonthlyActive = CheckProductSubscription(PRODUCT_ID_6MONTHLY, "6-Monthly");
            bool yearlyActive = CheckProductSubscription(PRODUCT_ID_YEARLY, "Yearly");

            // Greys out plans shorter than the longest active one: an active yearly plan disables
            // monthly and six-month, and an active six-month plan disables only monthly. Buttons
            // are never re-enabled here.
            if (yearlyActive)
            {
                SetButtonState(false, monthlyButton);
                SetButtonState(false, sixMonthlyButton);
            }
            else if (sixMonthlyActive)
            {
                SetButtonState(false, monthlyButton);
            }

            return;
        }

        Debug.LogWarning("IAP is not initialized.");
    }

    private void RestorePurchases()
    {
        if (IsInitialized())
        {
            Debug.Log("Restoring purchases...");

            // RestoreTransactions is the Apple-specific extension, and its callback runs later
            // with true or false.
            storeExtensionProvider
                .GetExtension<IAppleExtensions>()
                .RestoreTransactions((bool result) =>
                {
                    if (result)
                    {
                        Debug.Log("Successfully restored purchases.");
                        // After the UI refresh, reloading the active scene reruns Start on fresh
                        // objects so the stored account code is read again; the static store
                        // handles carry over, so the new instance sees the store as initialized.
                        CheckSubscriptionStatus();

                        string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                        UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);

                        return;
                    }

                    Debug.LogError("Failed to restore purchases.");
                });

            return;
        }

        Debug.LogError("IAP is not initialized.");
    }

    /// <summary>
    /// Reads the expiry from the product's receipt through SubscriptionManager and compares it with
    /// the current UTC time. Only an active plan changes the UI, hiding the restore button and
    /// showing the expiry message.
    /// </summary>
    private bool CheckProductSubscription(string productId, string subscriptionName)
    {
        Product product = storeController.products.WithID(productId);

        if (product != null && product.receipt != null)
        {
            SubscriptionManager manager = new SubscriptionManager(product, null);
            SubscriptionInfo info = manager.getSubscriptionInfo();
            DateTime expireDate = info.getExpireDate();

            if (expireDate > DateTime.UtcNow)
            {
                Debug.Log($"{subscriptionName} subscription is active and expires on {expireDate}");
                restoreButton.gameObject.SetActive(false);
                subsMessage.gameObject.SetActive(true);
                subsMessage.text = $"{subscriptionName} subscription is active and expires on {expireDate}";
                return true;
            }
        }

        Debug.Log($"{subscriptionName} subscription is NOT ACTIVE");
        return false;
    }

    private void SetButtonState(bool isActive, Button button)
    {
        if (button != null)
        {
            button.interactable = isActive;
            // Assumes the button has a TMP_Text child; grey marks a disabled plan and white an
            // enabled one.
            button.GetComponentInChildren<TMP_Text>().color = isActive ? Color.white : Color.gray;
        }
    }

    /// <summary>
    /// Called by Unity IAP for each completed purchase. The expiry stored locally is computed from
    /// the product ID rather than read from the receipt, and both branches return Complete, so the
    /// transaction is finished even when the receipt is empty.
    /// </summary>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args)
    {
        Debug.Log("Purchase completed: " + args.purchasedProduct.definition.id);

        if (!string.IsNullOrEmpty(args.purchasedProduct.receipt))
        {
            Debug.Log("Receipt is valid, processing subscription...");

            DateTime expiryDate = CalculateExpiryDate(args.purchasedProduct.definition.id);
            // expiryDate comes from DateTime.UtcNow, so the stored seconds are UTC; for example, a
            // six-month purchase stores now plus six months.
            long unixTimestamp = new DateTimeOffset(expiryDate).ToUnixTimeSeconds();

            string subscriptionType = GetSubscriptionType(args.purchasedProduct.definition.id);
            // Uses the same pipe layout that Start parses, keeping the expiry at index 2 and the
            // plan name at index 3.
            string extendedDetails = $"{fileSystemManager.hwid}|dummyCode|{unixTimestamp}|{subscriptionType}";
            string encryptedAccount = fileSystemManager.Encrypt(extendedDetails);
            fileSystemManager.AccountUpdate(encryptedAccount);

            Debug.Log($"Subscription updated with expiry date: {expiryDate} and type: {subscriptionType}");
            // Re-runs the receipt check so the message and button states reflect the new purchase.
            StartCoroutine(StartSubsCheck());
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

    /// <summary>
    /// An unknown ID falls through to the current time, which gives an expiry that has already
    /// passed by the next check.
    /// </summary>
    private DateTime CalculateExpiryDate(string productId)
    {
        if (productId == PRODUCT_ID_MONTHLY) return DateTime.UtcNow.AddMonths(1);
        if (productId == PRODUCT_ID_6MONTHLY) return DateTime.UtcNow.AddMonths(6);
        if (productId == PRODUCT_ID_YEARLY) return DateTime.UtcNow.AddYears(1);
        return DateTime.UtcNow;
    }

    public void OpenSubscriptionManagementPage()
    {
        Application.OpenURL("https://apps.apple.com/account/subscriptions");
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
    {
    }

    /// <summary>
    /// This overload discards the message and forwards to the single-argument handler.
    /// </summary>
    public void OnInitializeFailed(InitializationFailureReason error, string message)
    {
        OnInitializeFailed(error);
    }
}
