using System.IO;
using System.Linq;
using UnityEngine;

public class ImportManager : MonoBehaviour
{
    public static ImportManager Instance { get; private set; }
    private string mainTracksPath;

    void Awake()
    {
        // The first instance wins. Later copies destroy their whole GameObject and return before
        // DontDestroyOnLoad.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
            return;
        }
        DontDestroyOnLoad(gameObject);
    }

    void Start()
    {
        mainTracksPath = Application.persistentDataPath;
    }

    public void ProcessImportedFiles(string sourceFolder, string tempFolder)
    {
        Debug.Log($"Processing files from {sourceFolder} to {tempFolder}");

        // Ensure the source folder exists
        if (!Directory.Exists(sourceFolder))
        {
            Debug.LogError($"Source folder does not exist: {sourceFolder}");
            return;
        }

        // Ensure the target folder exists
        if (!Directory.Exists(tempFolder))
        {
            Directory.CreateDirectory(tempFolder);
            Debug.Log($"Created temp folder: {tempFolder}");
        }

        // ✅ Process only the dragged folders
        string[] trackFolders = Directory.GetDirectories(sourceFolder);
        // Only subfolders are imported; loose files directly in the source folder are left in
        // place.
        foreach (string trackFolder in trackFolders)
        {
            // Extract the folder name
            string folderName = Path.GetFileName(trackFolder);

            // Sanitize the folder name to remove unwanted characters
            string sanitizedFolderName = SanitizeFolderName(folderName);
            string newTrackPath = Path.Combine(tempFolder, sanitizedFolderName);

            // Ensure unique folder name if a duplicate exists
            newTrackPath = GetUniqueFolderName(newTrackPath);

            // ✅ Move the dragged folder into the temp folder first
            try
            {
                // A move, so the track leaves the source folder. Directory.Move throws IOException
                // across volumes or if the target appears, and the track is then skipped.
                Directory.Move(trackFolder, newTrackPath);
                Debug.Log($"Moved track folder to temp: {sanitizedFolderName}");
            }
            catch (IOException e)
            {
                Debug.LogError($"Error moving track folder: {e.Message}");
                continue;
            }

            // ✅ Now process files inside the moved track folder temp directory
            ProcessTrackFiles(newTrackPath);
        }

        // Printed even when some tracks were skipped.
        Debug.Log("All tracks imported successfully.");
    }

    // ✅ Process files inside a track folder: Only rename MP3/WAV files
    void ProcessTrackFiles(string trackFolder)
    {
        // Process and rename .mp3 and .wav files ONLY
        foreach (string audioFile in Directory.GetFiles(trackFolder, "*.*")
                    .Where(f => f.EndsWith(".mp3", System.StringComparison.OrdinalIgnoreCase) || f.EndsWith(".wav", System.StringComparison.OrdinalIgnoreCase))
                    .ToArray())
        {
            string fileName = Path.GetFileName(audioFile);
            string sanitizedFileName = SanitizeFileName(fileName);
            string newFilePath = Path.Combine(trackFolder, sanitizedFileName);

            // Names already clean are left alone. If the cleaned name matches another existing
            // file, File.Move throws and that file keeps its old name.
            if (audioFile != newFilePath)
            {
                try
                {
                    File.Move(audioFile, newFilePath);
                    Debug.Log($"Renamed: {fileName} -> {sanitizedFileName}");
                }
                catch (IOException e)
                {
                    Debug.LogError($"Error renaming file: {e.Message}");
                }
            }
        }
    }

    // ✅ Sanitize folder names to remove unwanted characters
    private string SanitizeFolderName(string folderName)
    {
        string sanitized = System.Text.RegularExpressions.Regex.Replace(folderName, @"[^a-zA-Z0-9 ]", "").Trim();
        // Keeps only ASCII letters, digits and spaces: "My_Song-01" becomes "MySong01". Nothing
        // left gives "Track".
        return sanitized.Length > 0 ? sanitized : "Track";
    }

    // ✅ Sanitize file names to remove unwanted characters
    private string SanitizeFileName(string fileName)
    {
        string nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);

        string sanitizedName = System.Text.RegularExpressions.Regex.Replace(nameWithoutExt, @"[^a-zA-Z0-9 ]", "").Trim();
        // The extension keeps its dot and case; a name that cleans to empty yields just the
        // extension, such as ".mp3".
        return sanitizedName + extension;
    }

    // ✅ Generate a unique folder name if a duplicate already exists
    private string GetUniqueFolderName(string baseFolderPath)
    {
        string uniqueFolderPath = baseFolderPath;
        // Suffixes start at 2: "Track", then "Track 2", "Track 3".
        int counter = 2;

        while (Directory.Exists(uniqueFolderPath))
        {
            uniqueFolderPath = $"{baseFolderPath} {counter}";
            counter++;
        }

        return uniqueFolderPath;
    }
}
