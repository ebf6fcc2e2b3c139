// Stand-in for UnityEngine's IMGUI and frame state (GUI, GUIStyle, GUIStyleState, GUISkin, Font, FontStyle, TextAnchor,
// GUIUtility, Screen, Time): not Unity; written from the mod's calls. Nothing is drawn: GUI.Label, GUI.Button and
// GUI.DrawTexture append a line to GUI.Drawn, which the host clears with GUI.BeginFrame(); the host clicks a button by
// adding its text to GUI.PendingClicks. Time and Screen are plain settable statics the host advances.
using System.Globalization;

namespace UnityEngine;

public static class Time
{
    public static float time { get; set; }
    public static float unscaledTime { get; set; }
    public static float deltaTime { get; set; }
    public static float unscaledDeltaTime { get; set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
}

public static class Screen
{
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public static class GUIUtility
{
    /// <summary>The id of the control with keyboard focus; non-zero while a text field is being typed in.</summary>
    public static int keyboardControl { get; set; }
}

public enum FontStyle
{
    Bold,
}

public enum TextAnchor
{
    MiddleLeft,
    MiddleRight,
}

public class Font : Object
{
    public Font(string name) => this.name = name;
}

public class GUIStyleState
{
    public Color textColor { get; set; }
}

public class GUIStyle
{
    public Font? font { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool richText { get; set; }
    public GUIStyleState normal { get; set; } = new();
}

public class GUISkin : Object
{
    public GUIStyle label { get; set; } = new() { font = new("Arial") };
}

public static class GUI
{
    /// <summary>What Label, Button and DrawTexture drew since the last BeginFrame, one line each.</summary>
    public static List<string> Drawn { get; } = [];

    /// <summary>Button texts the host has clicked; GUI.Button with that text returns true once and removes it.</summary>
    public static HashSet<string> PendingClicks { get; } = [];

    public static Color color { get; set; } = Color.white;

    public static GUISkin skin { get; set; } = new();

    public static void BeginFrame() => Drawn.Clear();

    static string Place(Rect r) => string.Create(CultureInfo.InvariantCulture, $"({r.x:0.##}, {r.y:0.##}, {r.width:0.##}, {r.height:0.##})");

    public static void Label(Rect position, string text) => Label(position, text, skin.label);

    public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add($"Label \"{text}\" at {Place(position)}");

    public static bool Button(Rect position, string text)
    {
        Drawn.Add($"Button \"{text}\" at {Place(position)}");
        return PendingClicks.Remove(text);
    }

    public static void DrawTexture(Rect position, Texture image) => Drawn.Add(string.Create(CultureInfo.InvariantCulture,
        $"DrawTexture {image.name} at {Place(position)} color ({color.r:0.###}, {color.g:0.###}, {color.b:0.###}, {color.a:0.###})"));
}
