/*
 * Tests the two in-app purchase listeners against the host's purchasing module. Purchases and
 * restores that the store refuses must leave settings.json exactly as it was. A purchase the test
 * marks as paid must store an encrypted four-field code. Start clears both listeners' static store
 * fields by reflection before each run, so each test begins store initialization as a new process
 * would.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine.Purchasing;
using Xunit;

public class StoreTests
{
    /// <summary>
    /// The product ids are read from IOSNEWSubChecker, so the expected log lines stay in step with
    /// the ids the buttons buy.
    /// </summary>
    const string Monthly = IOSNEWSubChecker.PRODUCT_ID_MONTHLY, SixMonthly = IOSNEWSubChecker.PRODUCT_ID_6MONTHLY;

    /// <summary>
    /// Boots the host as a fresh app start: the store controllers both listeners keep in static
    /// fields start empty, as in a new process (a run earlier in this process would have set them).
    /// </summary>
    static HostRun Start()
    {
        // Both private static fields of both types are set to null; if a field were renamed,
        // GetField would return null and the SetValue call would throw.
        foreach (Type t in new[] { typeof(IOSNEWSubChecker), typeof(IOSSubscriptionManager) })
            foreach (string f in new[] { "storeController", "storeExtensionProvider" })
                t.GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        var run = new HostRun();
        // The second listener is added by command after the host has started.
        run.Do("add IOSSubscriptionManager");
        return run;
    }

    static string Settings(HostRun run) => File.ReadAllText(run.File("Playlists", "settings.json"));

    [Fact]
    public void BuyingIsRefusedAndNothingIsSaved()
    {
        using var run = Start();
        Assert.Contains("Unity IAP initialized successfully.", run.Lines);
        // The yearly status line appears within 1.2 seconds of host time, so the wait comes before
        // the settings snapshot is taken.
        Assert.Contains("Yearly subscription is NOT ACTIVE", run.Do("wait 1.2"));
        string before = Settings(run);

        var lines = run.Do("click IOSNEWSubChecker/monthlyButton", "click IOSNEWSubChecker/sixMonthlyButton",
            "click IOSNEWSubChecker/yearlyButton", "click IOSSubscriptionManager/sixMonthlyButton");

        // The checker's buttons log a declined purchase, while the manager's button reports a
        // PaymentDeclined failure; both wordings are matched.
        Assert.Contains("[store] purchase of " + Monthly + " declined", lines);
        Assert.Contains("[store] purchase of " + IOSNEWSubChecker.PRODUCT_ID_YEARLY + " declined", lines);
        Assert.Contains("[error] Purchase failed for product " + SixMonthly + ": PaymentDeclined", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("Purchase completed"));
        // Comparing the whole file text shows that no declined purchase wrote anything.
        Assert.Equal(before, Settings(run));
        Assert.Equal("free", run.Find<FileSystemManager>().accountType);
    }

    [Fact]
    public void RestoreIsRefusedAndSettingsStay()
    {
        using var run = Start();
        string before = Settings(run);

        var lines = run.Do("click IOSNEWSubChecker/restoreButton", "call IOSSubscriptionManager.RestorePurchases",
            "click IOSSubscriptionManager/restoreButton");

        Assert.Contains("[error] Failed to restore purchases.", lines);
        Assert.Contains("Restore purchases completed: False", lines);
        Assert.Contains("[warning] Monthly subscription is NOT active.", lines);
        Assert.Equal(before, Settings(run));
    }

    [Fact]
    public void PaidByTheTestSavesAFourFieldCodeWithThePeriod()
    {
        using var run = Start();
        var fsm = run.Find<FileSystemManager>();
        // From here on, the purchasing module answers each purchase as paid.
        StandardPurchasingModule.TestOnlyAnswerPaid = true;

        // Each tuple holds the button, the product id, the type text stored in the fourth field
        // and the term in months.
        foreach (var (button, id, type, months) in new[] {
            ("IOSNEWSubChecker/sixMonthlyButton", SixMonthly, "6-monthly", 6),
            ("IOSSubscriptionManager/yearlyButton", IOSNEWSubChecker.PRODUCT_ID_YEARLY, "yearly", 12) })
        {
            Assert.Contains("Purchase completed: " + id, run.Do("click " + button));

            var settings = fsm.LoadSettings();
            // The code decrypts to a device id, a second field, the expiry in seconds and the
            // type, separated by bars.
            string[] parts = fsm.Decrypt(settings.accountCode).Split('|');
            Assert.Equal(4, parts.Length);
            Assert.Equal(fsm.hwid, parts[0]);
            Assert.Equal(type, parts[3]);
            var expiry = DateTimeOffset.FromUnixTimeSeconds(long.Parse(parts[2])).UtcDateTime;
            // The expiry must lie in the five minutes before now plus the term; a 6-month purchase
            // made now lands between six months less five minutes and six months ahead.
            Assert.InRange(expiry, DateTime.UtcNow.AddMonths(months).AddMinutes(-5), DateTime.UtcNow.AddMonths(months));
            // Stored without a server signature, the code is a free account (FileSystemManager's rule).
            Assert.Equal("free", fsm.accountType);
        }

        // Both readers take the expiry from the third field of the saved code.
        Assert.Contains("6-Monthly subscription is active", string.Join("\n", run.Do("wait 1.2")));
        // Restoring after the purchases must read the saved expiry without a parse failure.
        Assert.DoesNotContain(run.Do("click IOSSubscriptionManager/restoreButton"), l => l.Contains("Failed to parse"));
    }
}
