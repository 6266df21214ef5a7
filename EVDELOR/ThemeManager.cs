/*
 * Keeps the current theme name and recolours the shared brushes the UI binds to. ApplyTheme picks
 * eight colours for "Light", "Grey" or any other name, which gets the dark set. It writes them to
 * the application's resources and to each open window's resources, then raises ThemeChanged.
 * GetTrackColor reads CurrentTheme, so its results follow the most recent ApplyTheme call.
 */
using System.Windows;
using System.Windows.Media;

namespace EVDELOR;

public static class ThemeManager
{
    public static string CurrentTheme { get; private set; } = "Dark";

    public static event System.Action? ThemeChanged;

    /// <summary>
    /// Parses a colour string and lightens each channel by 70 in Light or 30 in Grey, capped at
    /// 255. In Light, "#FF4060" becomes (255, 134, 166). Lightened colours come back fully opaque,
    /// the dark theme returns the parsed colour with its alpha, and a string that fails to parse
    /// gives grey (100, 100, 100).
    /// </summary>
    public static Color GetTrackColor(string baseHex)
    {
        try
        {
            Color trackColor = (Color)ColorConverter.ConvertFromString(baseHex);
            if (CurrentTheme == "Light")
            {
                // Make track color much lighter in light mode so black text is visible
                byte r = (byte)System.Math.Min(255, trackColor.R + 70);
                byte g = (byte)System.Math.Min(255, trackColor.G + 70);
                byte b = (byte)System.Math.Min(255, trackColor.B + 70);
                return Color.FromRgb(r, g, b);
            }
            else if (CurrentTheme == "Grey")
            {
                // Make track color slightly lighter in grey mode so it stands out against the #5A5A5A panel
                byte r = (byte)System.Math.Min(255, trackColor.R + 30);
                byte g = (byte)System.Math.Min(255, trackColor.G + 30);
                byte b = (byte)System.Math.Min(255, trackColor.B + 30);
                return Color.FromRgb(r, g, b);
            }
            else
            {
                // Dark theme: return base track color directly
                return trackColor;
            }
        }
        catch { return Color.FromRgb(100, 100, 100); }
    }

    public static void ApplyTheme(string themeName)
    {
        // Any name is stored, but only "Light" and "Grey" change the colours, and every other name
        // gets the dark set and an unchanged track colour.
        CurrentTheme = themeName;
        // The accent colour is the same in all three themes.
        Color accentColor = Color.FromRgb(168, 85, 247);
        Color windowBg;
        Color panelBg;
        Color controlBg;
        Color controlHoverBg;
        Color textPrimary;
        Color textSecondary;
        Color borderColor;

        if (themeName == "Light")
        {
            windowBg = Color.FromRgb(240, 240, 240);
            panelBg = Color.FromRgb(225, 225, 225);
            controlBg = Color.FromRgb(210, 210, 210);
            controlHoverBg = Color.FromRgb(195, 195, 195);
            textPrimary = Color.FromRgb(20, 20, 20);
            textSecondary = Color.FromRgb(80, 80, 80);
            borderColor = Color.FromRgb(180, 180, 180);
        }
        else if (themeName == "Grey")
        {
            windowBg = Color.FromRgb(90, 90, 90);
            panelBg = Color.FromRgb(70, 70, 70);
            controlBg = Color.FromRgb(60, 60, 60);
            controlHoverBg = Color.FromRgb(50, 50, 50);
            textPrimary = Color.FromRgb(240, 240, 240);
            textSecondary = Color.FromRgb(170, 170, 170);
            borderColor = Color.FromRgb(40, 40, 40);
        }
        else // Dark (Default)
        {
            windowBg = Color.FromRgb(9, 8, 12);
            panelBg = Color.FromRgb(12, 10, 17);
            controlBg = Color.FromRgb(26, 24, 38);
            controlHoverBg = Color.FromRgb(40, 36, 55);
            textPrimary = Color.FromRgb(255, 255, 255);
            textSecondary = Color.FromRgb(142, 140, 153);
            borderColor = Color.FromRgb(31, 27, 46);
        }

        void ApplyToResources(ResourceDictionary dict)
        {
            void SetColor(string key, Color color)
            {
                // An unfrozen brush is recoloured in place, so anything already holding that brush
                // object updates. A frozen brush cannot change, so it is replaced, and a missing
                // key is added.
                if (dict.Contains(key) && dict[key] is SolidColorBrush brush && !brush.IsFrozen)
                    brush.Color = color;
                else
                    dict[key] = new SolidColorBrush(color);
            }

            SetColor("WindowBackground", windowBg);
            SetColor("PanelBackground", panelBg);
            SetColor("ControlBackground", controlBg);
            SetColor("ControlHoverBackground", controlHoverBg);
            SetColor("TextPrimary", textPrimary);
            SetColor("TextSecondary", textSecondary);
            SetColor("BorderColor", borderColor);
            SetColor("AccentColor", accentColor);
        }

        // Apply to application (handles new windows) and all currently open windows
        ApplyToResources(System.Windows.Application.Current.Resources);
        // Each open window gets its own entries, added if absent.
        if (System.Windows.Application.Current.Windows != null)
        {
            foreach (Window w in System.Windows.Application.Current.Windows)
            {
                ApplyToResources(w.Resources);
            }
        }

        // Notify subscribers (e.g. MainWindow) so UI-built colors refresh
        ThemeChanged?.Invoke();
    }
}
