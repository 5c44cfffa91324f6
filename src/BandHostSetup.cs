/*
 * Drives a host screen where one button starts a Mirror host (server plus local client) and shows
 * this machine's IPv4 address for others to join, and the other button stops it. The two buttons
 * are kept in opposite enabled states.
 */
using UnityEngine;
using UnityEngine.UI;
using Mirror;
using TMPro;
using System.Net;
using System.Net.Sockets;

public class BandHostSetup : MonoBehaviour
{
    public Button startHostButton;
    public Button stopHostButton;
    public TextMeshProUGUI statusText;
    public TextMeshProUGUI ipText;

    void Start()
    {
        startHostButton.onClick.RemoveAllListeners();
        stopHostButton.onClick.RemoveAllListeners();

        startHostButton.onClick.AddListener(StartHost);
        stopHostButton.onClick.AddListener(StopHost);

        statusText.text = "Press Start Host to begin.";
        ipText.text = "";
        startHostButton.interactable = true;
        stopHostButton.interactable = false;
    }

    public void StartHost()
    {
        NetworkManager.singleton.StartHost();

        // The address is read after the host starts, and it comes from a DNS lookup of this
        // machine's name rather than from the network transport.
        string ipAddress = GetLocalIPAddress();

        statusText.text = "Band Host Running";
        ipText.text = "IP Address: " + ipAddress;
        startHostButton.interactable = false;
        stopHostButton.interactable = true;
    }

    public void StopHost()
    {
        NetworkManager.singleton.StopHost();

        statusText.text = "Band Host Stopped";
        ipText.text = "";
        startHostButton.interactable = true;
        stopHostButton.interactable = false;
    }

    string GetLocalIPAddress()
    {
        IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

        // Returns the first IPv4 entry in list order. IPv6 entries are skipped, and "Not Found" is
        // returned when the list has no IPv4 address.
        foreach (IPAddress ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }

        return "Not Found";
    }
}
