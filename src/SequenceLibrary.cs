/*
 * Scans a folder under the persistent data path for JSON drum sequences, then rebuilds an id-keyed
 * dictionary, a load-order list and one button per sequence under the holder. Loading runs as a
 * coroutine spread over frames, handling filesPerFrame files before each yield. Clicking a button
 * hands that sequence to the step sequencer.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using TMPro;
using UnityEngine.Events;

public class SequenceLibrary : MonoBehaviour
{
    /// <summary>
    /// Values of zero or less still yield after every file, because the counter reaches 1 and 1
    /// &gt;= 0.
    /// </summary>
    public int filesPerFrame = 1;
    
    public string folderName = "drums";
    public Transform listingHolder;
    public GameObject listItemPrefab;
    /// <summary>
    /// A duplicate id overwrites the earlier entry, while order still records both, so order can
    /// hold repeats.
    /// </summary>
    public Dictionary<string, SequenceData> dict = new Dictionary<string, SequenceData>();
    public List<string> order = new List<string>();
    public StepSequencer stepSequencer;
    private Coroutine loadRoutine;

    private void Awake()
    {
        if (stepSequencer == null)
            stepSequencer = FindObjectOfType<StepSequencer>();
    }

    public void RefreshLibrary()
    {
        // A refresh stops the one still loading, so only one rebuilds the list.
        if (loadRoutine != null)
            StopCoroutine(loadRoutine);
        loadRoutine = StartCoroutine(LoadLibraryOneByOne());
    }

    private IEnumerator LoadLibraryOneByOne()
    {
        // Clearing runs before the first yield, so callers see empty collections as soon as a
        // refresh starts.
        dict.Clear();
        order.Clear();

        // Clear UI
        if (listingHolder != null)
        {
            // Destroy takes effect at the end of the frame, so the old buttons briefly sit beside
            // the first new one.
            for (int i = listingHolder.childCount - 1; i >= 0; i--)
                Destroy(listingHolder.GetChild(i).gameObject);
        }

        string folderPath = Path.Combine(Application.persistentDataPath, folderName);
        if (!Directory.Exists(folderPath))
            Directory.CreateDirectory(folderPath);

        string[] files = Directory.GetFiles(folderPath, "*.json");
        System.Array.Sort(files);
        // Reversing the sorted paths gives descending name order, e.g. b.json is listed before
        // a.json.
        System.Array.Reverse(files);

        int countThisFrame = 0;

        foreach (var path in files)
        {
            string json;
            // Files that cannot be read or parsed are skipped without any message.
            try { json = File.ReadAllText(path); }
            catch { continue; }

            SequenceData data = null;
            try { data = JsonUtility.FromJson<SequenceData>(json); }
            catch { continue; }

            if (data == null) continue;

            if (string.IsNullOrEmpty(data.id))
                data.id = Path.GetFileNameWithoutExtension(path);

            if (string.IsNullOrEmpty(data.displayName))
                data.displayName = data.id;

            dict[data.id] = data;
            order.Add(data.id);

            // Create button
            if (listingHolder != null && listItemPrefab != null)
            {
                var go = Instantiate(listItemPrefab, listingHolder);

                var txt = go.GetComponentInChildren<TMP_Text>(true);
                if (txt != null)
                    txt.text = $"{data.displayName} ({data.bars} bar{(data.bars == 1 ? "" : "s")})";

                var btn = go.GetComponentInChildren<UnityEngine.UI.Button>(true);
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                    // Each closure keeps its own data, because a foreach variable is fresh on
                    // every iteration.
                    btn.onClick.AddListener(() =>
                    {
                        if (stepSequencer != null)
                            stepSequencer.LoadSequenceData(data);
                    });
                }
            }

            countThisFrame++;
            if (countThisFrame >= filesPerFrame)
            {
                countThisFrame = 0;
                yield return null;
            }
        }
    }
}
