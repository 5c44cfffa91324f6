/*
 * Relays pointer releases on this object to the handlers attached to onUp.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class SliderPointerUp : MonoBehaviour, IPointerUpHandler
{
    public Action onUp;  // handlers hook in

    public void OnPointerUp(PointerEventData eventData)
    {
        onUp?.Invoke();
    }
}
