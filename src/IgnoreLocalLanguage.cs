/*
 * Before the first scene loads, sets the invariant culture on the current thread and as the
 * default for new threads, so number and date formatting and parsing ignore the device locale.
 */
using System.Globalization;
using System.Threading;
using UnityEngine;

internal static class IgnoreLocalLanguage
{
    // Run before the first scene loads
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void ForceInvariantCulture()
    {
        var inv = CultureInfo.InvariantCulture;

        Thread.CurrentThread.CurrentCulture   = inv;
        Thread.CurrentThread.CurrentUICulture = inv;

        CultureInfo.DefaultThreadCurrentCulture   = inv;
        CultureInfo.DefaultThreadCurrentUICulture = inv;

        Debug.Log("Culture forced to invariant: " + CultureInfo.CurrentCulture.Name);
    }
}
