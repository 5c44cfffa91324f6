/*
 * Drives one row of the playlist list: it wires the row's buttons, switches between showing the
 * name and an edit field, and keeps playlists.txt in the persistent data folder in step with
 * renames and deletions. A rename patches the stored text in place, while a delete rebuilds the
 * whole array, removes the row's track file, asks the scene's PlaylistManager to reload its lists
 * and then destroys the row. Viewing hands the ID and name to PlaylistManager, and playing passes
 * them to the player scene through PlayerPrefs.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using TMPro;
using System.IO;
using System;
using UnityEngine.SceneManagement;


public class PlayListItem : MonoBehaviour
{
    [System.Serializable]
    public struct PlayLists
    {
        public string playlist;
        public int plID;
        public string time;

    }
    [System.Serializable]
    public struct Songs
    {
        public string Song;
        public float Speed;
    }

    public TextMeshProUGUI playlistNameTxt;
    public Button saveButton;
    public Button cancelButton;
    /// <summary>
    /// Key that ties this row to its entry in playlists.txt and to its playlist-{ID}.txt track
    /// file.
    /// </summary>
    public int playlistID;
    public Button deleteButton;
    public Button editButton;
    public Button viewButton;
    public Button playButton;
    public TMP_InputField playlistNameField; 

    /// <summary>
    /// Name shown when editing began; the saved JSON entry is looked up by this value, so it must
    /// match what is on disk.
    /// </summary>
    private string originalName;

   
    void Start()
    {
        deleteButton.onClick.AddListener(DeletePlaylist);
        editButton.onClick.AddListener(EditPlaylist);
        saveButton.onClick.AddListener(SavePlaylistName);
        cancelButton.onClick.AddListener(CancelEdit);
        viewButton.onClick.AddListener(ViewPlaylist);
        playButton.onClick.AddListener(PlayPlaylist);

        // Initially hide the editable fields
        saveButton.gameObject.SetActive(false);
        cancelButton.gameObject.SetActive(false);
        playlistNameField.gameObject.SetActive(false);
    }

    void EditPlaylist()
    {
        playlistNameTxt.gameObject.SetActive(false); 
        playlistNameField.text = playlistNameTxt.text; 
        originalName = playlistNameField.text; 

        // Show editable fields
        playlistNameField.gameObject.SetActive(true); 
        editButton.gameObject.SetActive(false);
        saveButton.gameObject.SetActive(true);
        cancelButton.gameObject.SetActive(true);
        playButton.gameObject.SetActive(false);
        viewButton.gameObject.SetActive(false);
    }

    void SavePlaylistName()
    {
        string newName = playlistNameField.text.Trim(); 
        // An unchanged or blank name writes nothing; either way the row leaves edit mode.
        if (newName != originalName && !string.IsNullOrEmpty(newName))
        {
            UpdatePlaylistNameInJson(originalName, newName); 
            playlistNameTxt.text = newName; 
            originalName = newName; 

            Debug.Log("Playlist name updated to: " + newName);
        }

        playButton.gameObject.SetActive(true);
        viewButton.gameObject.SetActive(true);
        ResetUIAfterEdit();
    }
   
    void CancelEdit()
    {
        playlistNameField.gameObject.SetActive(false); 
        playlistNameTxt.gameObject.SetActive(true); 
        playButton.gameObject.SetActive(true);
        viewButton.gameObject.SetActive(true);
        ResetUIAfterEdit();
    }

    
    void ResetUIAfterEdit()
    {
        playlistNameField.gameObject.SetActive(false); 
        playlistNameTxt.gameObject.SetActive(true); 
        saveButton.gameObject.SetActive(false); 
        cancelButton.gameObject.SetActive(false); 
        editButton.gameObject.SetActive(true); 
    }

    void UpdatePlaylistNameInJson(string oldName, string newName)
    {
        // Define the path to the JSON file
        string jsonFilePath = Path.Combine(Application.persistentDataPath, "Playlists", "playlists.txt");

        if (File.Exists(jsonFilePath))
        {
            string fileContent = File.ReadAllText(jsonFilePath);
            // Matches the exact compact fragment, with no spaces, that DeletePlaylist writes; for
            // a playlist named Rock with ID 3 this is "playlist":"Rock","plID":3, and including
            // the ID stops another playlist with the same name from matching.
            string oldPlaylistJson = "\"playlist\":\"" + JsonEscape(oldName) + "\",\"plID\":" + playlistID + ",";
            string newPlaylistJson = "\"playlist\":\"" + JsonEscape(newName) + "\",\"plID\":" + playlistID + ","; 
            // If the file is laid out differently the fragment is not found, nothing is written
            // and only a warning is logged.
            if (fileContent.Contains(oldPlaylistJson))
            {
                fileContent = fileContent.Replace(oldPlaylistJson, newPlaylistJson); 
                File.WriteAllText(jsonFilePath, fileContent); 

                Debug.Log("Updated JSON with new playlist name.");
            }
            else
            {
                Debug.LogWarning("Original playlist name not found in JSON.");
            }
        }
        else
        {
            Debug.LogError("Playlist JSON file not found.");
        }
    }

    // A name written into the JSON text by hand: quotes and backslashes are escaped.
    static string JsonEscape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    void DeletePlaylist()
    {
        string playlistsFilePath = Path.Combine(Application.persistentDataPath, "Playlists", "playlists.txt");
        StreamReader inp_stm = new StreamReader(playlistsFilePath);
        Debug.Log("I pressed the delete button");
        string readArray = inp_stm.ReadToEnd();
        inp_stm.Close();
        // The file is read fully and closed before it is rewritten below, because the writer
        // truncates it.
        PlayLists[] theList = JsonHelper.getJsonArray<PlayLists>(readArray);

        // Delete the playlist track file
        string playlistTrackFilePath = Path.Combine(Application.persistentDataPath, "Playlists", $"playlist-{playlistID}.txt");
        if (File.Exists(playlistTrackFilePath))
        {
            File.Delete(playlistTrackFilePath);
            Debug.Log("Deleted playlist file: " + playlistTrackFilePath);
        }

        string tmp = "";


        // Remove the playlist from playlists.txt
        foreach (PlayLists pl in theList)
        {
            if (pl.plID != playlistID)
            {
                // Each kept entry is rebuilt by hand in the same compact layout the rename lookup
                // expects, starting with a comma and ending with a carriage return.
                tmp = tmp + ",{\"playlist\":\"" + JsonEscape(pl.playlist) + "\",\"plID\":" + pl.plID + ",\"time\":\"" + pl.time + "\"}\r";
            }
        }
        // Dropping the leading comma leaves a valid array; with no playlists left the result is
        // just [].
        if (tmp.StartsWith(","))
        {
            tmp = tmp.Substring(1);
        }
        tmp = "[" + tmp + "]";
        using (StreamWriter outputFile = new StreamWriter(playlistsFilePath, false))
        {
            outputFile.Write(tmp);
            outputFile.Close();
        }
        // The lists are emptied and reloaded so the other rows reflect the rewritten file before
        // this row destroys itself.
        UnityEngine.Object.FindObjectOfType<PlaylistManager>().EmptyLists();
        UnityEngine.Object.FindObjectOfType<PlaylistManager>().LoadPlaylists();

        Destroy(gameObject);

    }


    void ViewPlaylist()
    {
        Debug.Log("View playlist with ID: " + playlistID);

        // Load the playlist tracks
        UnityEngine.Object.FindObjectOfType<PlaylistManager>().LoadPlaylistTracks(playlistID, playlistNameTxt.text);

    }

    void PlayPlaylist()
    {
        // Stored before the scene load so the values persist for whatever reads them in the player
        // scene.
        PlayerPrefs.SetInt("playlistID", playlistID);
        PlayerPrefs.SetString("playlistTitle", playlistNameTxt.text);
        SceneManager.LoadScene("player");
    }
}
