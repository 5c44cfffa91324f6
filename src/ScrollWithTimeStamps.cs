using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

/// <summary>
/// Scrolls the lyrics by time marks while running and highlights the current section. wantOldScroll
/// tells another scroller when to step aside.
/// </summary>
public class ScrollWithTimeStamps : MonoBehaviour
{
    private float nextHighlightCheck;
    [System.Serializable]
    public struct TimeStamp
    {
        public string token;      // e.g. "[00:17.20]"
        public string time;       // inner "mm:ss.xx" (no brackets)
        /// <summary>
        /// Fractions are dropped: "01:05.99" gives 65.
        /// </summary>
        public int seconds;       // floor seconds
        public int openIndex;     // index of '[' in source string
        public int closeIndex;    // index of ']' in source string
        /// <summary>
        /// Section text excludes the stamp token itself, so highlighting never colours the
        /// brackets.
        /// </summary>
        public int sectionStart;  // exclusive start (closeIndex + 1)
        /// <summary>
        /// Each section runs up to the next stamp's '[', so consecutive sections tile the text with
        /// no gap or overlap.
        /// </summary>
        public int sectionEnd;    // exclusive end   (next stamp openIndex, or text length)
    }

    public TMP_Text lyricsText;
    public ScrollRect scrollRect;

    [Header("Highlight")]
    public bool highlightCurrentSection = true;
    public Color32 highlightColor = new Color32(255, 230, 140, 255); // pale gold
    private int lastStampHighlighted = -1;
    private TMP_TextInfo _cachedInfo;
    private Color32[][] _originalColors; // per mesh, per vertex snapshot
    // True when both colours match on every channel within the tolerance.
    private static bool CloseColor(Color32 a, Color32 b, byte tol = 3)
    {
        // Channel gaps are taken as ints, so byte subtraction cannot wrap below zero.
        return Mathf.Abs(a.r - b.r) <= tol &&
               Mathf.Abs(a.g - b.g) <= tol &&
               Mathf.Abs(a.b - b.b) <= tol &&
               Mathf.Abs(a.a - b.a) <= tol;
    }

    private Color32 _dominantColor;
    private bool _dominantReady;
    public List<TimeStamp> stamps = new List<TimeStamp>();
    private string cachedLyrics = "";

    [Header("Control")]
    public bool isRunning = false;      // IMPORTANT: false by default
    /// <summary>
    /// Whole seconds. The 900 cap is applied only by JumpToNearestStamp, not by direct assignment.
    /// </summary>
    public int currentTime = 0;         // seconds 0..900 (15 minutes)

    public float viewportPaddingPercent;

    private float lastFontSize = -1f;
    private Vector2 lastLyricsRect = Vector2.zero;
    private Vector2 lastViewportRect = Vector2.zero;
    
    [Header("Timing")]
    public float leadSeconds = 1.5f;          // how much earlier the first stamp becomes
    public float rescanInterval = 0.5f;

    [Header("Smoothing (optional)")]
    public bool useSmoothing = true;
    public float smoothTime = 0.08f; // lower = snappier

    private readonly List<float> stampYs = new List<float>(); // target Y for each stamp (aligned to lead time)
    private bool layoutDirty = true;

    private float nextRescanAt = 0f;
    private bool cacheReady = false;   // true only when stampYs is valid for current layout
    private float yVel = 0f;

    public bool resetScrollOnStop = true;

    [Header("Theme")]
    public Color32 lightTextColor = new Color32(245, 245, 245, 255);
    public Color32 darkTextColor = new Color32(20, 20, 20, 255);

    public void ResetTime()
    {
        currentTime = 0;
    }

    private bool timestampActive = false; // tracks whether we're currently in timestamp mode

    public bool wantOldScroll = false;

    bool ShouldUseTimestamps()
    {
        if (!cacheReady) return false;
        if (scrollRect == null || scrollRect.content == null || scrollRect.viewport == null) return false;
        // With fewer than two stamps there is no segment to interpolate between, so the other
        // scroller keeps control.
        if (stamps == null || stamps.Count < 2) return false;
        if (stampYs == null || stampYs.Count != stamps.Count) return false;

        // Past the last (led) stamp the stamps no longer drive the scroll
        float lastBase = stamps[stamps.Count - 1].seconds - leadSeconds;
        // Stamp mode ends once the led time of the last stamp is reached. For example, a last
        // stamp at 180 s with a 1.5 s lead hands control back at 179.
        return currentTime < lastBase;
    }

    void Update()
    {
        // Periodic text change detection
        if (!isRunning && Time.unscaledTime >= nextRescanAt)
        {
            // Text is rescanned only while stopped, so parsing and cache rebuilds never run
            // mid-playback.
            nextRescanAt = Time.unscaledTime + rescanInterval;

            if (lyricsText != null)
            {
                string instLyrics = lyricsText.text;
                // Null text is treated as empty so the ordinal compare with cachedLyrics stays
                // stable.
                if (string.IsNullOrEmpty(instLyrics))
                    instLyrics = "";

                if (!string.Equals(instLyrics, cachedLyrics, System.StringComparison.Ordinal))
                {
                    cachedLyrics = instLyrics;
                    Parse();
                    // Stamp Ys depend on the parsed openIndex values, so the cache must be rebuilt
                    // after every Parse.
                    RebuildStampYCache();
                    layoutDirty = false;
                    // Forces the next highlight pass to repaint, because old indices refer to the
                    // previous text.
                    lastStampHighlighted = -1;
                }
            }
        }

        // Layout change detection
        CheckLayoutChanges();

        if (!isRunning)
        {
            if (layoutDirty && stamps.Count > 0)
            {
                // Canvases are flushed before measuring so the cached Ys reflect the new layout.
                Canvas.ForceUpdateCanvases();
                RebuildStampYCache();
                layoutDirty = false;
                lastStampHighlighted = -1;
            }
            // Scene is paused — stamp stuff does nothing.
            // Restore normal scroll state so old script is untouched.
            timestampActive = false;
            // While stopped, the other scroller always owns the view.
            wantOldScroll = true;
            return;
        }

        // ---- Scene is RUNNING ----
        // Give stamps full control. Old script will be told to stay out.

        bool stampModeNow = ShouldUseTimestamps();

        // Tell the old script which mode we're in.
        // wantOldScroll = true  → old script is allowed to run (no stamp control)
        // wantOldScroll = false → stamps have taken over, old script must stay out
        wantOldScroll = !stampModeNow;

        if (!stampModeNow)
        {
            // Not enough stamps or we're past the end — let old script handle it
            timestampActive = false;
            return;
        }

        // Stamp mode is active — reset velocity once when entering this mode
        // so the SmoothDamp doesn't inherit leftover velocity from the old script.
        if (!timestampActive)
        {
            timestampActive = true;
            // Without this reset, SmoothDamp would start from whatever velocity the previous mode
            // left behind and overshoot.
            yVel = 0f;
        }

        float desiredY = EvaluateDesiredY(currentTime);

        RectTransform content = scrollRect.content;
        Vector2 pos = content.anchoredPosition;

        float targetY = desiredY;
        if (useSmoothing)
        {
            // Uses unscaled time so scrolling keeps pace even when timeScale is changed.
            targetY = Mathf.SmoothDamp(pos.y, desiredY, ref yVel, smoothTime, Mathf.Infinity, Time.unscaledDeltaTime);
        }

        content.anchoredPosition = new Vector2(pos.x, targetY);

        // ---- LIVE SECTION HIGHLIGHT ----
        // Light-weight: once every 100 ms, map current playhead to active section.
        if (highlightCurrentSection && Time.unscaledTime >= nextHighlightCheck)
        {
            nextHighlightCheck = Time.unscaledTime + 0.1f;

            // The lead is added so the highlight moves in step with the scroll, which runs
            // leadSeconds early. For example, 1.5 rounds to 2, so t=15 highlights a stamp at 17.
            int playTime = currentTime + Mathf.RoundToInt(leadSeconds);
            int active = GetActiveStampIndex(playTime);

            if (active != lastStampHighlighted)
            {
                ApplySectionHighlight(active);
                lastStampHighlighted = active;
            }
        }
    }
    
    // Helper: scan `stamps` sorted ascending by .seconds, return last index
    // whose .seconds <= timeSeconds (handles holds naturally — stays on the
    // previous section during a gap with no timestamp).
    int GetActiveStampIndex(int timeSeconds)
    {
        int result = -1;
        for (int i = 0; i < stamps.Count; i++)
        {
            if (stamps[i].seconds > timeSeconds) break;
            // Depends on stamps being in ascending seconds order. Parse keeps them in text order,
            // so out-of-order marks cut the scan short.
            result = i;
        }
        return result;
    }

    void ApplySectionHighlight(int stampIndex)
    {
        // Does nothing until RefreshFromCurrentTextNow has taken a colour snapshot, which happens
        // on start, a theme change or a rebuild.
        if (_cachedInfo == null || _originalColors == null || !_dominantReady) return;

        // 1. Restore EVERY previously-snapped character's colors to original
        //    (this wipes out any previously highlighted section).
        if (stampIndex < 0 || stampIndex >= stamps.Count)
        {
            // Not in a section (yet) — just restore everything and leave it.
            RestoreAllColors();
            return;
        }

        // 2. First restore everything (so previous section goes back to normal)
        RestoreAllColors();

        int secStart = stamps[stampIndex].sectionStart;
        int secEnd = stamps[stampIndex].sectionEnd;

        // 3. Now apply highlight to this section
        var info = _cachedInfo;
        for (int i = 0; i < info.characterCount; i++)
        {
            var ci = info.characterInfo[i];
            if (!ci.isVisible) continue;

            // ci.index is the source-string index, so it can be compared directly with section
            // bounds measured in lyricsText.text.
            int srcIdx = ci.index;
            if (srcIdx < secStart || srcIdx >= secEnd) continue;

            int meshIdx = ci.materialReferenceIndex;
            int vertexIdx = ci.vertexIndex;

            Color32[] col = info.meshInfo[meshIdx].colors32;
            // Each visible glyph owns four vertices starting at vertexIndex, so all four must be
            // in range.
            if (col == null || vertexIdx + 3 >= col.Length) continue;
            // Only glyphs in the dominant colour are tinted, so glyphs coloured by markup keep
            // their own colour.
            if (!CloseColor(_originalColors[meshIdx][vertexIdx], _dominantColor)) continue;

            col[vertexIdx + 0] = highlightColor;
            col[vertexIdx + 1] = highlightColor;
            col[vertexIdx + 2] = highlightColor;
            col[vertexIdx + 3] = highlightColor;
        }

        lyricsText.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
    }

    void RestoreAllColors()
    {
        if (_cachedInfo == null || _originalColors == null) return;

        var info = _cachedInfo;
        for (int m = 0; m < info.meshInfo.Length; m++)
        {
            var orig = _originalColors[m];
            if (orig == null) continue;
            var cur = info.meshInfo[m].colors32;
            if (cur == null) continue;
            // Copies only the overlap, in case the mesh has been resized since the snapshot was
            // taken.
            System.Array.Copy(orig, cur, Mathf.Min(cur.Length, orig.Length));
        }

        lyricsText.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
    }
    public void RefreshFromCurrentTextNow()
    {
        if (lyricsText == null) return;

        // Forcing the mesh first makes the snapshot reflect the current text and colour, not last
        // frame's.
        lyricsText.ForceMeshUpdate(true, true);
        Canvas.ForceUpdateCanvases();

        _cachedInfo = lyricsText.textInfo;
        if (_cachedInfo == null || _cachedInfo.meshInfo == null) return;

        _originalColors = new Color32[_cachedInfo.meshInfo.Length][];
        for (int m = 0; m < _cachedInfo.meshInfo.Length; m++)
        {
            var colors = _cachedInfo.meshInfo[m].colors32;
            if (colors == null) continue;

            _originalColors[m] = new Color32[colors.Length];
            // This copy is the baseline that RestoreAllColors writes back. Later tinting edits
            // only the live arrays.
            System.Array.Copy(colors, _originalColors[m], colors.Length);
        }

        _dominantColor = ComputeDominantVertexColor(_cachedInfo, _originalColors);
        _dominantReady = true;
    }

    // Tallies every visible vertex's (opaque) colour and returns the most
    // frequent one — the "base" lyric colour, robust against theme switches
    // and (usually) against colours set by [K] markup.
    static Color32 ComputeDominantVertexColor(TMP_TextInfo info, Color32[][] snap)
    {
        // Small linear tally — typically only 1–3 distinct opaque colours exist.
        Color32[] candidates = new Color32[16];
        int[] counts = new int[16];
        int unique = 0;

        for (int i = 0; i < info.characterCount; i++)
        {
            var ci = info.characterInfo[i];
            if (!ci.isVisible) continue;

            int mesh = ci.materialReferenceIndex;
            int v = ci.vertexIndex;
            // Guards against a mesh added after the snapshot was taken.
            if (mesh < 0 || mesh >= snap.Length) continue;

            var cols = snap[mesh];
            if (cols == null || v + 3 >= cols.Length) continue;

            Color32 c = cols[v];
            if (c.a == 0) continue; // skip invisible/empty verts

            int found = -1;
            for (int k = 0; k < unique; k++)
            {
                // Tolerance 2 merges near-identical shades, so slight vertex variation does not
                // split a tally.
                if (CloseColor(candidates[k], c, 2)) { found = k; break; }
            }
            if (found >= 0) counts[found]++;
            else if (unique < candidates.Length)
            {
                candidates[unique] = c;
                counts[unique] = 1;
                unique++;
            }
        }

        // With no visible opaque glyphs, white is returned as the base colour.
        if (unique == 0) return new Color32(255, 255, 255, 255);

        int best = 0;
        for (int k = 1; k < unique; k++)
            if (counts[k] > counts[best]) best = k;

        return candidates[best];
    }

    public void SetRunning(bool running)
    {
        if (running == isRunning) return;
        isRunning = running;

        if (isRunning)
        {
            // Takes a fresh snapshot on start, so the highlight is compared against the colours
            // currently displayed.
            RefreshFromCurrentTextNow();
            lastStampHighlighted = -1;
        }

        // Reset velocity on every start so smooth damp doesn't overshoot
        yVel = 0f;
    }

    public void StopAndReset()
    {
        isRunning = false;
        currentTime = 0;
        yVel = 0f;

        if (resetScrollOnStop && scrollRect != null && scrollRect.content != null)
        {
            Vector2 pos = scrollRect.content.anchoredPosition;
            scrollRect.content.anchoredPosition = new Vector2(pos.x, 0f);
        }
    }

    float EvaluateDesiredY(int nowSeconds)
    {
        // stampYs must match stamps order by index (built together during cache rebuild)

        if (stamps.Count == 1)
            return stampYs[0];

        // First stamp starts led earlier: base time becomes (stamps[0].seconds - leadSeconds)
        float now = nowSeconds;

        // Before first (led) stamp: hold first position
        float firstBase = stamps[0].seconds - leadSeconds;
        if (now <= firstBase)
            return stampYs[0];

        // Find segment: between stamp i and i+1 (after subtracting lead from current stamp time)
        // We compare "base times": curBase = stamps[i].seconds - leadSeconds, nextBase = stamps[i+1].seconds - leadSeconds
        float lastBase = stamps[stamps.Count - 1].seconds - leadSeconds;
        // Past the last led stamp, the view stays on the last stamp's Y.
        if (now >= lastBase)
            return stampYs[stamps.Count - 1];

        for (int i = 0; i < stamps.Count - 1; i++)
        {
            float curBase = stamps[i].seconds - leadSeconds;
            float nextBase = stamps[i + 1].seconds - leadSeconds;

            // Avoid division by zero if two stamps land on same second
            if (nextBase <= curBase) continue;

            if (now >= curBase && now <= nextBase)
            {
                // Linear blend across the span. For example, led bases of 10 and 20 with now=15
                // give a=0.5, halfway between the two Ys.
                float a = Mathf.InverseLerp(curBase, nextBase, now);
                return Mathf.Lerp(stampYs[i], stampYs[i + 1], a);
            }
        }

        // Fallback
        return stampYs[stamps.Count - 1];
    }

    void CheckLayoutChanges()
    {
        if (lyricsText == null || scrollRect == null) return;

        float currentFontSize = lyricsText.fontSize;
        RectTransform lyricsRect = lyricsText.rectTransform;
        Vector2 currentLyricsRect = lyricsRect != null ? lyricsRect.rect.size : Vector2.zero;
        
        RectTransform viewport = scrollRect.viewport != null ? scrollRect.viewport : scrollRect.GetComponent<RectTransform>();
        Vector2 currentViewportRect = viewport != null ? viewport.rect.size : Vector2.zero;

        // A small epsilon stops float jitter in fontSize from marking the layout dirty every
        // frame.
        bool fontSizeChanged = Mathf.Abs(currentFontSize - lastFontSize) > 0.01f;
        bool lyricsRectChanged = currentLyricsRect != lastLyricsRect;
        bool viewportChanged = currentViewportRect != lastViewportRect;

        if (fontSizeChanged || lyricsRectChanged || viewportChanged)
        {
            lastFontSize = currentFontSize;
            lastLyricsRect = currentLyricsRect;
            lastViewportRect = currentViewportRect;
            layoutDirty = true;
        }
    }

    public void MarkLayoutDirty()
    {
        layoutDirty = true;
    }

    public void RebuildStampYCache()
    {
        // cacheReady stays false on every early return below, so stamp mode stays off until a
        // rebuild succeeds.
        cacheReady = false;
        stampYs.Clear();

        if (lyricsText == null || scrollRect == null) return;
        if (stamps.Count == 0) return;

        RectTransform content = scrollRect.content;
        RectTransform viewport = scrollRect.viewport != null ? scrollRect.viewport : scrollRect.GetComponent<RectTransform>();
        if (content == null || viewport == null) return;

        // Ensure layout is ready
        Canvas.ForceUpdateCanvases();
        // The content rect must be settled first, because contentH and viewportH below are read
        // from it.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);

        // Force TMP to calculate line info
        lyricsText.ForceMeshUpdate(true, true);
        
        TMP_TextInfo info = lyricsText.textInfo;
        if (info == null || info.characterCount == 0) return;

        float viewportH = viewport.rect.height;
        float contentH = content.rect.height;

        // When the text fits in the viewport, every stamp maps to Y 0 and no scrolling happens.
        if (contentH <= viewportH)
        {
            for (int i = 0; i < stamps.Count; i++)
                stampYs.Add(0f);
            cacheReady = true;   // ← valid (content fits, no scrolling needed)
            RefreshFromCurrentTextNow();
            return;
        }

        float textH = ((RectTransform)lyricsText.transform).rect.height;

        for (int i = 0; i < stamps.Count; i++)
        {
            int charIdx = FindCharInfoIndexFromSourceIndex(info, stamps[i].openIndex);
            int lineIdx = info.characterInfo[charIdx].lineNumber;
            
            // Converts a line's ascender, measured from the text rect's centre, into a distance
            // from the top. This assumes a centred pivot.
            float lineTopFromContentTop = (textH * 0.5f) - info.lineInfo[lineIdx].ascender;
            float paddingPx = viewportH * viewportPaddingPercent;
            float targetY = lineTopFromContentTop - paddingPx;
            // Clamped to the scrollable range, so late stamps pin to the bottom rather than
            // overscroll.
            float clampedY = Mathf.Clamp(targetY, 0f, contentH - viewportH);

            stampYs.Add(clampedY);
        }

        RefreshFromCurrentTextNow();
        cacheReady = true;
    }

    int FindCharInfoIndexFromSourceIndex(TMP_TextInfo info, int sourceIndex)
    {
        for (int i = 0; i < info.characterCount; i++)
        {
            TMP_CharacterInfo ci = info.characterInfo[i];
            if (!ci.isVisible) continue;
            // Starts at the first visible glyph at or after the '['. Invisible characters such as
            // spaces have no line worth using.
            if (ci.index >= sourceIndex)
                return i;
        }
        // If nothing qualifies, the last glyph is used, so the caller always receives a valid
        // index whenever there are characters.
        return Mathf.Max(0, info.characterCount - 1);
    }

    // ---------- parsing ----------

    public void Parse()
    {
        stamps.Clear();
        if (lyricsText == null) return;

        string text = lyricsText.text;
        if (string.IsNullOrEmpty(text)) return;

        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '[') continue;

            // With no closing bracket left in the text, no later '[' can form a stamp either.
            int close = text.IndexOf(']', i);
            if (close < 0) break;

            int innerStart = i + 1;
            int innerLen = close - innerStart;
            if (innerLen <= 0) { i = close; continue; }

            string inner = text.Substring(innerStart, innerLen).Trim();
            if (inner.Length == 0) { i = close; continue; }

            char c0 = inner[0];
            // Bracketed text not starting with a digit is skipped, which filters out tags like
            // [Chorus].
            if (c0 < '0' || c0 > '9') { i = close; continue; }

            if (!IsStrictTime(inner)) { i = close; continue; }

            int secs = ConvertTimeToSeconds(inner);

            stamps.Add(new TimeStamp
            {
                token = text.Substring(i, (close - i) + 1),
                time = inner,
                seconds = secs,
                openIndex = i,
                closeIndex = close,
                sectionStart = close + 1,   // text begins right after the closing ']'
                sectionEnd = text.Length    // provisional; resolved in the loop below
            });

            // Scanning resumes after the ']' so nested '[' inside a token is not rescanned.
            i = close;
        }

        // Now that all stamps are collected in order, resolve each section's end
        for (int i = 0; i < stamps.Count; i++)
        {
            var s = stamps[i];
            // Ends are fixed in a second pass because each end needs the next stamp's start.
            s.sectionEnd = (i < stamps.Count - 1) ? stamps[i + 1].openIndex : text.Length;
            stamps[i] = s;
        }
    }

    static bool IsStrictTime(string t)
    {
        if (string.IsNullOrEmpty(t)) return false;

        if (t[0] == '[') t = t.Substring(1);
        if (t.Length > 0 && t[t.Length - 1] == ']') t = t.Substring(0, t.Length - 1);

        var parts = t.Split(':');
        if (parts.Length != 2) return false;

        if (!IsDigitsOnly(parts[0])) return false;

        string ss = parts[1];
        string frac = null;

        int dot = ss.IndexOf('.');
        if (dot >= 0)
        {
            ss = ss.Substring(0, dot);
            frac = parts[1].Substring(dot + 1);
            // A fraction must be exactly two digits: "00:17.2" is rejected, while "00:17" is
            // accepted.
            if (frac.Length != 2) return false;
            if (!IsDigitsOnly(frac)) return false;
        }

        // Seconds must be two digits. Minutes may be any length of digits.
        if (ss.Length != 2) return false;
        if (!IsDigitsOnly(ss)) return false;

        int sVal = ToInt(ss);
        if (sVal < 0 || sVal > 59) return false;

        return true;
    }

    static int ConvertTimeToSeconds(string time)
    {
        if (string.IsNullOrEmpty(time)) return 0;

        if (time[0] == '[') time = time.Substring(1);
        if (time.Length > 0 && time[time.Length - 1] == ']') time = time.Substring(0, time.Length - 1);

        var parts = time.Split(':');
        if (parts.Length != 2) return 0;

        int mm = ToInt(parts[0]);
        string ss = parts[1];

        int dot = ss.IndexOf('.');
        if (dot >= 0) ss = ss.Substring(0, dot);

        int sVal = ToInt(ss);
        if (sVal < 0 || sVal > 59) return 0;

        // Minutes are unbounded here, for example "120:00" gives 7200 seconds.
        return mm * 60 + sVal;
    }

    static bool IsDigitsOnly(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        for (int i = 0; i < s.Length; i++)
            if (s[i] < '0' || s[i] > '9') return false;
        return true;
    }

    static int ToInt(string s)
    {
        int r = 0;
        for (int i = 0; i < s.Length; i++)
            r = r * 10 + (s[i] - '0');
        return r;
    }
    public void ApplyLyricsTheme(int themeIndex)
    {
        if (lyricsText == null) return;

        // Only index 1 counts as dark. Every other index uses the light colours.
        bool isDark = (themeIndex == 1);

        lyricsText.color = isDark ? darkTextColor : lightTextColor;

        highlightColor = isDark
            ? Color.blue      // blue for dark theme
            : Color.yellow;   // yellow for light theme

        // The mesh is rebuilt with the new colour before the snapshot, so the dominant colour
        // matches the theme.
        lyricsText.ForceMeshUpdate(true, true);
        RefreshFromCurrentTextNow();
        lastStampHighlighted = -1;
    }

    public void OnAnyToggleThatChangesTextRendering()
    {
        RefreshFromCurrentTextNow();
        lastStampHighlighted = -1;
    }

    // Call this when user selects a stamp (time string like "00:17").
    // Jumps instantly (no smooth) and keeps everything running.
    public void JumpToNearestStamp(string timeString)
    {
        int secs = TimeStringToSeconds(timeString);
        // Clamped to 0..900, the same range documented for currentTime.
        currentTime = Mathf.Clamp(secs, 0, 900);

        if (lyricsText == null || scrollRect == null || scrollRect.content == null) return;

        // Make sure cache exists
        if (stamps.Count == 0 || stampYs.Count != stamps.Count)
        {
            Parse();
            RebuildStampYCache();
        }

        if (!cacheReady) return;

        if (stamps.Count == 0 || stampYs.Count != stamps.Count) return;

        // Find the "active" stamp = last stamp with stamps[i].seconds <= currentTime
        // If none, we will show the first stamp position.
        int activeIndex = 0;
        for (int i = 0; i < stamps.Count; i++)
        {
            if (stamps[i].seconds > currentTime) break;
            activeIndex = i;
        }

        float targetY = stampYs[activeIndex];

        RectTransform content = scrollRect.content;
        Vector2 pos = content.anchoredPosition;
        content.anchoredPosition = new Vector2(pos.x, targetY);

        // reset smoothing so it snaps cleanly
        yVel = 0f;
    }

    static int TimeStringToSeconds(string t)
    {
        if (string.IsNullOrEmpty(t)) return 0;

        // A stamp's fraction of a second is dropped, as ConvertTimeToSeconds does.
        int dot = t.IndexOf('.');
        if (dot >= 0) t = t.Substring(0, dot);

        var parts = t.Split(':');
        // Parts are not checked for digits, so stray characters give garbage values via ToInt.
        if (parts.Length != 2 && parts.Length != 3) return 0;

        int h = 0, m = 0, s = 0;

        if (parts.Length == 2)
        {
            // mm:ss
            m = ToInt(parts[0]);
            s = ToInt(parts[1]);
        }
        else
        {
            // hh:mm:ss
            h = ToInt(parts[0]);
            m = ToInt(parts[1]);
            s = ToInt(parts[2]);
        }

        return h * 3600 + m * 60 + s;
    }

}
