/*
 * Wires a send button to SendMessage and exposes SetMessage for writing text to the output label.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BandMessageUI : MonoBehaviour
{
    public TMP_InputField messageInput;
    public Button sendButton;
    public TextMeshProUGUI messageOutput;

    void Start()
    {
        sendButton.onClick.RemoveAllListeners();
        sendButton.onClick.AddListener(SendMessage);
    }

    public void SendMessage()
    {
        // With no BandSession awake, the static instance is null and a notice is shown.
        if (BandSession.instance == null)
        {
            messageOutput.text = "BandSession not found";
            return;
        }
    }

    public void SetMessage(string message)
    {
        messageOutput.text = message;
    }
}
