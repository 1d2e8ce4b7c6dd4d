using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Otocic;

/// <summary>
/// Postavke otočića, spremljene kao JSON u korisnikovoj mapi podataka.
/// </summary>
public class Settings
{
    /// <summary>The user's application-data folder plus "Otocic"; Installer.Uninstall deletes it.</summary>
    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Otocic");

    static string FilePath => Path.Combine(Folder, "settings.json");

    // One options instance, so its serialization metadata is built once, not on every save.
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public bool AllowMedia { get; set; }
    public bool AllowLyrics { get; set; }
    public bool PermissionsAsked { get; set; }

    public bool ShowTime { get; set; } = true;
    public bool ShowSeconds { get; set; }
    public bool ShowDate { get; set; } = true;
    public bool ShowBattery { get; set; } = true;
    public bool ShowBatteryPercent { get; set; } = true;
    public bool ShowMusic { get; set; } = true;
    public bool ShowLyrics { get; set; } = true;
    public bool ShowChat { get; set; } = true;
    public bool ShowCalendar { get; set; } = true;
    public bool ShowPageIcons { get; set; } = true;
    public bool ExpandOnHover { get; set; } = true;
    public bool FastAnimations { get; set; }
    public bool HideInFullscreen { get; set; } = true;

    /// <summary>Hex colour, one of UiKit.Accents.</summary>
    public string Accent { get; set; } = "#3B82F6";

    /// <summary>"Classic" (joined to the top edge) or "Floating".</summary>
    public string NotchStyle { get; set; } = "Classic";

    /// <summary>Demo settings (Snapshot) are never written over the user's own.</summary>
    [JsonIgnore]
    public bool ReadOnly { get; set; }

    [JsonIgnore]
    public bool Classic => NotchStyle != "Floating";

    public event Action? Changed;

    /// <summary>Missing or unreadable file gives the defaults.</summary>
    public static Settings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch
        {
            return new Settings();
        }
    }

    /// <summary>Applies the change everywhere and saves it, unless ReadOnly.</summary>
    public void Notify()
    {
        Changed?.Invoke();
        if (ReadOnly) return;
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}
