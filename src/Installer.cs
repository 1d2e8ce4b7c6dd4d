using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Otocic;

/// <summary>
/// Instalacija u korisnikovu mapu programa, uklanjanje i pokretanje s Windowsima.
/// </summary>
public static class Installer
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunName = "Otocic";

    static readonly string InstallFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Otocic");

    static string ProgramFile => Environment.ProcessPath!;

    public static string Version => Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);

    /// <summary>True for the installed copy, false for a downloaded file run where it lies.</summary>
    public static bool IsInstalled => string.Equals(
        Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
        InstallFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies the running program's files into the install folder; returns the installed program file.</summary>
    public static string Install()
    {
        var source = AppContext.BaseDirectory;
        // A single-file build is the program file alone, which may lie among other downloads;
        // otherwise the program is its whole folder.
        IEnumerable<string> files = typeof(Installer).Assembly.Location.Length == 0
            ? [ProgramFile]
            : Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            var target = Path.Combine(InstallFolder, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
        return Path.Combine(InstallFolder, Path.GetFileName(ProgramFile));
    }

    public static bool StartsWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunName) is not null;
        }
    }

    public static void SetStartWithWindows(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(RunName, $"\"{ProgramFile}\"");
        else key.DeleteValue(RunName, throwOnMissingValue: false);
    }

    /// <summary>
    /// Removes the Run entry and the settings; the installed folder goes once this program has
    /// exited, since a running program can't delete its own file.
    /// </summary>
    public static void Uninstall()
    {
        SetStartWithWindows(false);
        if (Directory.Exists(Settings.Folder)) Directory.Delete(Settings.Folder, recursive: true);
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -WindowStyle Hidden -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; "
                + $"Remove-Item -LiteralPath '{InstallFolder.Replace("'", "''")}' -Recurse -Force\"",
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }
}
