/*
 * Remembers the timeline zoom in PlayerPrefs and applies it to each listed drum pattern.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.UI;

public class ResizeTimeline : MonoBehaviour
{
    
    public List<DrumPatternUI> drumPatterns;  // Make sure this is public
    
    public Slider zoomSlider;

    void Start()
    {
        // GetFloat returns 0 for a missing key, so a first run keeps the slider's own value.
        if(PlayerPrefs.GetFloat("SetTLZoom") > 0)
        {
            zoomSlider.value = PlayerPrefs.GetFloat("SetTLZoom");
        }
        
    }

    public void SetZoom()
    {
        PlayerPrefs.SetFloat("SetTLZoom", zoomSlider.value);
       
        foreach (var pattern in drumPatterns)
        {
            // Null or destroyed entries are skipped.
            if (pattern != null)
            {
                pattern.ResizeFromZoom(zoomSlider.value);
            }
         
        }
    }
    
}
