using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

/// <summary>
/// One drum row (bass, snare, ...). Holds the row's step toggles for the sequencer grid and plays
/// the row's sample on the DSP clock. Hits are queued ahead of time, so several can be pending at
/// once; each goes to the next of a few AudioSources in turn.
/// </summary>
public class Drum : MonoBehaviour
{
    public AudioClip sample;
    [SerializeField] private int voices = 4;
    public float volume = 1f;

    public Toggle[] drums;

    private AudioSource[] sources;
    private int nextVoice = 0;

    void Awake()
    {
        // Toggles are read from the "step" children in hierarchy order, the same children the
        // sequencer collects as grid columns, so toggle i is step i of the grid.
        var cells = new List<Toggle>();
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform step = transform.GetChild(i);
            if (step.name.ToLower().Contains("step"))
                cells.AddRange(step.GetComponentsInChildren<Toggle>(true));
        }
        drums = cells.ToArray();

        sources = new AudioSource[Mathf.Max(1, voices)];
        for (int i = 0; i < sources.Length; i++)
        {
            sources[i] = gameObject.AddComponent<AudioSource>();
            sources[i].clip = sample;
        }
    }

    public void PlayScheduled(double dsp)
    {
        if (sources == null || sample == null) return;

        AudioSource voice = sources[nextVoice];
        nextVoice = (nextVoice + 1) % sources.Length;

        voice.clip = sample;
        voice.volume = volume;
        voice.PlayScheduled(dsp);
    }

    /// <summary>Cuts queued and sounding hits on every voice.</summary>
    public void StopNow()
    {
        if (sources == null) return;
        for (int i = 0; i < sources.Length; i++)
        {
            if (sources[i] != null) sources[i].Stop();
        }
    }
}
