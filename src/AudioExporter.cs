using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the folder names of the track rows selected for export; AddRemoveTrack keeps the list in
/// step with each row's toggle.
/// </summary>
public class AudioExporter : MonoBehaviour
{
    public List<string> selectedTrackFolderNames = new List<string>();
}
