using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// Reads and writes Playlists/settings.json and holds the account state. The account type comes
/// from the stored code alone: it must decrypt to four fields, any hwid in it must match this
/// device, its expiry must not have passed and the stored signature must verify; otherwise the
/// account is "free".
/// </summary>
public class FileSystemManager : MonoBehaviour
{
    private const string EncryptionKey = "YOUR-16-BYTE-KEY";
    // The licence server's RSA public key (XML). None is shipped, so no signature verifies.
    private const string ServerPublicKey = "";

    public TMP_FontAsset[] fonts;
    public string hwid;
    public string accountType;
    public TMP_Text accountDisplay;
    public AccountSettings accountSettings;

    private void Awake()
    {
        hwid = SystemInfo.deviceUniqueIdentifier;
    }

    private void Start()
    {
        StartCoroutine(ShowAccountState());
    }

    /// <summary>
    /// Waits one frame so every Start in the scene has run, AccountSettings' among them (it sets
    /// accountSettings), before the state is shown.
    /// </summary>
    private IEnumerator ShowAccountState()
    {
        yield return null;

        long expiry;
        SetAccountType(AccountTypeFromCode(LoadSettings(), out expiry));

        if (accountType != "free")
        {
            string expiryDateStr = DateTimeOffset.FromUnixTimeSeconds(expiry).UtcDateTime.ToString("dddd, MMMM dd, yyyy HH:mm");
            accountDisplay.text =
                $"SUBSCRIPTION\n" +
                $"<color=yellow>\uF8D9 {accountType}</color> \n" +
                $"<color=green>\uF017 {expiryDateStr}</color>";

            if (DailyGate.Instance != null) DailyGate.Instance.SetAccountIsFree(false);
        }
        else
        {
            accountDisplay.text = "<color=red>FREE ACCOUNT 1 hour daily</color>";

            if (DailyGate.Instance != null) DailyGate.Instance.SetAccountIsFree(true);
        }
    }

    private string SettingsPath()
    {
        return Path.Combine(Application.persistentDataPath, "Playlists", "settings.json");
    }

    public UserSettings LoadSettings()
    {
        string json = File.ReadAllText(SettingsPath());
        return JsonUtility.FromJson<UserSettings>(json);
    }

    public void SaveSettings(UserSettings settings)
    {
        string json = JsonUtility.ToJson(settings, true);
        File.WriteAllText(SettingsPath(), json);
    }

    public void UpdateMasterVolume(float volume)
    {
        UserSettings settings = LoadSettings();
        settings.masterVolume = volume;
        SaveSettings(settings);
    }

    public void UpdateAutoNext(bool isOn)
    {
        UserSettings settings = LoadSettings();
        settings.autoNext = isOn;
        SaveSettings(settings);
    }

    public void UpdateAutoPlay(bool isOn)
    {
        UserSettings settings = LoadSettings();
        settings.autoPlay = isOn;
        SaveSettings(settings);
    }

    public void UpdateAutoScroll(bool isOn)
    {
        UserSettings settings = LoadSettings();
        settings.autoScroll = isOn;
        SaveSettings(settings);
    }

    public void UpdateLyricsFont(int fontIndex)
    {
        UserSettings settings = LoadSettings();
        settings.FontIndex = fontIndex;
        SaveSettings(settings);
    }

    public void UpdateFontSize(float fontSize)
    {
        UserSettings settings = LoadSettings();
        settings.FontSize = fontSize;
        SaveSettings(settings);
    }

    public void UpdatePlayerColours(int theme)
    {
        UserSettings settings = LoadSettings();
        settings.Theme = theme;
        SaveSettings(settings);
    }

    /// <summary>
    /// An intro counter input's end-edit text: a whole number is stored, anything else leaves the
    /// stored value.
    /// </summary>
    public void UpdateIntroCounter(string count)
    {
        int introCounter;
        if (!int.TryParse(count, out introCounter)) return;
        UserSettings settings = LoadSettings();
        settings.IntroCounter = introCounter;
        SaveSettings(settings);
    }

    /// <summary>
    /// Stores the encrypted account blob and the server's signature over it as received; the
    /// account type is then worked out again from what was stored.
    /// </summary>
    public void AccountUpdate(string code, string sig)
    {
        UserSettings settings = LoadSettings();
        settings.accountCode = code;
        settings.accountSig = sig;
        SaveSettings(settings);

        long expiry;
        SetAccountType(AccountTypeFromCode(settings, out expiry));
    }

    /// <summary>
    /// A code without a server signature: stored with none, so it counts as a free account.
    /// </summary>
    public void AccountUpdate(string code)
    {
        AccountUpdate(code, null);
    }

    private void SetAccountType(string type)
    {
        accountType = type;
        if (accountSettings != null)
            accountSettings.SetActivateButtonText(accountType);
    }

    private string AccountTypeFromCode(UserSettings settings, out long expiry)
    {
        expiry = 0;
        // The signature is checked over the stored base64 before anything is decrypted.
        if (!VerifyServerSignature(settings.accountCode, settings.accountSig))
            return "free";

        string decrypted = Decrypt(settings.accountCode);
        if (string.IsNullOrEmpty(decrypted))
            return "free";

        // hwid | user code | expiry (Unix seconds) | account type
        string[] parts = decrypted.Split('|');
        if (parts.Length != 4)
            return "free";

        // An empty hwid passes, as at sign-in.
        if (!string.IsNullOrEmpty(parts[0]) && parts[0] != hwid)
            return "free";

        if (!long.TryParse(parts[2], out expiry) || expiry <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return "free";

        return parts[3];
    }

    /// <summary>
    /// Checks the server's RSA (SHA-256, PKCS#1) signature over the base64 text itself, before
    /// anything is decrypted. Without a configured public key nothing verifies.
    /// </summary>
    public bool VerifyServerSignature(string dataB64, string sigB64)
    {
        if (string.IsNullOrEmpty(ServerPublicKey) || string.IsNullOrEmpty(dataB64) || string.IsNullOrEmpty(sigB64))
            return false;

        try
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(ServerPublicKey);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(dataB64), Convert.FromBase64String(sigB64),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Signature check error: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The scheme PreLoader.Encrypt uses: AES with the key also as IV, PKCS7, base64 out.
    /// </summary>
    public string Encrypt(string plaintext)
    {
        try
        {
            byte[] toEncrypt = Encoding.UTF8.GetBytes(plaintext);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(EncryptionKey);
                aes.IV = Encoding.UTF8.GetBytes(EncryptionKey);
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                {
                    byte[] encrypted = encryptor.TransformFinalBlock(toEncrypt, 0, toEncrypt.Length);
                    return Convert.ToBase64String(encrypted);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Encryption error: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The inverse of Encrypt; null when the text is not base64 or does not decrypt.
    /// </summary>
    public string Decrypt(string ciphertext)
    {
        try
        {
            byte[] toDecrypt = Convert.FromBase64String(ciphertext);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(EncryptionKey);
                aes.IV = Encoding.UTF8.GetBytes(EncryptionKey);
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                {
                    byte[] decrypted = decryptor.TransformFinalBlock(toDecrypt, 0, toDecrypt.Length);
                    return Encoding.UTF8.GetString(decrypted);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Decryption error: " + ex.Message);
            return null;
        }
    }
}
