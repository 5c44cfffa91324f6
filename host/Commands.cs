// The host's commands, part of the stand-in for Unity's player: each typed line plays what a user or
// the editor's wiring would do (DESIGN.md, "The host's commands"), then a few frames run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Turns one typed line into the input a user would give. Every outcome is reported through
/// Engine.Output, with failures as lines that start with "error:".
/// </summary>
public static class Commands
{
    static void Say(string s) => Engine.Output(s);

    /// <summary>
    /// Each call to Engine.Step is one frame, and n of 0 or less runs none.
    /// </summary>
    public static void Frames(int n = 5)
    {
        for (int i = 0; i < n; i++) Engine.Step();
    }

    /// <summary>Runs one command line; false on quit.</summary>
    public static bool Run(string line)
    {
        // Blank lines and "#" comments return before the frames run at the end, so they cost no
        // time.
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return true;
        int sp = line.IndexOf(' ');
        // The line splits at its first space only, so "click Canvas/OK Button" gives cmd "click"
        // and rest "Canvas/OK Button", and the path may keep its spaces.
        string cmd = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
        // Quitting returns before any frame runs.
        if (cmd == "quit") return false;
        try
        {
            // The invariant culture makes "0.5" parse the same under any locale. A bad number
            // throws a FormatException, which the catch below reports. This branch returns before
            // the usual frames run.
            if (cmd == "wait") { Engine.Run(float.Parse(rest, CultureInfo.InvariantCulture)); return true; }
            if (!Do(cmd, rest)) Say("error: unknown command: " + line);
        }
        catch (Exception e)
        {
            // Methods run through reflection in Call wrap their exception, so it is unwrapped to
            // report the real type and message.
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Say("error: " + cmd + ": " + e.GetType().Name + ": " + e.Message);
        }
        // The frames run after errors and unknown commands too, so whatever a half-done command
        // started still plays out.
        Frames();
        return true;
    }

    /// <summary>
    /// Returns false only for a command it does not know. A known command returns true even when it
    /// reported an error.
    /// </summary>
    static bool Do(string cmd, string rest)
    {
        string value;
        GameObject go;
        switch (cmd)
        {
            case "load":
                // Only scenes registered in Engine.Scenes can load, which Scenes.Register fills.
                if (Engine.Scenes.ContainsKey(rest)) SceneManager.LoadScene(rest); else Say("error: no scene " + rest);
                return true;
            case "show":
                // With no path, every root object is printed.
                if (rest.Length == 0) foreach (var r in Engine.Roots()) Show(r, 0);
                else if ((go = Need(rest)) != null) Show(go, 0);
                return true;
            case "click":
                // A Button and a Toggle on the same object both react, the Toggle by flipping
                // isOn.
                if ((go = Usable(rest)) == null) return true;
                var b = go.GetComponent<Button>();
                if (b != null && Enabled(b)) b.onClick.Invoke();
                var tg = go.GetComponent<Toggle>();
                if (tg != null && Enabled(tg)) tg.isOn = !tg.isOn;
                // Button and Toggle handle pointer clicks themselves, so Selectables are skipped
                // here to keep them from reacting twice.
                foreach (var h in go.GetComponents<IPointerClickHandler>()) if (!(h is Selectable)) h.OnPointerClick(Pointer(go));
                return true;
            case "type":
                // With rest=true the value may hold spaces. The longest existing path wins, so
                // "Panel/emailInput a b" types "a b".
                if ((go = Usable(rest, out value, true)) == null) return true;
                var f = go.GetComponent<TMP_InputField>();
                // Usable and Enabled already reported the inactive or not-interactable cases, so
                // only a missing field needs its own message here.
                if (f == null || !Enabled(f)) { if (f == null) Say("error: no input field at " + rest); return true; }
                // The text is set silently, then both events are raised by hand. Each listener
                // runs once, value-changed before end-edit.
                f.SetTextWithoutNotify(value);
                f.onValueChanged.Invoke(f.text);
                f.onEndEdit.Invoke(f.text);
                return true;
            case "toggle":
                if ((go = Usable(rest, out value)) == null) return true;
                // Any value other than "on" turns the toggle off.
                if (Has(go, out Toggle t) && Enabled(t)) t.isOn = value == "on";
                return true;
            case "slide":
                if ((go = Usable(rest, out value)) == null) return true;
                if (Has(go, out Slider s) && Enabled(s))
                {
                    // Setting Slider.value raises onValueChanged. The pointer-up handlers then run
                    // as if the handle had been released.
                    s.value = float.Parse(value, CultureInfo.InvariantCulture);
                    foreach (var h in go.GetComponents<IPointerUpHandler>()) h.OnPointerUp(Pointer(go));
                }
                return true;
            case "choose":
                if ((go = Usable(rest, out value)) == null) return true;
                if (Has(go, out TMP_Dropdown d) && Enabled(d)) d.value = int.Parse(value);
                return true;
            case "call": Call(rest); return true;
            case "add": Scenes.Add(rest); return true;
            case "drag": Drag(rest); return true;
            case "key": UnityEngine.InputSystem.Keyboard.Press(rest); return true;
            // One existing path is queued whole even if it has spaces. Otherwise the rest is split
            // into several paths at the spaces.
            case "pick": SFB.StandaloneFileBrowser.Queue(System.IO.File.Exists(rest) ? new[] { rest } : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)); return true;
            case "clipboard": GUIUtility.systemCopyBuffer = rest; return true;
        }
        return false;
    }


    // ---- paths: root name, then child names; "name#N" picks the N-th (from 0) of same-named siblings
    public static GameObject Find(string path)
    {
        string[] parts = path.Split('/');
        IEnumerable<Transform> level = Engine.Roots().Select(r => r.transform);
        Transform at = null;
        foreach (string p in parts)
        {
            string n = p;
            // h > 0 keeps a name that starts with '#' as it is. A suffix that is not an integer
            // also leaves the whole part as the name, with idx 0.
            int idx = 0, h = p.LastIndexOf('#');
            if (h > 0 && int.TryParse(p.Substring(h + 1), out idx)) n = p.Substring(0, h);
            // OrderBy is stable and puts active siblings first, so indexes count active ones
            // before inactive ones. For three "Row" siblings with the middle one inactive, "Row#1"
            // is the third and "Row#2" the middle one.
            at = level.Where(x => x.name == n).OrderBy(x => x.gameObject.activeInHierarchy ? 0 : 1).Skip(idx).FirstOrDefault();
            if (at == null) return null;
            // Only the chosen match is searched below. Same-named siblings that were passed over
            // are never descended into.
            level = at.Cast<Transform>();
        }
        return at?.gameObject;
    }

    static GameObject Need(string path)
    {
        var go = Find(path);
        if (go == null) Say("error: no object " + path);
        return go;
    }

    /// <summary>
    /// Reports both a missing path and an inactive object, and returns null for either.
    /// </summary>
    static GameObject Usable(string path) => Active(Need(path), path);

    /// <summary>PATH then a value: the last word, or with rest=true the longest path that exists and all after it.</summary>
    static GameObject Usable(string line, out string value, bool rest = false)
    {
        value = "";
        // Without rest the cut is the last space and the loop runs once, because the step sets cut
        // to -1. A line with no space gives -1 and goes straight to the error.
        int cut = rest ? line.Length : line.LastIndexOf(' ');
        // With rest the whole line is tried first, which leaves the value empty. Each earlier
        // space is tried next, so "Login/name field John Smith" ends on "Login/name field" with
        // value "John Smith".
        for (; cut > 0; cut = rest ? line.LastIndexOf(' ', cut - 1) : -1)
        {
            var go = Find(line.Substring(0, cut));
            if (go != null) { value = cut < line.Length ? line.Substring(cut + 1) : ""; return Active(go, line.Substring(0, cut)); }
        }
        Say("error: no object in: " + line);
        return null;
    }

    static GameObject Active(GameObject go, string path)
    {
        // Returning null makes every caller stop without acting.
        if (go != null && !go.activeInHierarchy) { Say("error: inactive: " + path); return null; }
        return go;
    }

    /// <summary>
    /// Reports a missing component by its type name.
    /// </summary>
    static bool Has<T>(GameObject go, out T c)
    {
        c = go.GetComponent<T>();
        if (c == null) Say("error: no " + typeof(T).Name + " on " + go.name);
        return c != null;
    }

    /// <summary>
    /// Needs both the interactable flag and the component itself to be enabled.
    /// </summary>
    static bool Enabled(Selectable s)
    {
        if (s.interactable && s.enabled) return true;
        Say("error: not interactable: " + s.name);
        return false;
    }

    /// <summary>
    /// Only pointerEnter is set; the other fields keep their defaults.
    /// </summary>
    static PointerEventData Pointer(GameObject go) => new PointerEventData(EventSystem.current) { pointerEnter = go };

    // ---- drag PATH PATH...: begin on the first, enter each next, end on the first (pointerEnter: the last)
    static void Drag(string rest)
    {
        var targets = new List<GameObject>();
        string[] w = rest.Split(' ');
        // Paths may hold spaces, so from each word the longest run that names an object is taken.
        // With "A/B C D", if "A/B C" exists it becomes one target and "D" the next.
        for (int i = 0; i < w.Length;)
        {
            int j = w.Length;
            for (; j > i; j--) if (Find(string.Join(" ", w, i, j - i)) != null) break;
            if (j == i) { Say("error: no object in: " + string.Join(" ", w, i, w.Length - i)); return; }
            targets.Add(Find(string.Join(" ", w, i, j - i)));
            i = j;
        }
        // A source and at least one target are needed.
        if (targets.Count < 2) { Say("error: drag needs two objects"); return; }
        var src = targets[0];
        // One event object is shared by every handler, so pointerEnter keeps the last target when
        // OnEndDrag runs.
        var e = Pointer(src);
        foreach (var h in src.GetComponents<IBeginDragHandler>()) h.OnBeginDrag(e);
        foreach (var go in targets.Skip(1))
        {
            // Each target gets OnPointerEnter. The source's drag handlers then see that target as
            // pointerEnter.
            e.pointerEnter = go;
            foreach (var h in go.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(e);
            foreach (var h in src.GetComponents<IDragHandler>()) h.OnDrag(e);
        }
        foreach (var h in src.GetComponents<IEndDragHandler>()) h.OnEndDrag(e);
    }

    // ---- call OBJECT.METHOD [ARGS]: a public method of a component on that object
    static void Call(string rest)
    {
        // Each dot is tried in turn as the split between path and method name. The first prefix
        // that names an object is used, even if its method is not found.
        for (int dot = rest.IndexOf('.'); dot > 0; dot = rest.IndexOf('.', dot + 1))
        {
            var go = Find(rest.Substring(0, dot));
            if (go == null) continue;
            string tail = rest.Substring(dot + 1);
            int sp = tail.IndexOf(' ');
            string name = sp < 0 ? tail : tail.Substring(0, sp);
            // Arguments split on single spaces, so two spaces in a row give an empty argument.
            string[] args = sp < 0 ? new string[0] : tail.Substring(sp + 1).Split(' ');
            foreach (var c in go.GetComponents<Component>())
                foreach (var m in c.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == name))
                {
                    // pointer event data is made, not typed; a last string parameter takes the rest of the line
                    var ps = m.GetParameters().Where(p => !typeof(BaseEventData).IsAssignableFrom(p.ParameterType)).ToArray();
                    string[] a = args;
                    // For a method taking (int, string) and the arguments "3 hello world", a
                    // becomes ["3", "hello world"].
                    if (ps.Length > 0 && ps.Length < a.Length && ps[ps.Length - 1].ParameterType == typeof(string))
                        a = a.Take(ps.Length - 1).Append(string.Join(" ", a.Skip(ps.Length - 1))).ToArray();
                    // A method with one string parameter and no arguments gets "".
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(string) && a.Length == 0) a = new[] { "" };
                    // Overloads with a different count are skipped. The first match in component
                    // order, then GetMethods order, is invoked.
                    if (ps.Length != a.Length) continue;
                    int k = 0;
                    // k counts only the typed arguments, so each event-data parameter gets a fresh
                    // Pointer without using up an argument.
                    object r = m.Invoke(c, m.GetParameters().Select(p => typeof(BaseEventData).IsAssignableFrom(p.ParameterType)
                        ? Pointer(go) : Convert(a[k++], p.ParameterType)).ToArray());
                    // Unity objects, null, primitives and strings print as they are. Any other
                    // return value is written as JSON by JsonUtility.
                    if (m.ReturnType != typeof(void)) Say("-> " + (r is UnityEngine.Object || r == null || r.GetType().IsPrimitive || r is string ? r : JsonUtility.ToJson(r)));
                    return;
                }
            // Only the first object found is searched, so a later dot is never tried after this.
            Say("error: no public method " + name + " taking " + args.Length + " argument(s) on " + go.name);
            return;
        }
        Say("error: no object in: " + rest);
    }

    /// <summary>
    /// A value that cannot be converted throws, and Run reports it.
    /// </summary>
    static object Convert(string s, Type t)
    {
        if (t == typeof(string)) return s;
        // Enum names match regardless of case.
        if (t.IsEnum) return Enum.Parse(t, s, true);
        // "1", "on" and "true" in any case give true; every other text gives false.
        if (t == typeof(bool)) return s == "1" || s.ToLowerInvariant() == "true" || s == "on";
        // The invariant culture makes "0.5" a valid float on any machine.
        return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }

    // ---- show: active objects with what a user would read on them
    static void Show(GameObject go, int depth)
    {
        // Each depth indents by two spaces. A root asked for directly prints even if inactive,
        // marked so.
        string s = new string(' ', depth * 2) + go.name + (go.activeInHierarchy ? "" : " (inactive)");
        var f = go.GetComponent<TMP_InputField>();
        var d = go.GetComponent<TMP_Dropdown>();
        var sl = go.GetComponent<Slider>();
        var tg = go.GetComponent<Toggle>();
        var b = go.GetComponent<Button>();
        var tx = go.GetComponent<TMP_Text>();
        var img = go.GetComponent<Image>();
        var cg = go.GetComponent<CanvasGroup>();
        if (f != null) s += " [input] " + Quote(f.text);
        if (d != null) s += " [dropdown] " + d.value + (d.captionText != null ? " " + Quote(d.captionText.text) : "");
        if (sl != null) s += " [slider] " + Num(sl.value) + " (" + Num(sl.minValue) + ".." + Num(sl.maxValue) + ")";
        if (tg != null) s += tg.isOn ? " [on]" : " [off]";
        if (b != null) s += " [button]";
        // The first Selectable among input, dropdown, slider, toggle and button decides the "not
        // interactable" mark.
        var sel = (Selectable)f ?? (Selectable)d ?? (Selectable)sl ?? (Selectable)tg ?? b;
        if (sel != null && !sel.interactable) s += " (not interactable)";
        if (tx != null) s += " " + Quote(tx.text);
        // Opaque white images print nothing. Any other colour prints as RGBA hex, so opaque red
        // gives "#FF0000FF".
        if (img != null && !(img.color.r == 1 && img.color.g == 1 && img.color.b == 1 && img.color.a == 1)) s += " " + Hex(img.color);
        if (cg != null && cg.alpha < 1) s += " (alpha " + Num(cg.alpha) + ")";
        Say(s);
        if (f != null || d != null || sl != null) return; // their parts repeat what the line says
        // A toggle prints only the first text found under it, one level deeper, and its children
        // are not walked.
        if (tg != null) { var l = go.GetComponentInChildren<TMP_Text>(); if (l != null) Say(new string(' ', depth * 2 + 2) + l.name + " " + Quote(l.text)); return; }
        // Children switched off themselves are left out, so an inactive line comes only from the
        // object asked for.
        foreach (Transform c in go.transform) if (c.gameObject.activeSelf) Show(c.gameObject, depth + 1);
    }

    /// <summary>
    /// Null prints as "". Backslashes and newlines are escaped and carriage returns dropped, so
    /// each object stays on one output line.
    /// </summary>
    static string Quote(string t) => "\"" + (t ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "") + "\"";
    /// <summary>
    /// Prints up to three decimals without trailing zeros, so 30 prints as "30" and 0.5 as "0.5".
    /// </summary>
    static string Num(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Each channel is clamped to 0..1 and scaled to 0..255 before formatting.
    /// </summary>
    static string Hex(Color c) => "#" + string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => Mathf.RoundToInt(Mathf.Clamp01(v) * 255).ToString("X2")));
}
