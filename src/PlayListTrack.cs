/*
 * Finds every playlist that contains this row's song and shows them in the shared list panel.
 * getList reads playlists.txt, opens each playlist's playlist-{ID}.txt, compares each stored song
 * name exactly with songName and writes either a bulleted list or a not-found message into the
 * panel's text.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.IO;
using System.Collections.Generic;

public class PlayListTrack : MonoBehaviour
{
    public string songName;
    public PresentList presentList;
    public TextMeshProUGUI showListtxt;

    private List<string> inList = new List<string>();
    private string folderpath;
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

    }

    public Songs[] list;
    public string[] songNames;
    private string showList;


    void Start()
    {
        songName = GetComponentInChildren<TextMeshProUGUI>().text;
        // Passing true makes the search include inactive objects, so the panel is found even while
        // it is hidden.
        presentList = UnityEngine.Object.FindObjectOfType<PresentList>(true);
    }

    public void getList()
    {
        showList = "";
        inList.Clear();
        folderpath = Application.persistentDataPath;
        string filePath = Path.Combine(folderpath, "Playlists", "playlists.txt");
        string readArray;
        StreamReader inp_stm = new StreamReader(filePath);
        readArray = inp_stm.ReadToEnd();
        FileInfo fileInfo = new FileInfo(filePath);
        // Clears the read-only attribute on playlists.txt so later writes to it do not fail.
        fileInfo.IsReadOnly = false;
        inp_stm.Close();
        PlayLists[] theList = JsonHelper.getJsonArray<PlayLists>(readArray);
        foreach (PlayLists pl in theList)
        {
            folderpath = Application.persistentDataPath;
            filePath = Path.Combine(folderpath, "Playlists", "playlist-" + pl.plID + ".txt");
            inp_stm = new StreamReader(filePath);
            readArray = inp_stm.ReadToEnd();
            inp_stm.Close();
            list = JsonHelper.getJsonArray<Songs>(readArray);
            foreach (Songs s in list)
            {
                // A song listed twice in one playlist adds that playlist's name twice.
                if (s.Song == songName)
                {
                    inList.Add(pl.playlist);
                }
            }

        }
        presentList.gameObject.SetActive(true);
        if (inList.Count > 0)
        {
            // For song Intro in playlists A and B this yields "<b>Intro:</b> \n• A \n• B \n", with
            // the bold coming from TextMesh Pro rich text.
            showList = "<b>" + songName + ":</b> \n";
            foreach (string l in inList)
            {
                showList = showList + "• " + l + " \n";
            }
        }
        else
        {
            showList = songName + "\n is not in any list";
        }
        presentList.listText.text = showList;

    }

}
