using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// One groove tile (Resources "DrumPattern"), used both in the library list and on the song lane.
/// A click on a library tile loads it into the grid; dragging it onto the lane adds a copy there.
/// Lane tiles can be dragged to another place or off the lane, and a click selects one (and, while
/// the song plays, moves playback to it).
/// </summary>
public class DrumPatternUI : MonoBehaviour,
    IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public StepSequencer.DrumPattern data;

    [Header("Tile parts")]
    public Image laneBg;
    public TMP_Text nameText;
    public TMP_Text barsText;
    public TMP_Text grooveNumber;   // start time on the lane
    public Button deleteButton;
    public GameObject selectedMark;

    [Header("Lane size")]
    [SerializeField] private float barWidth = 40f;
    [SerializeField] private float pulseScale = 0.05f;

    private string jsonPath = "";
    private StepSequencer owner;
    private Color baseColour = Color.white;
    private Color laneDefault = Color.white;
    private float pulse = 0f;

    void Awake()
    {
        if (laneBg != null) baseColour = laneBg.color;
        laneDefault = baseColour;
    }

    public void Bind(StepSequencer.DrumPattern p, string jsonPath, StepSequencer owner)
    {
        data = p;
        this.jsonPath = jsonPath ?? "";
        this.owner = owner;

        // The start time is only shown on the lane, where RenumberTimelineLane fills it.
        if (grooveNumber != null) grooveNumber.text = "";

        RefreshTexts();
        RestImage();

        if (deleteButton != null)
        {
            deleteButton.onClick.RemoveAllListeners();
            deleteButton.onClick.AddListener(DeleteFromLibrary);
            // Only library tiles delete their file; a lane tile is removed by dragging it off.
            deleteButton.gameObject.SetActive(!IsOnLane());
        }
    }

    private bool IsOnLane()
    {
        return owner != null && owner.songLaneRoot != null && transform.parent == owner.songLaneRoot;
    }

    #region visuals
    public void RefreshTexts()
    {
        if (data == null) return;

        string title = string.IsNullOrEmpty(data.displayName) ? data.id : data.displayName;
        int bars = data.bars <= 0 ? 1 : data.bars;

        if (nameText != null) nameText.text = title;
        if (barsText != null) barsText.text = $"{bars} bar{(bars == 1 ? "" : "s")}";
    }

    /// <summary>
    /// Sizes a lane tile by its bars at the timeline's zoom, and registers it with ResizeTimeline
    /// so later zoom changes reach it.
    /// </summary>
    public void ResizeForLane()
    {
        float zoom = 1f;
        ResizeTimeline resizer = FindObjectOfType<ResizeTimeline>();
        if (resizer != null)
        {
            if (resizer.drumPatterns == null)
                resizer.drumPatterns = new System.Collections.Generic.List<DrumPatternUI>();
            if (!resizer.drumPatterns.Contains(this))
                resizer.drumPatterns.Add(this);

            if (resizer.zoomSlider != null && resizer.zoomSlider.value > 0f)
                zoom = resizer.zoomSlider.value;
        }

        ResizeFromZoom(zoom);
    }

    public void ResizeFromZoom(float zoom)
    {
        if (data == null) return;

        int bars = data.bars <= 0 ? 1 : Mathf.Clamp(data.bars, 1, 8);
        float width = bars * barWidth * zoom;

        RectTransform rt = GetComponent<RectTransform>();
        if (rt != null) rt.sizeDelta = new Vector2(width, rt.sizeDelta.y);

        LayoutElement le = GetComponent<LayoutElement>();
        if (le != null) le.preferredWidth = width;
    }

    /// <summary>
    /// Keeps the groove's own colour as the tile's resting colour. It is taken from the data, not
    /// from the image, so a tile cached while pulsing or paused (orange) still returns to its
    /// colour.
    /// </summary>
    public void CacheLaneDefault()
    {
        Color c;
        if (data != null && !string.IsNullOrEmpty(data.colourHex) && ColorUtility.TryParseHtmlString(data.colourHex, out c))
            laneDefault = c;
        else
            laneDefault = baseColour;
    }

    public void ResetBGColor()
    {
        pulse = 0f;
        transform.localScale = Vector3.one;
        if (laneBg != null) laneBg.color = laneDefault;
    }

    public void RestImage()
    {
        if (selectedMark != null) selectedMark.SetActive(false);
    }

    /// <summary>Colours the playing tile between its own colour and the playing colour.</summary>
    public void SetLanePulse(float amount, Color playingColour)
    {
        pulse = Mathf.Clamp01(amount);
        if (laneBg != null) laneBg.color = Color.Lerp(laneDefault, playingColour, pulse);
    }

    /// <summary>Swells the playing tile with the beat pulse.</summary>
    public void PulseLane()
    {
        transform.localScale = Vector3.one * (1f + pulseScale * pulse);
    }
    #endregion

    #region pointer
    public void OnPointerClick(PointerEventData eventData)
    {
        if (owner == null || data == null) return;

        if (!IsOnLane())
        {
            owner.LoadPatternData(data, jsonPath);
            return;
        }

        if (selectedMark != null) selectedMark.SetActive(true);
        owner.SelectTimelineGroove(this);

        int idx = transform.GetSiblingIndex();
        if (owner.IsPausedSongMode())
            owner.SetResumePointToLaneIndex(idx);
        else if (owner.isSongPlaying)
            owner.PlaySongFromLaneIndex(idx);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (owner == null) return;
        owner.draggingMouse = true;
    }

    /// <summary>Unity sends begin and end drag only to objects that also handle OnDrag.</summary>
    public void OnDrag(PointerEventData eventData) { }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (owner == null) return;
        owner.draggingMouse = false;

        Transform lane = owner.songLaneRoot;
        if (lane == null || data == null) return;

        int idx = DropIndexOnLane(eventData.pointerEnter, lane);

        if (!IsOnLane())
        {
            // Library tile: a copy goes onto the lane where it was dropped.
            if (idx < 0) return;

            GameObject copy = Instantiate(gameObject, lane);
            PlaceAt(copy.transform, idx, lane);

            DrumPatternUI ui = copy.GetComponent<DrumPatternUI>();
            ui.Bind(data, jsonPath, owner);
            ui.ResizeForLane();
            ui.CacheLaneDefault();
            ui.ResetBGColor();
        }
        else if (idx < 0)
        {
            // Lane tile dropped off the lane: removed from it.
            Destroy(gameObject);
        }
        else
        {
            PlaceAt(transform, idx, lane);
        }

        owner.RenumberTimelineLane();
    }

    /// <summary>
    /// Where a drop over this object lands on the lane: before the lane tile under the pointer,
    /// at the end when over the lane itself, -1 when not over the lane.
    /// </summary>
    private int DropIndexOnLane(GameObject over, Transform lane)
    {
        if (over == null) return -1;

        Transform t = over.transform;
        Transform laneChild = null;
        while (t != null && t != lane)
        {
            laneChild = t;
            t = t.parent;
        }

        if (t == null) return -1;
        return laneChild != null ? laneChild.GetSiblingIndex() : lane.childCount;
    }

    private void PlaceAt(Transform tile, int idx, Transform lane)
    {
        if (idx >= lane.childCount - 1) tile.SetAsLastSibling();
        else tile.SetSiblingIndex(idx);
    }
    #endregion

    private void DeleteFromLibrary()
    {
        if (owner == null || data == null) return;

        if (owner.IsGrooveUsedInTimeline(data.id))
        {
            Debug.Log("Groove '" + data.displayName + "' is on the lane and cannot be deleted.");
            return;
        }

        // The file is removed when the track is saved (StepSequencer.SaveTimeline).
        if (!owner.ReadyToDelete.Contains(jsonPath))
            owner.ReadyToDelete.Add(jsonPath);

        Destroy(gameObject);
    }
}
