/*
 * Keeps the exporter's selected folder names in step with this toggle: switching it on adds
 * folderName, and switching it off removes it.
 */
using UnityEngine;
using UnityEngine.UI;

public class AddRemoveTrack : MonoBehaviour
{
   public string folderName;
   public Toggle thisToggle;
   public AudioExporter audioExporter;

   public void AddRemove()
    {
        if(thisToggle.isOn)
        {
            audioExporter.selectedTrackFolderNames.Add(folderName);
        }
        else
        {
            audioExporter.selectedTrackFolderNames.Remove(folderName);
        }
    }
}
