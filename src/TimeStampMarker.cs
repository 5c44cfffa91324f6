/*
 * Holds references to two TextMeshPro labels assigned in the Inspector.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class TimeStampMarker : MonoBehaviour
{
    public TextMeshProUGUI sectionName;
    public TextMeshProUGUI timeStamp;
}
