/*
 * Drives one track row whose data lives in a folder under Application.persistentDataPath, named
 * exactly by trackName.text, which every path below is built from. Start wires the buttons. Audio
 * replacement goes through a desktop file panel or a mobile picker: ReplaceOldAudioFile deletes
 * the old mp3/wav files and copies the new file in, and RefreshAudioButtons then switches between
 * the replace and drums buttons. Renaming moves the folder and rewrites quoted names in the
 * playlist .txt files. EditTrackName must run before SaveTrackName or CancelEdit because it stores
 * oldName. Lyrics are edited through a shared LyricsEditor using the first .txt file in the
 * folder.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.IO;
using System.Text.RegularExpressions;
using SFB;

public class TrackListingManager : MonoBehaviour
{

    [Header("Buttons")]
    public Button replaceTrackButton; // Button for replacing/adding the audio file
    public Button deleteButton;
    public Button saveButton;
    public Button editButton;
    public Button cancelEditButton;
    public Button drums;

    [Header("UI")]
    public TMP_InputField inputField; // Input field for editing the track name
    public TextMeshProUGUI trackName; // Text containing the track name

    public LyricsEditor lyricsEditor;

    private string oldName;

    private void Start()
    {
        // Every row clears the "SongName" pref as it starts, and LoadDrums sets it again just
        // before switching scenes.
        PlayerPrefs.SetString("SongName", null);
        // Passing true includes inactive objects, so the editor is found even while its panel is
        // hidden.
        lyricsEditor = FindObjectOfType<LyricsEditor>(true);
        inputField.gameObject.SetActive(false);
        saveButton.gameObject.SetActive(false);
        cancelEditButton.gameObject.SetActive(false);
        drums.gameObject.SetActive(false);

        replaceTrackButton.onClick.AddListener(ReplaceTrack);
        editButton.onClick.AddListener(EditTrackName);
        saveButton.onClick.AddListener(SaveTrackName);
        deleteButton.onClick.AddListener(DeleteTrack);
        cancelEditButton.onClick.AddListener(CancelEdit);
        drums.onClick.AddListener(LoadDrums);
        inputField.onValueChanged.AddListener(ValidateInput);

        // Button visibility depends on what is currently in the track folder, so it is checked
        // once at startup and again after each change.
        RefreshAudioButtons();
    }

    // Load the drums scene for this track
    private void LoadDrums()
    {
        // The beats scene receives the track through this pref; the same text is the folder name
        // under persistentDataPath.
        PlayerPrefs.SetString("SongName", trackName.text);
        SceneManager.LoadScene("beats");
    }

    // Decide which audio-related button should be visible.
    // - Replace button: only if .mp3 or .wav exists in the folder
    // - Drums button: only if .mp3/.wav does NOT exist in the folder
    private void RefreshAudioButtons()
    {
        // When the folder is missing, TrackFolderHasAudio returns false, so only the drums button
        // shows.
        string trackFolder = Path.Combine(Application.persistentDataPath, trackName.text);
        bool hasAudio = TrackFolderHasAudio(trackFolder);

        if (replaceTrackButton != null) replaceTrackButton.gameObject.SetActive(hasAudio);
        drums.gameObject.SetActive(!hasAudio);
    }

    private bool TrackFolderHasAudio(string trackFolderPath)
    {
        if (string.IsNullOrEmpty(trackFolderPath)) return false;
        if (!Directory.Exists(trackFolderPath)) return false;
        try
        {
            // Only the top folder is searched and case is ignored, so "Song.MP3" counts. Any
            // exception, such as denied access, is treated as no audio.
            return Directory.EnumerateFiles(trackFolderPath, "*.*", SearchOption.TopDirectoryOnly)
                .Any(f => f.EndsWith(".mp3", System.StringComparison.OrdinalIgnoreCase)
                       || f.EndsWith(".wav", System.StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    // Replace/add the audio file in the track folder (deletes existing .mp3/.wav first).
    // iOS/Android use NativeFilePicker. The picked file is copied into
    // Application.persistentDataPath/<trackName>/.
    public void ReplaceTrackForMobile()
    {
        // Without permission, it asks once and returns without opening the picker, so the user has
        // to tap again after granting.
        if (NativeFilePicker.CheckPermission() != NativeFilePicker.Permission.Granted)
        {
            NativeFilePicker.RequestPermission();
            return;
        }

        // Android filters by MIME type and iOS by type identifier. On any other platform the
        // method returns before the picker opens.
        string[] allowedTypes;
        if (Application.platform == RuntimePlatform.Android)
        {
            allowedTypes = new string[] { "audio/mpeg", "audio/wav" };
        }
        else if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            allowedTypes = new string[] { "public.audio", "public.mp3", "com.microsoft.waveform-audio" };
        }
        else
        {
            return;
        }

        NativeFilePicker.PickFile((path) =>
        {
            // An empty or null path means the user cancelled, so nothing is deleted.
            if (!string.IsNullOrEmpty(path))
            {
                ReplaceOldAudioFile(path);
                RefreshAudioButtons();
            }
        }, allowedTypes);
    }

    private void ReplaceTrack()
    {
        ShowFileBrowserForTrackReplacement();
    }

    // Open the native file dialog (StandaloneFileBrowser)
    private void ShowFileBrowserForTrackReplacement()
    {
        var extensions = new[]
        {
            new ExtensionFilter("Audio Files", "mp3", "wav"),
            new ExtensionFilter("All Files", "*")
        };

        // The false argument allows only one selection, so only paths[0] is used.
        string[] paths = StandaloneFileBrowser.OpenFilePanel("Select New Audio File", "", extensions, false);

        if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
        {
            Debug.Log("No file selected.");
            return;
        }

        string newFilePath = paths[0];
        ReplaceOldAudioFile(newFilePath);
        RefreshAudioButtons();
    }

    // Core replace logic shared by desktop and mobile pickers.
    // trackFolder name is derived from the track name text (trackName.text).
    private void ReplaceOldAudioFile(string newFilePath)
    {
        string trackFolderName = trackName.text;
        string trackFolderPath = Path.Combine(Application.persistentDataPath, trackFolderName);

        // The track folder must already exist. Otherwise nothing is deleted or copied and only an
        // error is logged.
        if (Directory.Exists(trackFolderPath))
        {
            // Remove existing mp3/wav from the track folder
            RemoveOldAudioFiles(trackFolderPath);

            string fileName = SanitizeFileName(newFilePath);
            string destinationPath = Path.Combine(trackFolderPath, fileName);

            try
            {
                // Copy does not overwrite and throws IOException when the destination exists. Only
                // IOException is caught here.
                File.Copy(newFilePath, destinationPath);
            }
            catch (IOException e)
            {
                Debug.LogError($"Error replacing file: {e.Message}");
            }
        }
        else
        {
            Debug.LogError("Track folder not found.");
        }
    }

    private void RemoveOldAudioFiles(string trackFolderPath)
    {
        // Every file is listed and then filtered by extension, ignoring case, which matches the
        // check in TrackFolderHasAudio.
        var oldFiles = Directory.GetFiles(trackFolderPath, "*.*")
            .Where(file => file.EndsWith(".mp3", System.StringComparison.OrdinalIgnoreCase) ||
                           file.EndsWith(".wav", System.StringComparison.OrdinalIgnoreCase))
            .ToArray();

        foreach (var file in oldFiles)
        {
            try { File.Delete(file); }
            catch (IOException e) { Debug.LogError($"Error deleting file: {e.Message}"); }
        }
    }

    private string SanitizeFileName(string filePath)
    {
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
        string extension = Path.GetExtension(filePath);
        // Each character other than a letter, digit or hyphen becomes a space, and the extension
        // is kept as it is. For example, "My Song (Live)!.mp3" becomes "My Song  Live  .mp3".
        string cleanedFileName = Regex.Replace(fileNameWithoutExtension, @"[^a-zA-Z0-9-]", " ");
        return cleanedFileName + extension;
    }

    private void ValidateInput(string text)
    {
        // Characters are removed here, not replaced. If writing inputField.text raises
        // onValueChanged again, the text is already clean and nothing changes.
        string sanitizedText = Regex.Replace(text, @"[^a-zA-Z0-9 _-]", "");
        if (sanitizedText != text)
            inputField.text = sanitizedText;
    }

    public void EditTrackName()
    {
        editButton.gameObject.SetActive(false);
        saveButton.gameObject.SetActive(true);
        cancelEditButton.gameObject.SetActive(true);
        inputField.gameObject.SetActive(true);
        inputField.text = trackName.text;

        trackName.gameObject.SetActive(false);
        // oldName is the folder that SaveTrackName renames and the text that CancelEdit restores.
        oldName = trackName.text;

        inputField.interactable = true;
        inputField.Select();
        inputField.ActivateInputField();
    }

    public void SaveTrackName()
    {
        // The input is trimmed and then filtered like ValidateInput, so "  My_Song! " becomes
        // "My_Song".
        string sanitizedName = Regex.Replace(inputField.text.Trim(), @"[^a-zA-Z0-9 _-]", "");
        // The label changes only if the name differs and the folder move succeeded. An empty
        // result combines to persistentDataPath itself, which already exists, so the rename
        // returns false.
        if (oldName != sanitizedName && RenameDirectoryAndUpdateJson(oldName, sanitizedName))
            trackName.text = sanitizedName;

        editButton.gameObject.SetActive(true);
        saveButton.gameObject.SetActive(false);
        cancelEditButton.gameObject.SetActive(false);
        inputField.gameObject.SetActive(false);
        trackName.gameObject.SetActive(true);

        // A successful rename points the label at a different folder, so the audio check runs
        // again.
        RefreshAudioButtons();
    }

    public void CancelEdit()
    {
        // Only the input is reset. The label was never changed while editing.
        inputField.text = oldName;

        editButton.gameObject.SetActive(true);
        saveButton.gameObject.SetActive(false);
        cancelEditButton.gameObject.SetActive(false);
        inputField.gameObject.SetActive(false);
        trackName.gameObject.SetActive(true);
    }

    private bool RenameDirectoryAndUpdateJson(string oldTrackName, string newTrackName)
    {
        string basePath = Application.persistentDataPath;
        string oldPath = Path.Combine(basePath, oldTrackName);
        string newPath = Path.Combine(basePath, newTrackName);

        // The move happens only when the target folder is absent, so an existing track's folder is
        // never merged into or overwritten.
        if (Directory.Exists(oldPath) && !Directory.Exists(newPath))
        {
            Directory.Move(oldPath, newPath);
            // Playlists are rewritten only after the folder has moved.
            UpdateTrackNameInJson(oldTrackName, newTrackName);
            return true;
        }
        return false;
    }

    private void UpdateTrackNameInJson(string oldName, string newName)
    {
        // The Playlists folder must exist. Otherwise GetFiles throws after the track folder has
        // already been moved.
        string[] files = Directory.GetFiles(Application.persistentDataPath + "/Playlists", "*.txt");

        foreach (var file in files)
        {
            string content = File.ReadAllText(file);
            // Only the whole quoted name matches, so renaming "Old" changes "\"Old\"" but leaves
            // "\"Old Song\"" alone.
            if (content.Contains("\"" + oldName + "\""))
            {
                content = content.Replace("\"" + oldName + "\"", "\"" + newName + "\"");
                File.WriteAllText(file, content);
            }
        }
    }

    public void DeleteTrack()
    {
        string trackFolderName = this.trackName.text;
        string trackFolderPath = Path.Combine(Application.persistentDataPath, trackFolderName);

        // The delete is recursive. The row is destroyed even when no folder existed.
        if (Directory.Exists(trackFolderPath))
            Directory.Delete(trackFolderPath, true);

        Destroy(gameObject);
    }

    public void EditFile()
    {
        string trackFolderName = this.trackName.text;
        string trackFolderPath = Path.Combine(Application.persistentDataPath, trackFolderName);
        // Only the first .txt file is used, and GetFiles does not promise any order.
        string[] txtFiles = Directory.Exists(trackFolderPath) ? Directory.GetFiles(trackFolderPath, "*.txt") : new string[0];
        lyricsEditor.trackName.text = $"Edit lyrics for: {trackName.text}";
        // The editor is given this row alongside the heading text.
        lyricsEditor.editSongListButton = this;
        if (Directory.Exists(trackFolderPath) && txtFiles.Length > 0)
        {
            string filePath = txtFiles[0];

            Debug.Log("Our folder is: " + trackFolderPath);

            string lyricsContent = File.ReadAllText(filePath);
            lyricsEditor.lyricsFilePath = filePath;
            lyricsEditor.gameObject.SetActive(true);
            lyricsEditor.lyricsInputField.text = lyricsContent;
            Debug.Log("Lyrics loaded for editing.");
        }
        else
        {
            Debug.LogWarning($"No lyrics file found in folder: {trackFolderPath}");
            // This branch does not set lyricsFilePath, so the editor keeps whatever path it held
            // before.
            lyricsEditor.lyricsInputField.text = "Add your lyrics here.";
            lyricsEditor.gameObject.SetActive(true);
        }
    }

    public void CancelLyrics()
    {
        lyricsEditor.lyricsInputField.text = "";
        // Without includeInactive this finds only an active LyricsFinder.
        FindObjectOfType<LyricsFinder>().ClearInputs();
        lyricsEditor.gameObject.SetActive(false);
    }

    public void SaveLyrics()
    {
        string trackFolderName = this.trackName.text;
        string trackFolderPath = Path.Combine(Application.persistentDataPath, trackFolderName);
        string[] txtFiles = Directory.Exists(trackFolderPath) ? Directory.GetFiles(trackFolderPath, "*.txt") : new string[0];
        // When no .txt file exists, a new lyrics.txt is written in the track folder.
        string filePath = txtFiles.Length > 0 ? txtFiles[0] : Path.Combine(trackFolderPath, "lyrics.txt");

        // The write needs the folder to exist. Either way the inputs are cleared and the editor
        // closes.
        if (Directory.Exists(trackFolderPath))
        {
            File.WriteAllText(filePath, lyricsEditor.lyricsInputField.text);
            Debug.Log("Lyrics saved to file: " + filePath);
        }
        else
            Debug.LogError("Folder not found: " + trackFolderPath);

        FindObjectOfType<LyricsFinder>().ClearInputs();
        lyricsEditor.gameObject.SetActive(false);
    }
}
