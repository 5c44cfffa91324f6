/*
 * Panel whose text shows song memberships; ClosePanel simply hides it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class PresentList : MonoBehaviour
{
    public TextMeshProUGUI listText;

    public void ClosePanel()
    {
        gameObject.SetActive(false);
    }
}
