/*
 * Exercises Settings saving and loading in a fresh temporary folder for each test: xUnit builds a
 * new class instance per test, and Dispose deletes that folder. The tests cover a round trip
 * through Notify and Load, ReadOnly settings that raise Changed without writing, and a truncated
 * file that falls back to the defaults.
 */
using Otocic;
using Xunit;

// Settings.Folder points at a temporary folder, never the user's own.
public class SettingsTests : IDisposable
{
    public SettingsTests() =>
        Settings.Folder = Path.Combine(Path.GetTempPath(), "otocic-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(Settings.Folder)) Directory.Delete(Settings.Folder, true);
    }

    [Fact]
    public void ChangePassedThroughNotifyComesBackFromTheNextLoad()
    {
        var s = Settings.Load();
        bool changed = false;
        s.Changed += () => changed = true;
        s.Accent = "#EC4899";
        s.NotchStyle = "Floating";
        s.ShowSeconds = true;
        s.Notify();

        var again = Settings.Load();
        Assert.True(changed);
        Assert.Equal("#EC4899", again.Accent);
        Assert.False(again.Classic);
        Assert.True(again.ShowSeconds);
    }

    [Fact]
    public void ReadOnlySettingsAreAppliedButNotWritten()
    {
        var s = new Settings { ReadOnly = true, ShowChat = false };
        bool changed = false;
        s.Changed += () => changed = true;
        s.Notify();

        Assert.True(changed);
        // Notify creates the folder only when it writes, so the folder's absence shows nothing was
        // saved.
        Assert.False(Directory.Exists(Settings.Folder));
        Assert.True(Settings.Load().ShowChat);
    }

    [Fact]
    public void DamagedFileGivesTheDefaults()
    {
        var s = Settings.Load();
        s.Accent = "#EF4444";
        s.AllowMedia = true;
        s.Notify();
        // Single holds because the folder contains only settings.json. The new text ends the JSON
        // mid-object, so deserialization throws and Load returns defaults.
        File.WriteAllText(Directory.GetFiles(Settings.Folder).Single(), "{ \"Accent\": ");

        var loaded = Settings.Load();
        Assert.Equal("#3B82F6", loaded.Accent);
        Assert.False(loaded.AllowMedia);
        Assert.True(loaded.Classic);
    }
}
