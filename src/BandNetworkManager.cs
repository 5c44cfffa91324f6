/*
 * Extends the Mirror network manager to forward client connect and disconnect to a SelectBandMode
 * object in the loaded scene, logging when none is found.
 */
using UnityEngine;
using Mirror;

public class BandNetworkManager : NetworkManager
{
    public override void OnClientConnect()
    {
        // Base runs first so Mirror's default connect handling is done before the screen is told.
        base.OnClientConnect();
        Debug.Log("OnClientConnect fired");

        SelectBandMode mode = FindObjectOfType<SelectBandMode>();

        if (mode != null)
        {
            mode.ClientConnected();
        }

        else
        {
            Debug.Log("SelectBandMode not found");
        }
    }

    public override void OnClientDisconnect()
    {
        base.OnClientDisconnect();
        Debug.Log("OnClientDisconnect fired");

        SelectBandMode mode = FindObjectOfType<SelectBandMode>();

        if (mode != null)
        {
            mode.ClientDisconnected();
        }

        else
        {
            Debug.Log("SelectBandMode not found");
        }
    }
}
