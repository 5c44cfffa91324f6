/*
 * Decodes MP3 bytes into a Unity AudioClip. NAudio reads the MP3, converts it to PCM and writes it
 * into an in-memory WAV file. The WAV helper then supplies the sample count, frequency and channel
 * data for AudioClip.Create. All of it runs synchronously in memory.
 */
using System;
using System.IO;
using UnityEngine;
using NAudio.Wave;

public static class NAudioPlayer
{
    public static AudioClip FromMp3Data(byte[] data)
    {
        // Load the data into a stream
        MemoryStream mp3Stream = new MemoryStream(data);
        // Convert the data in the stream to WAV format
        using Mp3FileReader mp3Audio = new Mp3FileReader(mp3Stream);
        using WaveStream waveStream = WaveFormatConversionStream.CreatePcmStream(mp3Audio);
        // Convert to WAV data
        WAV wav = new WAV(AudioMemStream(waveStream).ToArray());

        AudioClip audioClip;

        // Exactly two channels gives a stereo clip filled from StereoChannel; any other count
        // gives a mono clip filled from LeftChannel.
        if (wav.ChannelCount == 2)
        {
            // The last argument, false, makes a non-streamed clip, with all samples set at once.
            audioClip = AudioClip.Create("Audio File Name", wav.SampleCount, 2, wav.Frequency, false);
            audioClip.SetData(wav.StereoChannel, 0);
        }
        else
        {
            audioClip = AudioClip.Create("Audio File Name", wav.SampleCount, 1, wav.Frequency, false);
            audioClip.SetData(wav.LeftChannel, 0);
        }

        return audioClip;
    }

    private static MemoryStream AudioMemStream(WaveStream waveStream)
    {
        MemoryStream outputStream = new MemoryStream();
        // The returned stream holds a complete WAV file, header included, written by
        // WaveFileWriter.
        using (WaveFileWriter waveFileWriter = new WaveFileWriter(outputStream, waveStream.WaveFormat))
        {
            // Reads the whole PCM stream into one buffer from position 0. Convert.ToInt32 throws
            // OverflowException if the length exceeds int range.
            byte[] bytes = new byte[waveStream.Length];
            waveStream.Position = 0;
            waveStream.Read(bytes, 0, Convert.ToInt32(waveStream.Length));
            waveFileWriter.Write(bytes, 0, bytes.Length);
            waveFileWriter.Flush();
        }

        return outputStream;
    }
}
