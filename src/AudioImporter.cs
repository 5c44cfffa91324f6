/*
 * Imports a user-picked ZIP of tracks and playlists into the app's persistent data folder. The
 * chain runs a 0.2 s wait, the file picker, a one-frame wait, then a randomly named temp folder
 * that gets a copy of the ZIP, which is extracted there and deleted. If both expected top folders
 * exist, a coroutine moves each track folder into the data folder under a sanitized, unique name.
 * Its callback then merges the imported playlists into playlists.txt with fresh IDs and renamed
 * track references, deletes the temp folder and reloads the tracks scene. tempImportFolder and
 * selectedZipPath are shared by every step, so one import must finish before another starts.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using SFB;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;


public class AudioImporter : MonoBehaviour
{
    /// <summary>
    /// Set by CreateTempFolder and read by every later step, including both cleanup methods.
    /// </summary>
    private string tempImportFolder;
    private string selectedZipPath;
    public GameObject unzippingPanel;
    public GameObject importerWindow;

    public void StartImportProcess()
    {
        StartCoroutine(ImportProcess());
    }
    private IEnumerator ImportProcess()
    {
        yield return new WaitForSeconds(0.2f); // wait for other events to close
        GoImportProcess();
    }

    public void GoImportProcess()
    {
        var extensions = new[] { new ExtensionFilter("ZIP Files", "zip") };
        // The dialog allows a single selection and shows only ZIP files. An empty array and an
        // empty first entry both count as no selection.
        string[] paths = StandaloneFileBrowser.OpenFilePanel("Select ZIP File", "", extensions, false);

        if (paths.Length > 0 && !string.IsNullOrEmpty(paths[0]))
        {
            selectedZipPath = paths[0];
            Debug.Log("Selected ZIP File: " + selectedZipPath);
            // The panel is also set active in DelayedTempFolderCreation. There, the one-frame
            // yield lets it draw before the copy and extraction block the main thread.
            unzippingPanel.SetActive(true);
            // Defer temp folder creation & ZIP move to next frame
            StartCoroutine(DelayedTempFolderCreation());
        }
        else
        {
            Debug.Log("No file selected.");
        }
    }
    private IEnumerator DelayedTempFolderCreation()
    {
        unzippingPanel.SetActive(true);
        yield return null; // Wait 1 frame
        CreateTempFolder();
    }

    private void CreateTempFolder()
    {
        // Generate a random string for the folder name to avoid collisions
        string randomFolderName = GenerateRandomString(5);
        // The name uses five random characters. If a folder with that name already exists, it is
        // reused rather than recreated.
        tempImportFolder = Path.Combine(Application.persistentDataPath, "import_" + randomFolderName);

        if (!Directory.Exists(tempImportFolder))
        {
            Directory.CreateDirectory(tempImportFolder);
            Debug.Log("Created temp folder: " + tempImportFolder);
        }

        // Move the ZIP file into this temp folder for processing and subsequent deletion
        MoveZipToTempFolder();
    }


    private void MoveZipToTempFolder()
    {
        // The path is checked again here because the copy runs a frame after the pick.
        if (string.IsNullOrEmpty(selectedZipPath) || !File.Exists(selectedZipPath))
        {
            Debug.LogError("Selected ZIP file is missing or invalid.");
            unzippingPanel.SetActive(false);
            return;
        }

        // The copy lands in the extraction folder itself, and the user's original file is left in
        // place. An existing same-named file in the temp folder is overwritten.
        string tempZipPath = Path.Combine(tempImportFolder, Path.GetFileName(selectedZipPath));

        try
        {
            // Copy ZIP to temp folder (instead of moving)
            File.Copy(selectedZipPath, tempZipPath, true);
            Debug.Log("Moved ZIP to: " + tempZipPath);

            // Extract the ZIP file
            ExtractZip(tempZipPath);
        }
        catch (IOException e)
        {
            unzippingPanel.SetActive(false);
            Debug.LogError("Error moving ZIP file: " + e.Message);
        }
    }

    private void CleanupTempFolderOnly()
    {
        try
        {
            if (!string.IsNullOrEmpty(tempImportFolder) && Directory.Exists(tempImportFolder))
            {
                Directory.Delete(tempImportFolder, true);
                Debug.Log("Deleted temp import folder: " + tempImportFolder);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Error deleting temp folder: " + e.Message);
        }

    }

    private void ExtractZip(string zipFilePath)
    {
        try
        {
            string extractPath = tempImportFolder;

            // Entries are extracted next to the ZIP copy. ExtractToDirectory throws if an entry
            // would overwrite an existing file, and the catch below then removes the whole temp
            // folder.
            ZipFile.ExtractToDirectory(zipFilePath, extractPath);
            Debug.Log("Extracted ZIP contents to: " + extractPath);

            // Delete the original ZIP file after extraction
            File.Delete(zipFilePath);
            Debug.Log("Deleted original ZIP file after extraction.");

            // Validate extracted files before proceeding
            if (!ValidateExtractedFolders())
            {
                // A wrong structure hides the panel and deletes the temp folder without reloading
                // the scene, unlike the success path.
                Debug.LogError("Invalid structure. Import process stopped.");
                unzippingPanel.SetActive(false);
                CleanupTempFolderOnly();
                return;
            }

            Debug.Log("Valid structure found. Proceeding to process files...");
            ProcessExtractedFiles(); // Call AFTER extraction
        }
        catch (System.Exception e)
        {
            unzippingPanel.SetActive(false);
            Debug.LogError("Error extracting ZIP file: " + e.Message);

            // Delete temp folder on error
            CleanupTempFolderOnly();
        }
    }

    /// <summary>
    /// The callback runs CleanupTempFolder even when ProcessPlaylistFiles returns early, so track
    /// folders already moved stay in place while the temp folder is still deleted.
    /// </summary>
    private void ProcessExtractedFiles()
    {
        Debug.Log("Processing extracted files...");

        // The highest existing plID is read before any files move, and ProcessPlaylistFiles
        // numbers the imported playlists upward from it.
        int highestPlID = GetHighestPlID();

        // Move all of the TRACK & PLAYLIST FOLDERS first, before working with the playlists.txt file
        StartCoroutine(ProcessTrackFoldersCoroutine((renamedTracks) =>
        {
            // AFTER TRACK FOLDERS ARE MOVED - NOW handle playlists.txt
            ProcessPlaylistFiles(renamedTracks, highestPlID);

            // From here: delete temp folder
            CleanupTempFolder();
        }));

    }

    /// <summary>
    /// Field names must match the keys in playlists.txt. JsonUtility cannot read a bare top-level
    /// array, so callers wrap the file's array as {"playlists": ...}.
    /// </summary>
    [System.Serializable]
    private class PlaylistsEntry
    {
        public string playlist;
        public int plID;
        public string time;
    }

    [System.Serializable]
    private class PlaylistsWrapper
    {
        public List<PlaylistsEntry> playlists;
    }
    /// <summary>
    /// Each imported entry gets ++highestPlID as its new ID, a "(C) " prefix and time "0". Its
    /// playlist-{oldID}.txt is read from the import folder and written locally as
    /// playlist-{newID}.txt. For example, a local highest of 7 plus imported IDs 1 and 2 gives
    /// playlist-8.txt and playlist-9.txt. A missing source file is skipped, but its ID is already
    /// consumed, so the next entry gets the following number.
    /// </summary>
    private void ProcessPlaylistFiles(Dictionary<string, string> renamedTracks, int highestPlID)
    {
        string importFolder = Path.Combine(tempImportFolder, "DO NOT REMOVE - Playlists");
        string localPlaylistFolder = Path.Combine(Application.persistentDataPath, "Playlists");
        string localPlaylistsTxt = Path.Combine(localPlaylistFolder, "playlists.txt");

        if (!Directory.Exists(importFolder))
        {
            Debug.LogWarning("Playlists folder not found in extracted ZIP.");
            return;
        }

        string importedPlaylistsTxt = Path.Combine(importFolder, "playlists.txt");
        if (!File.Exists(importedPlaylistsTxt))
        {
            Debug.LogError("Imported playlists.txt file not found!");
            return;
        }

        string importedJson = File.ReadAllText(importedPlaylistsTxt);
        var importedList = JsonUtility.FromJson<PlaylistsWrapper>("{\"playlists\":" + importedJson + "}").playlists;

        List<PlaylistsEntry> localList = new List<PlaylistsEntry>();
        // With no local playlists.txt, the merge starts from an empty list, and the result holds
        // only the imported entries.
        if (File.Exists(localPlaylistsTxt))
        {
            string localJson = File.ReadAllText(localPlaylistsTxt);
            localList = JsonUtility.FromJson<PlaylistsWrapper>("{\"playlists\":" + localJson + "}").playlists;
        }

        var newPlaylistEntries = new List<PlaylistsEntry>();


        foreach (var playlistEntry in importedList)
        {
            int newPlID = ++highestPlID;
            string newPlaylistName = "(C) " + playlistEntry.playlist;
            string originalPlayListFile = $"playlist-{playlistEntry.plID}.txt";
            string playListFilePath = Path.Combine(importFolder, originalPlayListFile);

            if (!File.Exists(playListFilePath))
            {
                Debug.LogError("Missing playlist file: " + playListFilePath);
                continue;
            }

            // Read imported playlist contents
            string playListContents = File.ReadAllText(playListFilePath);

            // Replace old track folder names with renamed sanitized ones
            foreach (var track in renamedTracks)
            {
                // Make sure the replaced string is wrapped in quotes
                playListContents = playListContents.Replace($"\"{track.Key}\"", $"\"{track.Value}\"");
            }

            // Save with new plID
            string newFileName = $"playlist-{newPlID}.txt";
            // Before this write, each quoted old folder name in the contents is swapped for its
            // moved name, for example "Song" becoming "Song 2" when a Song folder already existed.
            // Matching with the quotes leaves names that merely contain another name untouched.
            // Folders that failed to move are not in the map, so their names stay as imported.
            File.WriteAllText(Path.Combine(localPlaylistFolder, newFileName), playListContents);

            Debug.Log($"Renamed & moved '{playlistEntry.playlist}' -> {newFileName}");

            newPlaylistEntries.Add(new PlaylistsEntry
            {
                playlist = newPlaylistName,
                plID = newPlID,
                time = "0"
            });
        }

        // Merge and save new playlists.txt
        localList.AddRange(newPlaylistEntries);
        string finalJson = JsonUtility.ToJson(new PlaylistsWrapper { playlists = localList });
        // 13 is the length of {"playlists": and 14 also covers the closing brace. So
        // '{"playlists":[...]}' becomes '[...]', the bare array form the file uses.
        finalJson = finalJson.Substring(13, finalJson.Length - 14); // Remove wrapper brackets
        File.WriteAllText(localPlaylistsTxt, finalJson);

        Debug.Log("Playlists successfully updated with correct names.");
    }
    /// <summary>
    /// Replaces each character the platform disallows in file names with an underscore, then trims
    /// spaces at both ends. The set of invalid characters depends on the operating system.
    /// </summary>
    private string SanitizeFolderName(string folderName)
    {
        return System.IO.Path.GetInvalidFileNameChars()
            .Aggregate(folderName, (current, c) => current.Replace(c.ToString(), "_"))
            .Trim();
    }

    /// <summary>
    /// Each folder move is followed by a 0.1 s wait, so N folders take at least N × 0.1 s before
    /// the callback runs. The callback gets the map even when some moves fail. When the tracks
    /// folder is absent, it gets an empty map at once.
    /// </summary>
    private IEnumerator ProcessTrackFoldersCoroutine(System.Action<Dictionary<string, string>> onComplete)
    {
        string trackFolderPath = Path.Combine(tempImportFolder, "Tracks Go In Here");
        // Track folders go straight into the persistent data root, the same folder that holds the
        // Playlists folder.
        string targetTracksFolder = Application.persistentDataPath;

        Dictionary<string, string> renamedTracks = new Dictionary<string, string>();

        if (!Directory.Exists(trackFolderPath))
        {
            Debug.LogWarning("Tracks folder does not exist in the extracted ZIP.");
            onComplete?.Invoke(renamedTracks);
            yield break;
        }

        string[] trackFolders = Directory.GetDirectories(trackFolderPath);
        foreach (var folder in trackFolders)
        {
            string originalFolderName = Path.GetFileName(folder);
            string newFolderName = SanitizeFolderName(originalFolderName);
            string destFolder = Path.Combine(targetTracksFolder, newFolderName);
            destFolder = GetUniqueFolderName(destFolder);

            try
            {
                Directory.Move(folder, destFolder);
                Debug.Log($"Moved track folder: {originalFolderName} -> {newFolderName}");
                // Maps to the folder actually made, with any suffix from GetUniqueFolderName.
                // Failed moves are left out.
                renamedTracks[originalFolderName] = Path.GetFileName(destFolder); // map old -> new name
            }
            catch (IOException e)
            {
                Debug.LogError($"Error moving track folder {originalFolderName}: {e.Message}");
            }

            yield return new WaitForSeconds(0.1f);
        }

        // Wait until ALL moves done, then invoke callback
        onComplete?.Invoke(renamedTracks);
    }


    /// <summary>
    /// Appends " 2", " 3" and so on to the original path until no directory exists there. With
    /// "Song" and "Song 2" present, "Song" becomes "Song 3". Only directories are checked, so a
    /// file at that path does not count.
    /// </summary>
    private string GetUniqueFolderName(string folderPath)
    {
        string originalPath = folderPath;
        int counter = 2;

        while (Directory.Exists(folderPath))
        {
            folderPath = $"{originalPath} {counter}";
            counter++;
        }

        return folderPath;
    }
    /// <summary>
    /// Only the two top folders are checked here. Their contents, including playlists.txt, are
    /// checked later in ProcessPlaylistFiles.
    /// </summary>
    private bool ValidateExtractedFolders()
    {
        string playlistsFolder = Path.Combine(tempImportFolder, "DO NOT REMOVE - Playlists");
        string tracksFolder = Path.Combine(tempImportFolder, "Tracks Go In Here");

        if (!Directory.Exists(playlistsFolder))
        {
            Debug.LogError("Missing 'DO NOT REMOVE - Playlists' folder in the extracted ZIP.");
            return false;
        }

        if (!Directory.Exists(tracksFolder))
        {
            Debug.LogError("Missing 'Tracks Go In Here' folder in the extracted ZIP.");
            return false;
        }

        Debug.Log("Extracted ZIP contains the expected folder structure.");
        return true;
    }




    /// <summary>
    /// Returns 0 when playlists.txt is missing or cannot be read or parsed. Otherwise it returns
    /// the largest plID, which is 0 for an empty array.
    /// </summary>
    private int GetHighestPlID()
    {
        string playlistsTxtPath = Path.Combine(Application.persistentDataPath, "Playlists", "playlists.txt");

        if (!File.Exists(playlistsTxtPath))
        {
            Debug.LogWarning("No playlists.txt file found. Starting from PLID 0.");
            return 0;
        }

        try
        {
            string jsonData = File.ReadAllText(playlistsTxtPath);
            var wrapper = JsonUtility.FromJson<PlayListWrapper>("{\"entries\":" + jsonData + "}");

            int highestPlID = 0;
            foreach (var entry in wrapper.entries)
            {
                if (entry.plID > highestPlID)
                {
                    highestPlID = entry.plID;
                }
            }

            Debug.Log($"Highest plID found: {highestPlID}");
            return highestPlID;
        }
        catch (System.Exception e)
        {
            Debug.LogError("Error reading playlists.txt: " + e.Message);
            return 0;
        }
    }

    /// <summary>
    /// Differs from CleanupTempFolderOnly by reloading the tracks scene, but only after a
    /// successful delete. A null path counts as missing, so nothing is deleted and no scene loads.
    /// </summary>
    private void CleanupTempFolder()
    {
        try
        {
            if (Directory.Exists(tempImportFolder))
            {
                Directory.Delete(tempImportFolder, true);
                Debug.Log("Deleted temp import folder: " + tempImportFolder);
                UnityEngine.SceneManagement.SceneManager.LoadScene("tracks");
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Error deleting temp folder: " + e.Message);
        }
    }


    /// <summary>
    /// Same shape as PlaylistsEntry and PlaylistsWrapper, but holding an array under the key
    /// "entries". Only GetHighestPlID uses it.
    /// </summary>
    [System.Serializable]
    private class PlayListWrapper
    {
        public PlayListEntry[] entries;
    }

    [System.Serializable]
    private class PlayListEntry
    {
        public string playlist;
        public int plID;
        public string time;
    }


    /// <summary>
    /// Each character is drawn from 62 letters and digits, using a new System.Random on each call.
    /// Five characters give 62^5, about 916 million, possible names.
    /// </summary>
    private string GenerateRandomString(int length)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        char[] stringChars = new char[length];
        System.Random random = new System.Random();

        for (int i = 0; i < length; i++)
        {
            stringChars[i] = chars[random.Next(chars.Length)];
        }

        return new string(stringChars);
    }


}
