/*
 * Replicates one text message from the server to clients. Clients change it by command, and each
 * change is shown on a BandTestUI label when one exists.
 */
using TMPro;
using UnityEngine;
using Mirror;

public class BandClient : NetworkBehaviour
{
    [SyncVar(hook = nameof(OnBandMessageChanged))]
    public string bandMessage = "";

    public void OnBandMessageChanged(string oldMessage, string newMessage)
    {
        BandTestUI ui = FindObjectOfType<BandTestUI>();
        if (ui != null)
        {
            ui.messageOutput.text = newMessage;
        }

        Debug.Log("Band message changed: " + newMessage);
    }

    /// <summary>
    /// Runs on the server, and assigning the SyncVar there replicates it to clients.
    /// </summary>
    [Command]
    public void CmdSendBandMessage(string message)
    {
        bandMessage = message;
    }

    [Server]
    public void ServerSetBandMessage(string message)
    {
        bandMessage = message;
    }
}
