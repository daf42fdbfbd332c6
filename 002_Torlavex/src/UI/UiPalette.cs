/*
 * Keeps one palette id for the whole process and turns it into a style class on every attached
 * interface root, plus a colour per token for code that draws itself. Current resolves the id
 * once, from the launch option, then the saved preference, then the default, and caches it. Attach
 * loads the stylesheet, marks a root and tracks it by weak reference. Set saves a new id, re-marks
 * every live root and then raises Changed. Color and ColorIn read Table, whose arrays follow the
 * order of Palettes, so that order and each array's length must stay in step.
 */
using UnityEngine.UIElements;

namespace Torlavex.UI;
/// <summary>
/// Colours the user chooses. The user picks a palette, and every interface root that has been attached takes on
/// that palette together.
///
/// A root element carries a class for its palette, and the rules in <c>Palettes.uss</c> are keyed on that class.
/// That stylesheet is generated (<c>node unity/tools/ui-palettes/palettes.mjs</c>) and loaded from Resources.
/// A command line option is accepted, for testing, like <c>-uiLayout</c> but for colours.
/// </summary>
public static class UiPalette
{
    /// The palettes, in the order they are offered.
    public static readonly (string id, string name)[] Palettes =
    {
        ("gold-green", "Gold-green"),
        ("basalt", "Basalt"),
        ("kapa", "Kapa"),
        ("fern", "Fern"),
        ("linen", "Linen"),
        ("night-sea", "Night sea"),
    };

    /// <summary>
    /// DevicePrefs key that Set writes the chosen id under and that Current reads when no valid
    /// launch option is given.
    /// </summary>
    public const string PreferenceKey = "ui-palette";
    /// <summary>
    /// Read only while Current has no cached value, so it affects the first resolution in a process
    /// and nothing after it.
    /// </summary>
    public const string LaunchFlag = "-uiPalette";

    /// Raised once, after the interface has been restyled, so that parts that draw their own colours can re-read them.
    public static event System.Action Changed;

    /// <summary>
    /// Both InterfaceLayout flags true gives "linen"; otherwise the first entry, "gold-green". It
    /// is used when the preference is absent, unreadable or names an unknown palette.
    /// </summary>
    public static string DefaultPalette =>
        InterfaceLayout.StartedOnTouch && InterfaceLayout.NewTouchFrame ? "linen" : Palettes[0].id;

    /// <summary>
    /// Null until Current first resolves or Set assigns it; once filled, the launch option and
    /// preference are never consulted again.
    /// </summary>
    private static string current;

    /// The palette the player has chosen (or the one the build defaults to), whichever it is.
    public static string Current
    {
        get
        {
            if (current != null) return current;
            // A known launch value wins over the saved choice; an unknown one is logged and then
            // treated as absent.
            string chosen = LaunchArguments.Value(LaunchFlag);
            if (chosen != null && !Known(chosen))
                UnityEngine.Debug.LogError($"UI palette: {LaunchFlag} {chosen} is not a palette of this build. " + $"Use one of: {string.Join(", ", Ids())}. Using the saved choice.");
            if (chosen == null || !Known(chosen))
            {
                // A failing preference read falls back to the default instead of breaking the
                // interface.
                try { chosen = DevicePrefs.GetString(PreferenceKey, DefaultPalette); }
                catch (System.Exception) { chosen = DefaultPalette; }
            }
            // A saved id that Palettes no longer lists resolves to the default, but the stored
            // value is left as it was. The assignment fills the cache.
            return current = Known(chosen) ? chosen : DefaultPalette;
        }
    }

    /// <summary>
    /// Weak references let a discarded root be collected; dead entries are pruned in Attach and
    /// Set.
    /// </summary>
    private static readonly System.Collections.Generic.List<System.WeakReference<UnityEngine.UIElements.VisualElement>> roots = new();
    private static UnityEngine.UIElements.StyleSheet sheet;
    /// <summary>
    /// Set after the first failed load, so Resources.Load and its error log run at most once per
    /// process.
    /// </summary>
    private static bool sheetMissing;

    /// <summary>Adds the palette stylesheet to a root, marks it with the current palette's class and remembers it,
    /// so that a later choice restyles it too.</summary>
    public static void Attach(UnityEngine.UIElements.VisualElement root)
    {
        if (sheet == null && !sheetMissing)
        {
            sheet = UnityEngine.Resources.Load<UnityEngine.UIElements.StyleSheet>("UI/Palettes");
            sheetMissing = sheet == null;
            if (sheetMissing) UnityEngine.Debug.LogError("UI palette: Resources/UI/Palettes.uss is not in this build, so the interface has no panel, text or accent colours. Run node unity/tools/ui-palettes/palettes.mjs and rebuild.");
        }
        // Without the sheet the root is still marked and tracked; the load is not retried on later
        // calls.
        if (sheet != null) root.styleSheets.Add(sheet);
        Mark(root);
        // There is no check for a root attached twice; it gets a second reference and is marked
        // once per reference in Set.
        roots.RemoveAll(reference => !reference.TryGetTarget(out _));
        roots.Add(new(root));
    }

    /// <summary>Chooses a palette: remembers it and restyles every live interface root, then raises Changed.
    /// Returns an error message for an unknown palette, otherwise null.</summary>
    public static string Set(string id)
    {
        // An unknown id changes nothing: no save, no restyle, no event.
        if (!Known(id)) return $"{id} is not a palette of this build.";
        // The save happens even when id is already current, and a save failure is swallowed, so
        // the choice still applies for this session.
        try { DevicePrefs.SetString(PreferenceKey, id); DevicePrefs.Save(); }
        catch (System.Exception) { }
        // Choosing the palette already in effect ends here, without restyling or raising Changed.
        // If Current has never been read and no launch option is set, this first read finds the id
        // just saved and also ends here.
        if (id == Current) return null;
        // Assigned before marking because Mark reads Current to decide which class to enable.
        current = id;
        // Counts only roots still alive after pruning; the number goes to the log.
        int count = 0;
        roots.RemoveAll(reference => !reference.TryGetTarget(out _));
        foreach (var reference in roots)
            if (reference.TryGetTarget(out var root)) { Mark(root); count++; }
        // Raised after every root is re-marked, so listeners that re-read colours see the new
        // palette.
        Changed?.Invoke();
        UnityEngine.Debug.Log($"UI palette: {Name(id)}; {count} interface roots restyled.");
        return null;
    }

    /// The class a root carries while a palette is its current one. The stylesheet's rules are keyed on this.
    public static string ClassOf(string id) => $"palette-{id}";

    /// <summary>
    /// Display name for an id; an unknown id comes back unchanged, e.g. "night-sea" gives "Night
    /// sea" and "x" gives "x".
    /// </summary>
    public static string Name(string id)
    {
        foreach (var (candidate, name) in Palettes) if (candidate == id) return name;
        return id;
    }

    /// A palette colour in code - for the parts of the game that draw themselves rather than through the stylesheet.
    public static UnityEngine.Color Color(string token)
    {
        // An unknown token is logged and drawn magenta.
        if (!Table.TryGetValue(token, out var colours))
        { UnityEngine.Debug.LogError($"UI palette: no C# colour for --{token}. Add it to CS_TOKENS in unity/tools/ui-palettes/palettes.mjs and run the script."); return UnityEngine.Color.magenta; }
        // Current is always a known id, so the clamp only turns a -1 into the first palette's
        // column. With Current "fern" the index is 3, the fourth colour.
        return colours[System.Math.Max(0, Index(Current))];
    }

    /// A palette colour read at a given palette's index, not the current one. Falls back to `Color` when the
    /// token or the palette is unknown.
    public static UnityEngine.Color ColorIn(string palette, string token)
    {
        // An unknown token goes through Color, which logs and returns magenta; an unknown palette
        // yields the current palette's colour.
        if (!Table.TryGetValue(token, out var colours)) return Color(token);
        int i = Index(palette);
        return i < 0 ? Color(token) : colours[i];
    }

    /// <summary>
    /// Enables exactly one palette class and clears the others, so switching drops the previous
    /// class. VectorIcon descendants are repainted because their colours are not restyled through
    /// the class.
    /// </summary>
    private static void Mark(UnityEngine.UIElements.VisualElement root)
    {
        // With Current "kapa", palette-kapa is enabled and the other five palette classes are
        // removed.
        foreach (var (id, _) in Palettes) root.EnableInClassList(ClassOf(id), id == Current);
        root.Query<VectorIcon>().ForEach(icon => icon.MarkDirtyRepaint());
    }

    /// <summary>
    /// Linear search in offer order; an id not in Palettes, null included, gives -1.
    /// </summary>
    private static int Index(string id)
    { for (int i = 0; i < Palettes.Length; i++) if (Palettes[i].id == id) return i; return -1; }
    private static bool Known(string id) => Index(id) >= 0;
    /// <summary>
    /// Used only to list valid ids in the launch-option error.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> Ids()
    { foreach (var (id, _) in Palettes) yield return id; }

    /// One colour per palette, in the order of Palettes.
    private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Color32[]> Table = new()
    {
        ["text"] = new[] { new UnityEngine.Color32(246, 240, 228, 255), new UnityEngine.Color32(247, 239, 235, 255), new UnityEngine.Color32(252, 238, 224, 255), new UnityEngine.Color32(241, 243, 222, 255), new UnityEngine.Color32(248, 239, 227, 255), new UnityEngine.Color32(231, 243, 249, 255) },
        ["accent"] = new[] { new UnityEngine.Color32(246, 211, 110, 255), new UnityEngine.Color32(245, 147, 166, 255), new UnityEngine.Color32(148, 219, 202, 255), new UnityEngine.Color32(235, 152, 207, 255), new UnityEngine.Color32(199, 175, 109, 255), new UnityEngine.Color32(199, 175, 245, 255) },
        ["panel"] = new[] { new UnityEngine.Color32(12, 32, 27, 179), new UnityEngine.Color32(21, 28, 40, 179), new UnityEngine.Color32(39, 24, 8, 179), new UnityEngine.Color32(0, 31, 4, 179), new UnityEngine.Color32(35, 26, 13, 179), new UnityEngine.Color32(1, 27, 61, 179) },
        ["page"] = new[] { new UnityEngine.Color32(242, 241, 233, 255), new UnityEngine.Color32(244, 240, 236, 255), new UnityEngine.Color32(247, 239, 230, 255), new UnityEngine.Color32(239, 243, 230, 255), new UnityEngine.Color32(201, 184, 144, 255), new UnityEngine.Color32(236, 241, 247, 255) },
        ["shade-38"] = new[] { new UnityEngine.Color32(41, 74, 54, 255), new UnityEngine.Color32(42, 69, 88, 255), new UnityEngine.Color32(95, 53, 33, 255), new UnityEngine.Color32(49, 70, 0, 255), new UnityEngine.Color32(87, 58, 40, 255), new UnityEngine.Color32(0, 71, 103, 255) },
        ["shade-37"] = new[] { new UnityEngine.Color32(36, 71, 61, 255), new UnityEngine.Color32(50, 64, 85, 255), new UnityEngine.Color32(85, 56, 28, 255), new UnityEngine.Color32(0, 73, 4, 255), new UnityEngine.Color32(78, 59, 38, 255), new UnityEngine.Color32(0, 63, 121, 255) },
        ["vivid-93"] = new[] { new UnityEngine.Color32(213, 242, 193, 255), new UnityEngine.Color32(249, 223, 233, 255), new UnityEngine.Color32(184, 247, 228, 255), new UnityEngine.Color32(200, 236, 153, 255), new UnityEngine.Color32(233, 236, 181, 255), new UnityEngine.Color32(188, 242, 255, 255) },
        ["shade-24"] = new[] { new UnityEngine.Color32(19, 34, 29, 255), new UnityEngine.Color32(24, 31, 40, 255), new UnityEngine.Color32(41, 27, 16, 255), new UnityEngine.Color32(6, 34, 4, 255), new UnityEngine.Color32(37, 29, 19, 255), new UnityEngine.Color32(5, 31, 57, 255) },
        ["disc-ink"] = new[] { new UnityEngine.Color32(43, 42, 38, 255), new UnityEngine.Color32(39, 43, 42, 255), new UnityEngine.Color32(46, 40, 43, 255), new UnityEngine.Color32(45, 36, 28, 255), new UnityEngine.Color32(43, 35, 24, 255), new UnityEngine.Color32(32, 45, 41, 255) },
        ["card-ink"] = new[] { new UnityEngine.Color32(41, 61, 50, 255), new UnityEngine.Color32(43, 58, 70, 255), new UnityEngine.Color32(73, 49, 36, 255), new UnityEngine.Color32(36, 60, 0, 255), new UnityEngine.Color32(42, 31, 18, 255), new UnityEngine.Color32(0, 60, 91, 255) },
        ["card-accent"] = new[] { new UnityEngine.Color32(61, 107, 44, 255), new UnityEngine.Color32(116, 82, 93, 255), new UnityEngine.Color32(0, 109, 95, 255), new UnityEngine.Color32(55, 99, 0, 255), new UnityEngine.Color32(55, 66, 10, 255), new UnityEngine.Color32(0, 104, 127, 255) },
        ["card-accent-soft"] = new[] { new UnityEngine.Color32(89, 117, 80, 255), new UnityEngine.Color32(123, 101, 108, 255), new UnityEngine.Color32(64, 120, 109, 255), new UnityEngine.Color32(75, 112, 45, 255), new UnityEngine.Color32(76, 83, 56, 255), new UnityEngine.Color32(69, 116, 130, 255) },
        ["card-accent-lit"] = new[] { new UnityEngine.Color32(118, 146, 109, 255), new UnityEngine.Color32(152, 130, 136, 255), new UnityEngine.Color32(95, 149, 138, 255), new UnityEngine.Color32(103, 140, 76, 255), new UnityEngine.Color32(103, 111, 83, 255), new UnityEngine.Color32(100, 145, 159, 255) },
        ["disc-fill"] = new[] { new UnityEngine.Color32(246, 241, 231, 255), new UnityEngine.Color32(247, 240, 237, 255), new UnityEngine.Color32(251, 240, 228, 255), new UnityEngine.Color32(241, 243, 226, 255), new UnityEngine.Color32(214, 196, 159, 255), new UnityEngine.Color32(233, 243, 249, 255) },
        ["card"] = new[] { new UnityEngine.Color32(244, 240, 229, 255), new UnityEngine.Color32(246, 239, 235, 255), new UnityEngine.Color32(250, 238, 225, 255), new UnityEngine.Color32(239, 242, 224, 255), new UnityEngine.Color32(207, 191, 154, 255), new UnityEngine.Color32(232, 242, 248, 255) },
        ["strip-ink"] = new[] { new UnityEngine.Color32(243, 231, 207, 255), new UnityEngine.Color32(243, 231, 207, 255), new UnityEngine.Color32(243, 231, 207, 255), new UnityEngine.Color32(243, 231, 207, 255), new UnityEngine.Color32(243, 231, 207, 255), new UnityEngine.Color32(243, 231, 207, 255) },
        ["selection"] = new[] { new UnityEngine.Color32(59, 120, 56, 255), new UnityEngine.Color32(130, 91, 101, 255), new UnityEngine.Color32(0, 120, 110, 255), new UnityEngine.Color32(44, 113, 0, 255), new UnityEngine.Color32(94, 113, 19, 255), new UnityEngine.Color32(0, 115, 145, 255) },
        ["decor-page"] = new[] { new UnityEngine.Color32(47, 58, 34, 255), new UnityEngine.Color32(47, 58, 34, 255), new UnityEngine.Color32(47, 58, 34, 255), new UnityEngine.Color32(47, 58, 34, 255), new UnityEngine.Color32(47, 58, 34, 255), new UnityEngine.Color32(47, 58, 34, 255) },
        ["decor-sheet-a96"] = new[] { new UnityEngine.Color32(74, 89, 55, 245), new UnityEngine.Color32(74, 89, 55, 245), new UnityEngine.Color32(74, 89, 55, 245), new UnityEngine.Color32(74, 89, 55, 245), new UnityEngine.Color32(74, 89, 55, 245), new UnityEngine.Color32(74, 89, 55, 245) },
        ["decor-sheet-a50"] = new[] { new UnityEngine.Color32(74, 89, 55, 128), new UnityEngine.Color32(74, 89, 55, 128), new UnityEngine.Color32(74, 89, 55, 128), new UnityEngine.Color32(74, 89, 55, 128), new UnityEngine.Color32(74, 89, 55, 128), new UnityEngine.Color32(74, 89, 55, 128) },
    };
}
