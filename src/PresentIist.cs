using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class PresentIist : MonoBehaviour
{
    public TextMeshProUGUI listText;

    public void ClosePanel()
    {
        gameObject.SetActive(false);
    }
}
