// The scenes and prefabs of the host, the stand-in for Unity's player: what Unity's scene files would
// hold (DESIGN.md, "Scenes and fields"). A builder makes a scene's objects and the structure the code
// walks by name, and wires as persistent listeners the handlers the code relies on; Fill then gives
// each inspector field still unassigned the editor's default: the scene's component of a script type, a
// field "xPrefab" the prefab "x", else a child named after the field made like Unity's "UI > ..." item
// (a child already named so is used), blank placeholder assets, empty arrays and lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Scene and prefab builders run by Engine. Components get their fields through reflection, much as
/// the editor assigns inspector fields.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// Script types are looked up in this assembly. Fill stops at the first base type outside it.
    /// </summary>
    static readonly Assembly Game = typeof(PreLoader).Assembly;
    /// <summary>
    /// These ten row names are shared by the player's DrumTimelinePlayer rows and the beats scene's
    /// sequencer rows.
    /// </summary>
    static readonly string[] DrumRows = { "bassDrumObject", "snareDrumObject", "hiHatObject", "rimShotObject", "openHiHatObject",
        "hiTomObject", "midTomObject", "floorTomObject", "splashCymbalObject", "rideCymbalObject" };
    /// <summary>
    /// These are the roots of whatever is being built right now. Get and Default search only these
    /// roots, and Scene, Prefab and Add each reset them.
    /// </summary>
    static List<GameObject> scope;

    /// <summary>
    /// Prefabs are registered before the scenes, whose builders only store a closure and run when a
    /// scene loads.
    /// </summary>
    public static void Register()
    {
        Prefab("playerTrack", r => { r.AddComponent<Image>(); r.AddComponent<Button>(); Text(r.transform, "Text (TMP)", "Button"); });
        Prefab("DrumPattern", r => r.AddComponent<Image>(), typeof(DrumPatternUI));
        Prefab("listItem", r => { r.AddComponent<Image>(); r.AddComponent<Button>(); Text(r.transform, "Text (TMP)", "Button"); });
        // The text child is made before the components are added and filled. A field named like a
        // child takes that child instead of a new one.
        Prefab("trackRow", r => Text(r.transform, "trackName", ""), typeof(TrackListingManager), typeof(PlayListTrack), typeof(AddRemoveTrack));
        Prefab("playlistRow", r => Text(r.transform, "playlistNameTxt", ""), typeof(PlayListItem));
        Prefab("BandPlayer", null, typeof(BandClient));
        Prefab("BandSession", null, typeof(BandSession));
        // This is a bare texture, stored without the prefab builder.
        Engine.Prefabs["cursorHand"] = new Texture2D(32, 32) { name = "cursorHand" };

        // Roots are separated by spaces, and each is named after its first type. A comma adds more
        // components to the same root, as "LyricsEditor,MyWysiwyg" in the tracks scene does.
        Scene("preloader", "PreLoader UsageTracker DailyGate ImportManager", null);
        Scene("settings", "FileSystemManager SettingsLoader AccountSettings IOSNEWSubChecker", () =>
        {
            // The component is not filled yet, so the panel's items exist before FillTree runs.
            // Fields with those names then take the items instead of fresh children.
            Panel(Get<AccountSettings>(false).transform, "loginPanel",
                "emailInput:TMP_InputField passwordInput:TMP_InputField signInButton:Button cancelButton:Button newAccountButton:Button message:TextMeshProUGUI");
            // Filling makes the slider and other controls that the lines below use.
            var sl = Get<SettingsLoader>();
            Range(sl.fontSizeSlider, 10, 100, 30);
            SettingsControls(sl.fontDropdown, sl.fontSizeSlider, sl.colorDropdown, sl.introCounterInput,
                sl.UpdateFont, sl.UpdateFontTextSize, sl.ChangeBackgroundColour, () => { });
        });
        Scene("tracks", "FileSystemManager PlaylistManager AudioExporter AudioImporter LyricsEditor,MyWysiwyg LyricsFinder PresentList", () =>
        {
            // "trackPrefab" would look up a prefab "track", which is not registered. So both
            // prefab fields are set here.
            var pm = Get<PlaylistManager>(false);
            pm.trackPrefab = (GameObject)Engine.Prefabs["trackRow"];
            pm.playlistPrefab = (GameObject)Engine.Prefabs["playlistRow"];
            var ed = Get<LyricsEditor>();
            // One input field is shared by the editor, the WYSIWYG component and the lyrics
            // finder.
            Get<MyWysiwyg>(false).inputField = Get<LyricsFinder>(false).actualLyricsField = ed.lyricsInputField;
            // Deactivated only after the wiring above has read its input field.
            ed.gameObject.SetActive(false);
            Get<PresentList>().gameObject.SetActive(false);
        });
        Scene("player", "Player,AudioSource FileSystemManager ScrollWithTimeStamps DrumTimelinePlayer Shroud", () =>
        {
            var p = Get<Player>(false).transform;
            // Made before Player is filled, so fields with these names get these objects and their
            // components.
            Obj("settingsPanel", p).AddComponent<CanvasGroup>();
            Obj("autoPlayCounter", p).AddComponent<TextMeshProUGUI>();
            Obj("beatBarImage", p).AddComponent<Image>();
            var player = Get<Player>();
            Range(player.fontSizeSlider, 10, 100, 30);
            SettingsControls(player.fontDropdown, player.fontSizeSlider, player.colorDropdown, player.introCounterInput,
                player.UpdateFont, player.UpdateFontTextSize, player.ChangeBackgroundColour, player.RedoSettings);
            // The slider's value is ignored; each change only calls SongSLiderTime.
            player.progressSlider.onValueChanged.AddPersistentListener(_ => player.SongSLiderTime());
            player.highlightLyricsToggle.SetIsOnWithoutNotify(true);  // as Unity's "UI > Toggle" starts, and autoScroll's default
            player.lyricsDisplay.gameObject.AddComponent<CanvasGroup>();
            Lyrics(player.lyricsDisplay, player.lyricsScrollRect);
            var dtp = Get<DrumTimelinePlayer>();
            // One Drum per row name, made under the timeline player in DrumRows order.
            dtp.drumRows = DrumRows.Select(n => Obj(n, dtp.transform).AddComponent<Drum>()).ToArray();
        });
        Scene("beats", "StepSequencer SequenceLibrary LyricsEditorModule ScrollWithTimeStamps ResizeTimeline FileSystemManager Shroud", () =>
        {
            var ss = Get<StepSequencer>(false);
            var top = Obj("topMarkerObject", ss.transform);
            // 8 steps of 4 beats are named "beat (1)" to "beat (32)" by s*4+b+1. For example s=1
            // and b=2 give "beat (7)".
            for (int s = 0; s < 8; s++)
            {
                var step = Obj("step (" + (s + 1) + ")", top.transform);
                for (int b = 0; b < 4; b++) Obj("beat (" + (s * 4 + b + 1) + ")", step.transform).AddComponent<Image>();
            }
            // Each drum row gets 8 steps of 4 off toggles numbered 1 to 32, the same numbering as
            // the top marker.
            foreach (string row in DrumRows)
            {
                var r = Obj(row, ss.transform);
                for (int s = 0; s < 8; s++)
                {
                    var step = Obj("step (" + (s + 1) + ")", r.transform);
                    step.AddComponent<Image>();
                    for (int b = 0; b < 4; b++)
                    {
                        var cell = Obj("Toggle (" + (s * 4 + b + 1) + ")", step.transform);
                        cell.AddComponent<Image>();
                        cell.AddComponent<Toggle>().isOn = false;
                        cell.AddComponent<ToggleDragger>();
                    }
                }
                r.AddComponent<Drum>();
            }
            // The lane's content is renamed, and the sequencer uses it as songLaneRoot.
            var lane = (ScrollRect)Ui(typeof(ScrollRect), "timelineScroll", ss.transform);
            lane.content.name = "ThisSongsBeats";
            ss.songLaneRoot = lane.content;
            Obj("colourPicker", ss.transform).SetActive(false);
            var lem = Get<LyricsEditorModule>(false);
            var panel = Obj("lyricsPanel", lem.transform);
            panel.AddComponent<Image>();
            panel.AddComponent<CanvasGroup>();
            ss.lyricsPanel = panel;
            Obj("settingsPanel", lem.transform).AddComponent<CanvasGroup>();
            // Filled after lyricsPanel and settingsPanel exist, so same-named fields take them.
            Fill(lem);
            Range(lem.fontSizeSlider, 10, 100, 30);
            Range(Get<ResizeTimeline>().zoomSlider, 0.5f, 3, 1);
            Lyrics(lem.lyricsDisplay, lem.lyricsScrollRect);
            // The bars slider goes from 1 to 8 in whole numbers and starts at 8. Each change calls
            // ChangeBars.
            ss.barsField = Range((Slider)Ui(typeof(Slider), "barsField", ss.transform), 1, 8, 8);
            ss.barsField.wholeNumbers = true;
            ss.barsField.onValueChanged.AddPersistentListener(_ => ss.ChangeBars());
        });
        Scene("BandMode", "BandNetworkManager SelectBandMode", () =>
        {
            Get<BandNetworkManager>(false).playerPrefab = (GameObject)Engine.Prefabs["BandPlayer"];
            var sbm = Get<SelectBandMode>(false);
            sbm.bandSessionPrefab = (GameObject)Engine.Prefabs["BandSession"];
            Panel(sbm.transform, "hostingPanel", "stopHostButton:Button ipText:TextMeshProUGUI");
            Panel(sbm.transform, "bandMemberPanel", "ipAddressInput:TMP_InputField connectButton:Button cancelJoinButton:Button");
        });
        Scene("BandJoinSetup", "BandSlavePlayer ScrollWithTimeStamps BandJoinSetup", () =>
        {
            var sc = Get<ScrollWithTimeStamps>(false);
            var slave = Get<BandSlavePlayer>(false);
            sc.scrollRect = (ScrollRect)Ui(typeof(ScrollRect), "scrollRect", sc.transform);
            // One text object serves as both the scroll's lyrics text and the slave player's
            // showLyrics.
            sc.lyricsText = slave.showLyrics = Text(sc.scrollRect.content, "showLyrics", "");
        });
    }

    /// <summary>The lyrics pane: the text scrolls inside a 400-high view, the content as tall as the text
    /// (size fitters from the text up, no placeholder), read by the scene's ScrollWithTimeStamps.</summary>
    static void Lyrics(TMP_InputField field, ScrollRect scroll)
    {
        // The text's transform must sit below the viewport, since the loop below climbs parents
        // until it reaches it.
        field.transform.SetParent(scroll.content, false);
        ((RectTransform)scroll.transform).sizeDelta = scroll.viewport.sizeDelta = new Vector2(1000, 400);
        field.transform.Find("Text Area/Placeholder")?.gameObject.SetActive(false);
        // A preferred-height fitter on each level, from the text up to but not including the
        // viewport, makes the content grow with the lyrics.
        for (var t = field.textComponent.transform; t != scroll.viewport; t = t.parent)
            t.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        // Uses the current scene's ScrollWithTimeStamps, found in the scope.
        var sc = Get<ScrollWithTimeStamps>(false);
        sc.lyricsText = field.textComponent;
        sc.scrollRect = scroll;
    }

    /// <summary>The settings controls' editor-wired handlers: each previews, saves through the scene's
    /// FileSystemManager, then runs `after` (the player applies what was saved); the intro counter on end edit.</summary>
    static void SettingsControls(TMP_Dropdown font, Slider size, TMP_Dropdown colour, TMP_InputField intro,
        UnityAction previewFont, UnityAction previewSize, UnityAction previewColour, UnityAction after)
    {
        // Each handler saves through this FileSystemManager, which is not filled here.
        var fsm = Get<FileSystemManager>(false);
        font.onValueChanged.AddPersistentListener(i => { previewFont(); fsm.UpdateLyricsFont(i); after(); });
        size.onValueChanged.AddPersistentListener(v => { previewSize(); fsm.UpdateFontSize(v); after(); });
        colour.onValueChanged.AddPersistentListener(i => { previewColour(); fsm.UpdatePlayerColours(i); after(); });
        intro.onEndEdit.AddPersistentListener(t => { fsm.UpdateIntroCounter(t); after(); });
    }

    /// <summary>An inactive panel holding the UI items named "field:Type" that its component's fields get.</summary>
    static void Panel(Transform owner, string name, string items)
    {
        var panel = Obj(name, owner);
        // Each item is "field:Type", and the type must be Button, TMP_InputField or
        // TextMeshProUGUI, or First throws.
        foreach (string[] it in items.Split(' ').Select(i => i.Split(':')))
            Ui(new[] { typeof(Button), typeof(TMP_InputField), typeof(TextMeshProUGUI) }.First(t => t.Name == it[1]), it[0], panel.transform);
        panel.SetActive(false);
    }

    /// <summary>A slider's range and start value as the scene file sets them.</summary>
    static Slider Range(Slider s, float min, float max, float value)
    {
        s.minValue = min;
        s.maxValue = max;
        // Set without notifying, so no listener runs while the scene is built.
        s.SetValueWithoutNotify(value);
        return s;
    }

    static void Scene(string name, string roots, Action build)
    {
        // Only a closure is stored; building happens when Engine runs it for a load.
        Engine.Scenes[name] = () =>
        {
            // A fresh scope makes Get and Default see only this scene's roots.
            scope = new List<GameObject>();
            foreach (string r in roots.Split(' '))
            {
                string[] types = r.Split(',');
                var go = Obj(types[0], null);
                // A name not found in the game assembly is looked up in UnityEngine, such as
                // "AudioSource".
                foreach (string t in types) go.AddComponent(Game.GetType(t) ?? typeof(AudioSource).Assembly.GetType("UnityEngine." + t));
                scope.Add(go);
            }
            build?.Invoke();
            // Filling runs after the builder, and Fill only sets unassigned fields. What the
            // builder set or named stays as it is.
            foreach (var go in scope.ToList()) FillTree(go);
        };
    }

    static void Prefab(string name, Action<GameObject> build, params Type[] types)
    {
        // Each prefab gets a RectTransform, then its build step, then its components. The scope
        // holds only the prefab, so script references resolve inside it.
        Engine.BuildPrefab(name, r =>
        {
            r.AddComponent<RectTransform>();
            build?.Invoke(r);
            foreach (Type t in types) r.AddComponent(t);
            scope = new List<GameObject> { r };
            FillTree(r);
        });
    }

    /// <summary>`add COMPONENT`: placed on a new object of the current scene, its fields filled, then activated.</summary>
    public static void Add(string typeName)
    {
        Type t = Game.GetType(typeName);
        if (t == null || !typeof(Component).IsAssignableFrom(t)) { Engine.Output("error: no component " + typeName); return; }
        // The object stays inactive while the component is added and filled. It is switched on
        // only once its fields hold values.
        var go = Obj(typeName, null);
        go.SetActive(false);
        go.AddComponent(t);
        // The scope is every current root, so references to the scene's existing components
        // resolve.
        scope = Engine.Roots().ToList();
        FillTree(go);
        go.SetActive(true);
    }

    /// <summary>The scene's component of that type, its fields filled first when asked.</summary>
    static T Get<T>(bool fill = true) where T : Component
    {
        // The first match in scope order wins, and inactive objects count.
        var c = scope.Select(g => g.GetComponentInChildren<T>(true)).FirstOrDefault(x => x != null);
        if (fill) Fill(c);
        return c;
    }

    static GameObject Obj(string name, Transform parent)
    {
        var go = new GameObject(name);
        // Every object built here gets a RectTransform, as UI objects do.
        go.AddComponent<RectTransform>();
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        var t = Obj(name, parent).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    static void FillTree(GameObject root)
    {
        // Inactive descendants are filled too.
        foreach (var c in root.GetComponentsInChildren<MonoBehaviour>(true)) Fill(c);
    }

    static void Fill(Component c)
    {
        // The walk climbs from the component's type through its base types in the game assembly.
        // DeclaredOnly visits each field once.
        for (Type t = c.GetType(); t != null && t.Assembly == Game; t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Only fields Unity would serialize are set: public or [SerializeField], not
                // readonly, and not [NonSerialized].
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                object v = f.GetValue(c);
                // A null or destroyed Unity object counts as unassigned. Any other value is kept.
                if (v == null || (v is UnityEngine.Object o && !o)) { v = Default(c, f.FieldType, f.Name); if (v != null) f.SetValue(c, v); }
            }
    }

    static object Default(Component c, Type t, string name)
    {
        if (t == typeof(string)) return "";
        if (t.IsArray)
        {
            Type e = t.GetElementType();
            // Arrays of asset types get two named placeholders, so a field "clips" holds "clips 0"
            // and "clips 1". Any other array is empty.
            var a = Array.CreateInstance(e, IsAsset(e) ? 2 : 0);
            for (int i = 0; i < a.Length; i++) a.SetValue(Asset(e, name + " " + i), i);
            return a;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
        if (IsAsset(t)) return Asset(t, name);
        // A plain [Serializable] class with a parameterless constructor is created. Other types
        // stay unassigned.
        if (t != typeof(GameObject) && !typeof(Component).IsAssignableFrom(t))
            return t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && t.GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance(t) : null;
        // The search looks for a descendant named like the field, not counting the component's own
        // object.
        var own = c.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == name && x != c.transform);
        // A GameObject field "fooPrefab" with no child of that name gets prefab "foo" if it
        // exists.
        if (t == typeof(GameObject) && own == null && name.EndsWith("Prefab") && Engine.Prefabs.TryGetValue(name.Substring(0, name.Length - 6), out var pf)) return pf;
        if (t == typeof(GameObject)) return (own ?? Obj(name, c.transform).transform).gameObject;
        // The order is: a named descendant that has the type, then the component's own object,
        // then a script found anywhere in scope. A Transform field skips its own object and gets a
        // new child.
        if (own != null && own.GetComponent(t) != null) return own.GetComponent(t);
        if (!typeof(Transform).IsAssignableFrom(t) && c.GetComponent(t) != null) return c.GetComponent(t);
        if (t.Assembly == Game) return scope.SelectMany(g => g.GetComponentsInChildren<Component>(true)).FirstOrDefault(t.IsInstanceOfType);
        // Anything else becomes a new UI child named after the field.
        return Ui(t, name, c.transform);
    }

    static bool IsAsset(Type t) => t == typeof(Sprite) || typeof(Texture).IsAssignableFrom(t) || t == typeof(AudioClip) || t == typeof(TMP_FontAsset);

    static UnityEngine.Object Asset(Type t, string name)
    {
        // The placeholder clip is mono, with 4410 samples at 44100 Hz, so 0.1 s long. Textures are
        // 2 by 2, and any other asset is made by its constructor, even a non-public one.
        UnityEngine.Object a = t == typeof(AudioClip) ? AudioClip.Create(name, 4410, 1, 44100, false)
            : typeof(Texture).IsAssignableFrom(t) ? new Texture2D(2, 2) : (UnityEngine.Object)Activator.CreateInstance(t, true);
        a.name = name;
        return a;
    }

    /// <summary>A child made like Unity's own "UI > ..." item of that type.</summary>
    static Component Ui(Type t, string name, Transform parent)
    {
        var go = Obj(name, parent);
        // A Transform field gets the new object's own transform.
        if (t == typeof(Transform) || t == typeof(RectTransform)) return go.transform;
        // Abstract text types such as TMP_Text become a TextMeshProUGUI.
        if (t.IsAbstract) t = typeof(TextMeshProUGUI);
        // Selectables and scroll views get an Image as their graphic, added before the component
        // itself.
        if (typeof(Selectable).IsAssignableFrom(t) || t == typeof(ScrollRect)) go.AddComponent<Image>();
        var c = go.AddComponent(t);
        switch (c)
        {
            case Button _:
                Text(go.transform, "Text (TMP)", "Button");
                break;
            case Toggle _:
                Obj("Checkmark", Obj("Background", go.transform).transform).AddComponent<Image>();
                Text(go.transform, "Label", "Toggle");
                break;
            case Slider _:
                Obj("Fill", Obj("Fill Area", go.transform).transform).AddComponent<Image>();
                Obj("Handle", Obj("Handle Slide Area", go.transform).transform).AddComponent<Image>();
                break;
            case TMP_InputField f:
                var area = Obj("Text Area", go.transform).transform;
                Text(area, "Placeholder", "Enter text...");
                f.textComponent = Text(area, "Text", "");
                break;
            case TMP_Dropdown d:
                // The caption starts at "Option A", matching the first of the three options.
                d.captionText = Text(go.transform, "Label", "Option A");
                d.options = new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData("Option A"), new TMP_Dropdown.OptionData("Option B"), new TMP_Dropdown.OptionData("Option C") };
                break;
            case ScrollRect sr:
                var vp = Obj("Viewport", go.transform);
                vp.AddComponent<Image>();
                sr.viewport = (RectTransform)vp.transform;
                // The content sits inside the viewport, so anything parented to it scrolls within
                // the view.
                sr.content = (RectTransform)Obj("Content", vp.transform).transform;
                break;
            case TMP_Text x:
                x.text = "New Text";
                break;
        }
        return c;
    }
}
