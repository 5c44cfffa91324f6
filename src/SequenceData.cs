/*
 * Serializable record of one saved drum pattern: tempo, bar count and one on/off step array per
 * drum voice.
 */
using System;

[Serializable]
public class SequenceData
{
    /// <summary>
    /// When empty, the library loader fills this from the file name.
    /// </summary>
    public string id;
    public string displayName;
    public string createdUtc;
    public int bpm;
    public int bars;
    public bool[] bassDrum;
    public bool[] snareDrum;
    public bool[] hiHatDrum;
    public bool[] rimShotDrum;
    public bool[] openHiHatDrum;
    public bool[] hiTomDrum;
    public bool[] midTomDrum;
    public bool[] floorTomDrum;
    public bool[] splashCymbalDrum;
    public bool[] rideCymbalDrum;
}
