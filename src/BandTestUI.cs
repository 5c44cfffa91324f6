/*
 * Sends the input field's text as a band message. When a BandClient owned by the local player
 * exists, the text goes through that player's command; otherwise, on an active server, it is set
 * directly on the first BandClient found.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Mirror;

public class BandTestUI : MonoBehaviour
{
    public TMP_InputField messageInput;
    public Button sendButton;
    public TextMeshProUGUI messageOutput;

    void Start()
    {
        sendButton.onClick.RemoveAllListeners();
        sendButton.onClick.AddListener(SendMessageToBand);
    }

    public void SendMessageToBand()
    {
        BandClient[] clients = FindObjectsOfType<BandClient>();

        foreach (BandClient client in clients)
        {
            if (client.isLocalPlayer)
            {
                client.CmdSendBandMessage(messageInput.text);
                return;
            }
        }

        // Reached only when no BandClient is the local player, as on a server with no local
        // client.
        if (NetworkServer.active)
        {
            foreach (BandClient client in clients)
            {
                client.ServerSetBandMessage(messageInput.text);
                return;
            }
        }
    }
}
