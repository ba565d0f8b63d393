using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TrueDiffing.Diff;

namespace TrueDiffing;

/// <summary>
/// Persistent application-wide settings. Stored at
/// %APPDATA%\TrueCyberInc\TrueDiffing\settings.json.
/// </summary>
public sealed class GlobalSettings
{
    internal static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvdaLinInc", "TrueDiffing");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Loaded when the class is first touched, after the paths above. A missing or corrupt file gives
    /// defaults, never an exception.
    /// </summary>
    public static GlobalSettings Instance { get; private set; } = Load();
    public static event Action? Changed;

    /// <summary>Load settings from disk, or defaults when absent.</summary>
    public static GlobalSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<GlobalSettings>(File.ReadAllText(FilePath), JsonOpts);
                // Values loaded from the file are clamped too, so an out-of-range font size on
                // disk never reaches the UI.
                if (s != null) { s.Clamp(); return s; }
            }
        }
        catch { /* corrupt settings - fall back to defaults */ }
        return new GlobalSettings();
    }

    private void Clamp()
    {
        if (FontSize < 8) FontSize = 8;
        if (FontSize > 22) FontSize = 22;
    }

    /// <summary>Persist and notify the application to re-apply.</summary>
    public void Save()
    {
        // Clamps before writing, so the file never holds a font size outside 8..22, e.g. 30
        // becomes 22.
        Clamp();
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch { /* settings persistence is best-effort */ }
        // Instance and the Changed event are updated even if writing failed, so the running app
        // uses the new values while disk keeps the old ones.
        Instance = this;
        Changed?.Invoke();
    }

    /// <summary>
    /// Clone must list every persisted property. A property added later but left out here would be
    /// reset to its default in the copy.
    /// </summary>
    public GlobalSettings Clone() => new()
    {
        IgnoreWhitespace = IgnoreWhitespace,
        IgnoreBlankLineMoves = IgnoreBlankLineMoves,
        ShowUnchangedFunctions = ShowUnchangedFunctions,
        IncludeGraphsInReport = IncludeGraphsInReport,
        FontSize = FontSize,
        AutoUpdate = AutoUpdate
    };

    // ---- settable properties ----

    public bool IgnoreWhitespace { get; set; } = true;
    public bool IgnoreBlankLineMoves { get; set; } = true;
    public bool ShowUnchangedFunctions { get; set; } = false;
    public bool IncludeGraphsInReport { get; set; } = true;
    /// <summary>Diff-viewer font size (pt), clamped to 8..22.</summary>
    public double FontSize { get; set; } = 12;
    /// <summary>Check for (and install) updates automatically.</summary>
    public bool AutoUpdate { get; set; } = true;
}
