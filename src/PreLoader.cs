/*
 * Prepares local storage on startup and then opens the settings scene. Awake creates the Playlists
 * folder, an empty playlists.txt array and, on first run, settings.json in that same folder, in
 * that order because the later steps build their paths from playlistsLocation. The first settings
 * file gets constructor defaults plus an account code that is an AES-encrypted Base64 string
 * holding the device ID, account type and a Unix timestamp.
 */
using TMPro;
using UnityEngine;
using System.IO;

using System.Security.Cryptography;
using System.Text;
using System;
using UnityEngine.UI.Extensions;
using NativeFilePickerNamespace;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Audio;


[System.Serializable]
public class FirstUserSettings
{
    public int FontIndex;
    public float FontSize;
    public int Theme;
    public int IntroCounter;
    public bool autoPlay;
    public bool autoNext;
    public float masterVolume;
    public bool autoScroll;
    public string accountCode;

    public FirstUserSettings()
    {
        FontIndex = 0;
        FontSize = 30.0f;
        Theme = 0;
        IntroCounter = 5;
        autoPlay = false;
        autoNext = false;
        masterVolume = 1.0f;
        autoScroll = true;
        accountCode = "trial";
    }


}


public class PreLoader : MonoBehaviour
{
    private string settingsFileName = "settings.json";


    public string tracksLocation;
    public string playlistsLocation;
    public string settingsLocation;
    public TMP_FontAsset[] fonts;
    /// <summary>
    /// Used as both AES key and IV, so its UTF-8 form must be exactly 16 bytes, the IV size; any
    /// other length makes Encrypt fail and return null.
    /// </summary>
    private const string EncryptionKey = "YOUR-16-BYTE-KEY";
    public string hwid;
    public string accountType;
    public AccountSettings accountSettings;

    private void Awake()
    {
        InitializeDirectories();
        InitializePlaylistsFile();
        InitializeSettingsFile();

        hwid = SystemInfo.deviceUniqueIdentifier;

        LoadSettingsScene();
    }

    private void InitializeDirectories()
    {
        string playlistsDirectoryPath = Path.Combine(Application.persistentDataPath, "Playlists");
        playlistsLocation = playlistsDirectoryPath;

        if (!Directory.Exists(playlistsDirectoryPath))
        {
            Directory.CreateDirectory(playlistsDirectoryPath);
            UnityEngine.Debug.Log("Playlists directory created.");
        }
    }

    private void InitializePlaylistsFile()
    {
        string playlistsFilePath = Path.Combine(playlistsLocation, "playlists.txt");

        if (!File.Exists(playlistsFilePath))
        {
            // An empty JSON array, so readers of the playlists file can parse it before any
            // playlist exists.
            File.WriteAllText(playlistsFilePath, "[]");
            UnityEngine.Debug.Log("playlists.txt file created with initial content.");
        }
    }

    private void InitializeSettingsFile()
    {
        settingsLocation = Path.Combine(playlistsLocation, settingsFileName);

        if (!File.Exists(settingsLocation))
        {
            FirstUserSettings defaultSettings = new FirstUserSettings();
            defaultSettings.FontIndex = 0;
            defaultSettings.FontSize = 30.0f;
            defaultSettings.Theme = 0;
            defaultSettings.IntroCounter = 5;
            defaultSettings.autoPlay = false;
            defaultSettings.autoNext = false;
            defaultSettings.accountCode = "trial";
            
            FirstUserSettings settings = new FirstUserSettings();
            accountType = "free";
            // The code is laid out as hwid|dummyCode|expiry|accountType, where expiry is the
            // current Unix time in seconds.
            long expiry = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string dummyCode = $"{hwid}|dummyCode|{expiry}|{accountType}";
            string encryptedDummyCode = Encrypt(dummyCode);
            settings.accountCode = encryptedDummyCode;

            // Only accountCode differs from the constructor defaults in what is written.
            SaveSettings(settings);
            UnityEngine.Debug.Log("settings.json created with default settings in the Playlists folder.");
        }
        
    }
    public string Encrypt(string plaintext)
    {
        try
        {
            var strPWD = EncryptionKey;
            byte[] encrypted;
            // PKCS7 pads the UTF-8 bytes to whole 16-byte blocks, so a 20-byte input gives 32
            // bytes of ciphertext and 44 characters of Base64.
            byte[] toEncrypt = System.Text.Encoding.UTF8.GetBytes(plaintext);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(strPWD);
                aes.IV = Encoding.UTF8.GetBytes(strPWD);
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                {
                    encrypted = encryptor.TransformFinalBlock(toEncrypt, 0, toEncrypt.Length);
                }

                return Convert.ToBase64String(encrypted);
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("Encryption error: " + ex.Message);
            return null;
        }
    }

    
    public void SaveSettings(FirstUserSettings settings)
    {
        // Pretty-printed and overwrites the whole file; settingsLocation must already have been
        // set by InitializeSettingsFile.
        string json = JsonUtility.ToJson(settings, true);
        File.WriteAllText(settingsLocation, json);
        UnityEngine.Debug.Log("Settings saved to settings.json in the Playlists folder.");
    }

    private void LoadSettingsScene()
    {
        SceneManager.LoadScene("settings");

    }

}
