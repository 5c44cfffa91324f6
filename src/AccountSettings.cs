/*
 * Runs the account sign-in panel. Start wires the buttons and finds the scene's FileSystemManager.
 * Sign-in then posts the email, the password and that manager's hwid to the login endpoint from a
 * coroutine. The reply must pass a fixed chain of checks: HTTP result, JSON, success flag, data
 * and signature present, signature over the still-encrypted data, decryption, four pipe-separated
 * fields and device id. Any failure writes to the message label and stops with the panel open. On
 * success the encrypted blob goes to FileSystemManager.AccountUpdate, and the display and
 * DailyGate follow the manager's accountType.
 */
using NativeFilePickerNamespace;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine;
using TMPro;
using System.Collections;
using UnityEngine.Networking;
using System.Collections.Generic;
using System;

public class AccountSettings : MonoBehaviour
{
    public GameObject nonIOSPanel;
    public GameObject IOSPanel;
    public GameObject loginPanel;
    public Button cancelIOS;
    public Button cancelButton;
    public Button signInButton;
    public Button newAccountButton;  // Hyperlink

    public Button activationButton;


    public TMP_InputField emailInput;
    public TMP_InputField passwordInput;
    public TMP_Text accountTypeText;
    public TMP_Text expiryDate;
    public TMP_Text message;

    public GameObject[] deactivateForIOS;

    private const string LoginUrl = "https://accounts.example/V3Validation.php";

    private UserSettings settings;
    private FileSystemManager fileSystemManager;

    /// <summary>
    /// JsonUtility fills these by field name, and any key missing from the reply keeps its default.
    /// An absent success therefore reads as false and the login is treated as rejected, while
    /// absent data or sig stay null.
    /// </summary>
    [Serializable]
    public class ServerResponse
    {
        public bool success;
        public string data;     // base64 encrypted payload
        public string sig;      // base64 signature over data
        public string error;
        public long serverTime;
    }

    void Start()
    {
        message.text = "";
        // FindObjectOfType returns null when no FileSystemManager is in the scene, and the next
        // line then throws, so the scene must hold one before this runs.
        fileSystemManager = FindObjectOfType<FileSystemManager>();
        fileSystemManager.accountSettings = GetComponent<AccountSettings>();

        cancelButton.onClick.AddListener(CloseLoginPanel);
        signInButton.onClick.AddListener(HandleSignIn);
        newAccountButton.onClick.AddListener(HandleNewAccount);
        activationButton.onClick.AddListener(OpenLoginPanel);
        // The non-iOS panel is shown and the iOS panel hidden here with no platform check, each
        // only if it is assigned.
        if (nonIOSPanel != null)
        {
            nonIOSPanel.SetActive(true);
        }
       
        if (IOSPanel != null)
        {
            IOSPanel.SetActive(false);
        }

        // Set activation button label
        if (activationButton != null)
        {
            var txt = activationButton.GetComponentInChildren<TMP_Text>();
            if (txt != null) txt.text = "ACTIVATE ACCOUNT";
        }


        // Show New Account button
        if (newAccountButton != null) newAccountButton.gameObject.SetActive(true);
    }

    /// <summary>
    /// The match is case-sensitive. Only the exact strings "free" and "trial" keep the green
    /// "ACTIVATE ACCOUNT" look. Anything else, such as "pro", "Free" or null, gets the blue
    /// "SUBSCRIBED" style with yellow text. The button needs a TMP_Text child and an Image
    /// component, or these calls throw.
    /// </summary>
    public void SetActivateButtonText(string val)
    {
        

        if (val != "free" && val != "trial")
        {
            activationButton.GetComponentInChildren<TMP_Text>().text = "SUBSCRIBED";
            activationButton.GetComponent<Image>().color = Color.blue;
            activationButton.GetComponentInChildren<TMP_Text>().color = Color.yellow;
        }
        else
        {
            activationButton.GetComponentInChildren<TMP_Text>().text = "ACTIVATE ACCOUNT";
            activationButton.GetComponent<Image>().color = Color.green;
            activationButton.GetComponentInChildren<TMP_Text>().color = Color.black;
        }

    }

    void CloseLoginPanel()
    {
        loginPanel.SetActive(false);
        message.text = "";
    }

    /// <summary>
    /// Both opening and closing clear the message, so text from an earlier attempt never carries
    /// over.
    /// </summary>
    void OpenLoginPanel()
    {
        loginPanel.SetActive(true);
        message.text = "";
    }
    void HandleNewAccount()
    {
        Application.OpenURL("https://accounts.example/login.php");
    }

    /// <summary>
    /// Both fields are trimmed, so spaces around the password are dropped before sending. If either
    /// field is empty after trimming, only the message is set and no request starts.
    /// </summary>
    void HandleSignIn()
    {
        string email = emailInput.text.Trim();
        string password = passwordInput.text.Trim();

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            message.text = "Please enter your email and password.";
            return;
        }

        StartCoroutine(SendLoginRequest(email, password));
    }

    IEnumerator SendLoginRequest(string email, string password)
    {
        // The form carries three fields: email, password and the device hwid from
        // FileSystemManager, which must already be set when the request is built.
        WWWForm form = new WWWForm();
        form.AddField("email", email);
        form.AddField("password", password);
        form.AddField("hwid", fileSystemManager.hwid);

        Debug.Log("LOGIN START");
        Debug.Log("LOGIN email=" + email);
        Debug.Log("LOGIN hwid(device)=" + fileSystemManager.hwid);
        Debug.Log("LOGIN url=" + LoginUrl);

        using (UnityWebRequest request = UnityWebRequest.Post(LoginUrl, form))
        {
            // The coroutine is suspended until the request finishes. The using block disposes the
            // request on every exit, including each yield break below.
            yield return request.SendWebRequest();

            Debug.Log("LOGIN HTTP result=" + request.result);
            Debug.Log("LOGIN HTTP code=" + request.responseCode);

            // An error string is only logged here; whether to stop is decided by the result check
            // below.
            if (!string.IsNullOrEmpty(request.error))
            {
                Debug.LogError("LOGIN HTTP error=" + request.error);
            }

            string raw = request.downloadHandler != null ? request.downloadHandler.text : null;
            Debug.Log("LOGIN RAW JSON:\n" + (raw ?? "NULL"));

            // Only these two results end the attempt here. Any other non-success result falls
            // through to the body checks.
            if (request.result == UnityWebRequest.Result.ConnectionError ||
                request.result == UnityWebRequest.Result.ProtocolError)
            {
                message.text = "Connection error. Please try again.";
                yield break;
            }

            if (string.IsNullOrEmpty(raw))
            {
                message.text = "Empty server response.";
                Debug.LogError("LOGIN FAIL: empty response body");
                yield break;
            }

            // 1) PARSE JSON
            ServerResponse responseData = null;
            try
            {
                // JsonUtility throws on malformed JSON, which the catch turns into a generic
                // message. Keys with no matching field are ignored.
                responseData = JsonUtility.FromJson<ServerResponse>(raw);
            }
            catch (Exception ex)
            {
                message.text = "Login error. Check console.";
                Debug.LogError("LOGIN FAIL: JSON parse exception:\n" + ex);
                yield break;
            }

            if (responseData == null)
            {
                message.text = "Invalid server response.";
                Debug.LogError("LOGIN FAIL: responseData == null");
                yield break;
            }

            // extra debug
            Debug.Log("LOGIN parsed.success=" + responseData.success);
            Debug.Log("LOGIN parsed.error=" + (responseData.error ?? "NULL"));
            Debug.Log("LOGIN parsed.data.len=" + (responseData.data != null ? responseData.data.Length : 0));
            Debug.Log("LOGIN parsed.sig.len=" + (responseData.sig != null ? responseData.sig.Length : 0));
            Debug.Log("LOGIN parsed.serverTime=" + responseData.serverTime);

            // 2) CHECK SUCCESS
            if (!responseData.success)
            {
                // The server's own error text is shown verbatim when present, and a generic line
                // otherwise.
                message.text = !string.IsNullOrEmpty(responseData.error)
                    ? responseData.error
                    : "Login failed. Please check your details.";

                Debug.LogWarning("LOGIN REJECTED BY SERVER. error=" + (responseData.error ?? "NULL"));
                yield break;
            }

            // The success flag alone is not enough: data and sig must both be non-empty before any
            // verification.
            if (string.IsNullOrEmpty(responseData.data))
            {
                message.text = "Server response missing data.";
                Debug.LogError("LOGIN FAIL: success=true but data empty");
                yield break;
            }

            if (string.IsNullOrEmpty(responseData.sig))
            {
                message.text = "Server response missing signature.";
                Debug.LogError("LOGIN FAIL: success=true but sig empty");
                yield break;
            }

            // 3) VERIFY SIGNATURE OVER ENCRYPTED DATA
            string b64 = responseData.data;
            bool sigOk = false;

            try
            {
                Debug.Log("LOGIN verify signature starting...");
                // The signature is checked against the base64 data string exactly as received,
                // before decryption, so data that fails verification is never decrypted. A thrown
                // exception and a false result both end the login, each with its own message.
                sigOk = fileSystemManager.VerifyServerSignature(b64, responseData.sig);
                Debug.Log("LOGIN verify signature result=" + sigOk);
            }
            catch (Exception ex)
            {
                message.text = "Login error. Check console.";
                Debug.LogError("LOGIN FAIL: signature verify threw:\n" + ex);
                yield break;
            }

            if (!sigOk)
            {
                message.text = "Account verification failed.";
                Debug.LogError("LOGIN FAIL: signature invalid");
                yield break;
            }

            // 4) DECRYPT PAYLOAD
            string decryptedData = null;
            try
            {
                Debug.Log("LOGIN decrypt starting...");
                // The same base64 string that was just verified is decrypted. A null or empty
                // result is treated as failure below.
                decryptedData = fileSystemManager.Decrypt(b64);
                Debug.Log("LOGIN decrypted:\n" + (decryptedData ?? "NULL"));
            }
            catch (Exception ex)
            {
                message.text = "Login error. Check console.";
                Debug.LogError("LOGIN FAIL: decrypt threw:\n" + ex);
                yield break;
            }

            if (string.IsNullOrEmpty(decryptedData))
            {
                message.text = "Decrypt failed.";
                Debug.LogError("LOGIN FAIL: decrypt returned empty/null");
                yield break;
            }

            // 5) PARSE DECRYPTED CONTENT
            var parts = decryptedData.Split('|');

            Debug.Log("LOGIN parts.Length=" + parts.Length);
            for (int i = 0; i < parts.Length; i++)
                Debug.Log($"LOGIN part[{i}]='{parts[i]}'");

            // Exactly three pipes are required. "h|U1|123|pro" gives four parts and passes, while
            // an extra pipe inside any field gives five parts and is rejected.
            if (parts.Length != 4)
            {
                message.text = "Unexpected response format.";
                Debug.LogError("LOGIN FAIL: decrypted payload wrong format");
                yield break;
            }

            // The fields are positional: device id, user code, expiry as Unix seconds (parsed that
            // way below) and account type. userCode and accountType are only logged in this
            // method.
            string hwidFromCode = parts[0];  // might be empty if server doesn't fill it
            string userCode = parts[1];
            string timestamp = parts[2];
            string accountType = parts[3];

            Debug.Log("LOGIN parsed hwidFromCode=" + hwidFromCode);
            Debug.Log("LOGIN parsed userCode=" + userCode);
            Debug.Log("LOGIN parsed timestamp=" + timestamp);
            Debug.Log("LOGIN parsed accountType=" + accountType);

            // 6) CHECK HWID ONLY IF PROVIDED
            if (!string.IsNullOrEmpty(hwidFromCode) && hwidFromCode != fileSystemManager.hwid)
            {
                message.text = "Device mismatch.";
                Debug.LogError("LOGIN FAIL: HWID mismatch. code=" + hwidFromCode + " device=" + fileSystemManager.hwid);
                yield break;
            }

            // 7) SAVE ENCRYPTED BLOB TO USER SETTINGS
            Debug.Log("LOGIN AccountUpdate() starting...");
            // What gets stored is the still-encrypted blob and its signature, not the decrypted
            // text. This call sits outside any try, so an exception from it ends the coroutine
            // with the panel still open.
            fileSystemManager.AccountUpdate(b64, responseData.sig);
            Debug.Log("LOGIN AccountUpdate() done. FSM accountType now=" + fileSystemManager.accountType);

            // Verify we can read back what was saved
            try
            {
                // This read-back only serves diagnostics: it logs lengths and the decrypted text,
                // and any exception is logged without stopping the login.
                var reloaded = fileSystemManager.LoadSettings();
                Debug.Log("LOGIN saved.accountCode.len=" + (reloaded.accountCode != null ? reloaded.accountCode.Length : 0));
                Debug.Log("LOGIN saved.accountSig.len=" + (reloaded.accountSig != null ? reloaded.accountSig.Length : 0));

                string dec2 = fileSystemManager.Decrypt(reloaded.accountCode);
                Debug.Log("LOGIN saved decrypted:\n" + (dec2 ?? "NULL"));
            }
            catch (Exception ex)
            {
                Debug.LogError("LOGIN WARNING: failed to re-load settings for verification:\n" + ex);
            }

            // 8) FEEDBACK TO USER
            string expiryDateStr = "N/A";
            long expiry;
            // A non-numeric timestamp leaves "N/A". A number outside the range DateTimeOffset
            // accepts makes FromUnixTimeSeconds throw ArgumentOutOfRangeException, and nothing
            // here catches it.
            if (long.TryParse(timestamp, out expiry))
            {
                DateTime expiryDateTime = DateTimeOffset.FromUnixTimeSeconds(expiry).UtcDateTime;
                // The time is shown in UTC, and the day and month names follow the current
                // culture.
                expiryDateStr = expiryDateTime.ToString("dddd, MMMM dd, yyyy HH:mm");
            }

            Debug.Log("LOGIN UI update using FSM accountType=" + fileSystemManager.accountType);

            // This branch tests the manager's accountType as it stands after AccountUpdate, not
            // the accountType part parsed above. Any value other than "free", including "trial",
            // shows the subscription text with the expiry and tells DailyGate the account is not
            // free.
            if (fileSystemManager.accountType != "free")
            {
                fileSystemManager.accountDisplay.text =
                    $"SUBSCRIPTION\n" +
                    $"<color=yellow>\uF8D9 {fileSystemManager.accountType}</color> \n" +
                    $"<color=green>\uF017 {expiryDateStr}</color>";

                // When DailyGate.Instance is null, the gate is simply not updated.
                if (DailyGate.Instance != null) DailyGate.Instance.SetAccountIsFree(false);
            }
            else
            {
                fileSystemManager.accountDisplay.text = "<color=red>FREE ACCOUNT 1 hour daily</color>";

                if (DailyGate.Instance != null) DailyGate.Instance.SetAccountIsFree(true);
            }

            // Only a login that reaches this point closes the panel; every failure above leaves it
            // open with its message.
            CloseLoginPanel();
            Debug.Log("LOGIN COMPLETE");
        }
    }
    /// <summary>
    /// These are public and parameterless, so they can be bound to a Button's OnClick. Each one
    /// opens its page in the system browser.
    /// </summary>
    public void OpenPrivacyPolicy()
    {
        Application.OpenURL("https://accounts.example/legal/Privacy");
    }
    public void OpenEULA()
    {
        Application.OpenURL("https://accounts.example/legal/EULA");
    }
}
