/*
 * Holds the kiosk configuration and its JSON storage. Load reads settings.json with camel-case
 * names and falls back to defaults when the file is missing, unreadable or null. Save writes a
 * .tmp file and moves it over the target through SafeFile. Both paths run Sanitize, so ranges,
 * layout, PIN format and text lengths hold whichever way a value arrived.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZendeNo;

/// <summary>Admin-PIN-locked configuration, stored as settings.json in the data folder.</summary>
public sealed class Settings
{
    /// <summary>Event heading; trimmed and cut to 60 characters.</summary>
    public string EventName { get; set; } = "Magic Events";
    /// <summary>Free text printed small at the photo's bottom edge; trimmed and cut to 80 characters.</summary>
    public string FooterText { get; set; } = "";

    /// <summary>Default layout, "photo" or "strip".</summary>
    public string Layout { get; set; } = "photo";

    /// <summary>Whether the layouts are offered; at least one always stays on.</summary>
    public bool PhotoOn { get; set; } = true;
    public bool StripOn { get; set; } = true;

    /// <summary>
    /// Clamped to 1..10 by Sanitize on load and save.
    /// </summary>
    public int Countdown { get; set; } = 3;
    /// <summary>Strip exposures; operator count kept between 2 and 4.</summary>
    public int StripShots { get; set; } = 3;
    /// <summary>Id of the selected camera; empty until the admin picks one.</summary>
    public string CameraId { get; set; } = "";
    /// <summary>Mirror the preview horizontally (the photo keeps the straight orientation of the lens).</summary>
    public bool Mirror { get; set; } = true;
    public string Printer { get; set; } = "";
    public string PaperPhoto { get; set; } = "";
    public string PaperStrip { get; set; } = "";
    public bool PrintOn { get; set; } = true;
    /// <summary>
    /// Clamped to 1..10 by Sanitize on load and save.
    /// </summary>
    public int MaxPrints { get; set; } = 4;
    /// <summary>
    /// Reset to the default whenever it is not exactly six digits, e.g. "12a456" or a five-digit
    /// value.
    /// </summary>
    public string AdminPin { get; set; } = "123456";
    public bool Fullscreen { get; set; } = true;
    public bool Top { get; set; } = true;
    public bool BlockKeys { get; set; } = true;
    public string Language { get; set; } = "en";
    /// <summary>Colour theme, dark by default.</summary>
    public string Theme { get; set; } = "dark";
    /// <summary>Start screen returns to idle after this many seconds without a press; clamped to 15..600.</summary>
    public int IdleSeconds { get; set; } = 60;
    /// <summary>Accent colour as a #rrggbb hex string.</summary>
    public string Accent { get; set; } = "#e8b04d";

    [JsonIgnore] static string FilePath => Path.Combine(Paths.Data, "settings.json");

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return Sanitize(JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new Settings());
        }
        catch (Exception e) { Log.Error("settings.load", e); }
        return new Settings();
    }

    public void Save()
    {
        // Sanitize changes this instance before writing, so the caller's object also ends up with
        // the corrected values.
        Sanitize(this);
        string tmp = FilePath + ".tmp";
        // The whole file goes to .tmp first, so an interrupted write leaves the previous
        // settings.json untouched.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        SafeFile.Replace(tmp, FilePath, "settings");
    }

    static Settings Sanitize(Settings s)
    {
        s.Countdown = Math.Clamp(s.Countdown, 1, 10);
        s.StripShots = Math.Clamp(s.StripShots, 2, 4);
        s.MaxPrints = Math.Clamp(s.MaxPrints, 1, 10);
        s.IdleSeconds = Math.Clamp(s.IdleSeconds, 15, 600);
        if (s.AdminPin is not { Length: 6 } || !s.AdminPin.All(char.IsDigit)) s.AdminPin = "123456";
        if (s.Layout != "photo" && s.Layout != "strip") s.Layout = "photo";
        // Turns photo back on when both layouts are off, so at least one stays offered.
        if (!s.PhotoOn && !s.StripOn) s.PhotoOn = true;
        s.EventName = (s.EventName ?? "").Trim();
        // Cuts after trimming, so a 70-character name keeps its first 60 characters.
        if (s.EventName.Length > 60) s.EventName = s.EventName[..60];
        s.FooterText = (s.FooterText ?? "").Trim();
        if (s.FooterText.Length > 80) s.FooterText = s.FooterText[..80];
        return s;
    }
}
