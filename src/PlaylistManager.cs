using System.IO;
using TMPro;
using UnityEngine;

/// <summary>
/// The library lists: a track row per song folder in the data folder and a PlayListItem row per
/// entry of Playlists/playlists.txt, and the songs of the playlist being viewed.
/// </summary>
public class PlaylistManager : MonoBehaviour
{
    [Header("Tracks")]
    public GameObject trackPrefab;      // TrackListingManager, PlayListTrack and AddRemoveTrack
    public Transform trackListHolder;

    [Header("Playlists")]
    public GameObject playlistPrefab;   // PlayListItem
    public Transform playlistHolder;

    [Header("View")]
    public TextMeshProUGUI playlistTitle;
    public TextMeshProUGUI playlistSongs;

    private void Start()
    {
        LoadTracks();
        LoadPlaylists();
    }

    /// <summary>
    /// Every folder of the data folder is a song except Playlists, drums and the import_* temp
    /// folders. The row's label is the folder name.
    /// </summary>
    private void LoadTracks()
    {
        AudioExporter audioExporter = FindObjectOfType<AudioExporter>();
        string[] folders = Directory.GetDirectories(Application.persistentDataPath);
        System.Array.Sort(folders);

        foreach (string folder in folders)
        {
            string folderName = Path.GetFileName(folder);
            if (folderName == "Playlists" || folderName == "drums" || folderName.StartsWith("import_"))
                continue;

            GameObject row = Instantiate(trackPrefab, trackListHolder);
            row.GetComponent<TrackListingManager>().trackName.text = folderName;

            AddRemoveTrack addRemove = row.GetComponent<AddRemoveTrack>();
            addRemove.folderName = folderName;
            addRemove.audioExporter = audioExporter;
        }
    }

    public void EmptyLists()
    {
        for (int i = playlistHolder.childCount - 1; i >= 0; i--)
            Destroy(playlistHolder.GetChild(i).gameObject);
    }

    public void LoadPlaylists()
    {
        string playlistsFilePath = Path.Combine(Application.persistentDataPath, "Playlists", "playlists.txt");
        PlayListItem.PlayLists[] theList = JsonHelper.getJsonArray<PlayListItem.PlayLists>(File.ReadAllText(playlistsFilePath));

        foreach (PlayListItem.PlayLists pl in theList)
        {
            GameObject row = Instantiate(playlistPrefab, playlistHolder);
            PlayListItem item = row.GetComponent<PlayListItem>();
            item.playlistID = pl.plID;
            item.playlistNameTxt.text = pl.playlist;
        }
    }

    public void LoadPlaylistTracks(int id, string title)
    {
        playlistTitle.text = title;

        string playlistPath = Path.Combine(Application.persistentDataPath, "Playlists", $"playlist-{id}.txt");
        if (!File.Exists(playlistPath))
        {
            Debug.LogError($"Playlist file not found for ID {id}.");
            playlistSongs.text = "";
            return;
        }

        PlayListItem.Songs[] songs = JsonHelper.getJsonArray<PlayListItem.Songs>(File.ReadAllText(playlistPath));
        string text = "";
        foreach (PlayListItem.Songs s in songs)
            text = text + s.Song + "\n";
        playlistSongs.text = text;
    }
}
