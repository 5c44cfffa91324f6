/*
 * Lets a player type a host address and connect as a Mirror client, or go back to the BandMode
 * scene. Connect and disconnect results are reported through the static NetworkClient events.
 */
using UnityEngine;
using UnityEngine.UI;
using Mirror;
using TMPro;
using UnityEngine.SceneManagement;

public class BandJoinSetup : MonoBehaviour
{
    public TMP_InputField ipAddressInput;
    public Button connectButton;
    public Button backButton;
    public TextMeshProUGUI statusText;

    void Start()
    {
        connectButton.onClick.RemoveAllListeners();
        backButton.onClick.RemoveAllListeners();

        connectButton.onClick.AddListener(ConnectToHost);
        backButton.onClick.AddListener(GoBack);

        // These events are static and outlive this object, so OnDestroy must remove the same
        // handlers.
        NetworkClient.OnConnectedEvent += OnConnected;
        NetworkClient.OnDisconnectedEvent += OnDisconnected;

        statusText.text = "Enter the host IP address.";
    }

    void OnDestroy()
    {
        NetworkClient.OnConnectedEvent -= OnConnected;
        NetworkClient.OnDisconnectedEvent -= OnDisconnected;
    }

    public void ConnectToHost()
    {
        // The address must be set before StartClient, which reads it to open the connection. The
        // text is used as typed, with no checks.
        NetworkManager.singleton.networkAddress = ipAddressInput.text;
        NetworkManager.singleton.StartClient();

        statusText.text = "Connecting to " + ipAddressInput.text;
    }

    void OnConnected()
    {
        statusText.text = "Connected to Band Host";
    }

    void OnDisconnected()
    {
        statusText.text = "Disconnected or failed to connect.";
    }

    public void GoBack()
    {
        NetworkManager.singleton.StopClient();
        SceneManager.LoadScene("BandMode");
    }
}
