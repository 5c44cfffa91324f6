/*
 * Runs the host-or-join menu for a band session over Mirror networking. Hosting starts a Mirror
 * host, spawns the session prefab on the server and shows this machine's first IPv4 address.
 * Joining takes an address from the input field, starts a client and races it against a
 * five-second timeout. The joiningBand flag and the stored timeout coroutine are shared state:
 * connecting sets the flag, and ClientConnected acts only while it is set. Cancel, stop, timeout
 * and disconnect each reset the buttons and the status text.
 */
using System.Collections;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Mirror;

public class SelectBandMode : MonoBehaviour
{
    public Button hostBandButton;
    public Button joinBandButton;
    public Button connectButton;
    public Button stopHostButton;
    public Button cancelJoinButton;

    public TMP_InputField ipAddressInput;

    public TextMeshProUGUI statusText;
    public TextMeshProUGUI ipText;

    public GameObject bandSessionPrefab;
    public GameObject hostingPanel;
    public GameObject bandMemberPanel;

    private bool joiningBand = false;
    private Coroutine connectTimeoutCoroutine;

    void Start()
    {
        cancelJoinButton.onClick.RemoveAllListeners();
        hostBandButton.onClick.RemoveAllListeners();
        joinBandButton.onClick.RemoveAllListeners();
        connectButton.onClick.RemoveAllListeners();
        stopHostButton.onClick.RemoveAllListeners();

        cancelJoinButton.onClick.AddListener(CancelJoin);
        hostBandButton.onClick.AddListener(StartHostBand);
        joinBandButton.onClick.AddListener(ActivateJoinPanel);
        connectButton.onClick.AddListener(ConnectToHost);
        stopHostButton.onClick.AddListener(StopHostBand);

        statusText.text = "Choose Host Band or Join Band.";
        ipText.text = "";

        // If this menu loads while this instance is already hosting, it restores the hosting panel
        // and address instead of the choice prompt, and it stores the address on the session.
        if (BandSession.instance != null && BandSession.instance.isServer && NetworkServer.active)
        {
            string ip = GetLocalIPAddress();

            BandSession.instance.ipaddress = ip;
            hostingPanel.SetActive(true);
            bandMemberPanel.SetActive(false);

            statusText.text = "Band Host Running";
            ipText.text = "IP Address: " + ip;
        }
    }

    public void StartHostBand()
    {
        joiningBand = false;

        // The host must be running before Spawn, because NetworkServer.Spawn needs an active
        // server to register the session object.
        NetworkManager.singleton.StartHost();

        GameObject sessionObject =
            Instantiate(bandSessionPrefab);

        NetworkServer.Spawn(sessionObject);

        string ip = GetLocalIPAddress();

        hostingPanel.SetActive(true);
        stopHostButton.gameObject.SetActive(true);
        bandMemberPanel.SetActive(false);

        statusText.text = "Band Host Running";
        ipText.text = "IP Address: " + ip;
    }

    void CancelJoin()
    {
        joiningBand = false;

        ipAddressInput.text = "";

        bandMemberPanel.SetActive(false);

        connectButton.interactable = true;
        cancelJoinButton.interactable = true;
        hostBandButton.interactable = true;
        joinBandButton.interactable = true;

        statusText.text = "Choose Host Band or Join Band.";
    }

    public void StopHostBand()
    {
        joiningBand = false;

        NetworkManager.singleton.StopHost();

        hostingPanel.SetActive(false);

        statusText.text = "Band Host Stopped";
        ipText.text = "";

        stopHostButton.gameObject.SetActive(false);

        hostBandButton.interactable = true;
        joinBandButton.interactable = true;
        connectButton.interactable = true;
        cancelJoinButton.interactable = true;
    }

    public void ActivateJoinPanel()
    {
        joiningBand = false;

        bandMemberPanel.SetActive(true);

        statusText.text = "Enter the host IP address.";
    }

    public void ConnectToHost()
    {
        // Only an empty field is rejected; any other text, including whitespace, becomes the
        // network address.
        if (ipAddressInput.text == "")
        {
            statusText.text = "Enter the host IP address.";
            return;
        }

        // Set before StartClient so that ClientConnected accepts the connection when it arrives.
        joiningBand = true;

        NetworkManager.singleton.networkAddress =
            ipAddressInput.text;

        NetworkManager.singleton.StartClient();

        // A retry stops the earlier attempt's timeout, so it cannot stop this client.
        if (connectTimeoutCoroutine != null)
            StopCoroutine(connectTimeoutCoroutine);

        connectTimeoutCoroutine =
            StartCoroutine(ConnectionTimeout());

        statusText.text =
            "Connecting to " + ipAddressInput.text;

        // Connect and cancel stay disabled until ClientDisconnected turns them back on after a
        // failure or timeout.
        connectButton.interactable = false;
        cancelJoinButton.interactable = false;
    }

    IEnumerator ConnectionTimeout()
    {
        yield return new WaitForSeconds(5);

        // After five seconds, a client that has not connected is stopped and the menu is reset as
        // for a disconnect, so the buttons work again.
        if (!NetworkClient.isConnected)
        {
            NetworkManager.singleton.StopClient();

            ClientDisconnected();
        }
    }

    public void ClientConnected()
    {
        // Ignored unless a join is in progress, so a connection made while hosting or after a
        // cancel does not load the join scene.
        if (!joiningBand)
            return;

        if (connectTimeoutCoroutine != null)
        {
            StopCoroutine(connectTimeoutCoroutine);
            connectTimeoutCoroutine = null;
        }

        statusText.text =
            "Connected. Loading band player...";

        SceneManager.LoadScene("BandJoinSetup");
    }

    public void ClientDisconnected()
    {
        joiningBand = false;

        statusText.text =
            "Disconnected or failed to connect. Please check IP address";

        connectButton.interactable = true;
        cancelJoinButton.interactable = true;

        hostBandButton.interactable = true;
        joinBandButton.interactable = true;
    }

    string GetLocalIPAddress()
    {
        IPHostEntry host =
            Dns.GetHostEntry(Dns.GetHostName());

        // Returns the first IPv4 address that the DNS entry lists for this machine's own name,
        // skipping IPv6 entries.
        foreach (IPAddress ip in host.AddressList)
        {
            if (ip.AddressFamily ==
                AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }

        // Shown unchanged in the address label when no IPv4 address is listed.
        return "Not Found";
    }
}
