/*
 * Loads and saves the players' key profiles as JSON, and launches the installed game. LoadProfiles
 * prefers the profiles file. Without it, LoadProfiles converts the older single-profile file into
 * a set keyed by that profile's lane count; if neither file exists, it returns an empty 4-key set.
 * SaveProfiles validates before writing through RecordingArchive.WriteJson. LaunchGame scans the
 * uninstall registry entries of three hives and views in turn and stops at the first matching
 * entry it can start.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using Soltanix.Core;
namespace Soltanix.Windows;

public static class QuickPlaySetup
{
    /// <summary>The profiles file; else one profile from the older single key list; else empty 4-key profiles.</summary>
    public static PlayerKeyProfiles LoadProfiles(string profilesPath, string legacyKeysPath)
    {
        if (File.Exists(profilesPath))
        {
            // Only the profiles file is validated here; the legacy path is not.
            var profiles = JsonSerializer.Deserialize<PlayerKeyProfiles>(File.ReadAllText(profilesPath)) ?? throw new JsonException("빈 키 설정 파일입니다.");
            profiles.Validate();
            return profiles;
        }
        if (File.Exists(legacyKeysPath))
        {
            var keys = (JsonSerializer.Deserialize<PlayerKeyProfile>(File.ReadAllText(legacyKeysPath)) ?? throw new JsonException("빈 키 설정 파일입니다.")).Snapshot();
            // A legacy 6-lane profile gives lane count 6 and the single entry {6: profile}.
            return new(keys.LaneCount, new() { [keys.LaneCount] = keys });
        }
        return new(4, []);
    }

    public static void SaveProfiles(string path, PlayerKeyProfiles profiles)
    {
        profiles.Validate();
        // GetFullPath gives a bare file name a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        RecordingArchive.WriteJson(path, profiles, indented: true);
    }

    /// <summary>Starts the installed game found in Windows' uninstall entries: through Steam for a Steam install, else its exe.</summary>
    public static void LaunchGame()
    {
        // Search order: 64-bit machine view, 32-bit machine view, then the current user.
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            // A missing Uninstall key leaves root null and yields no names.
            foreach (var name in root?.GetSubKeyNames() ?? [])
            {
                using var entry = root!.OpenSubKey(name);
                if (entry?.GetValue("DisplayName") is not string title || !title.Contains("EZ2ON", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.StartsWith("Steam App ", StringComparison.Ordinal))
                {
                    Start($"steam://rungameid/{name["Steam App ".Length..]}");
                    return;
                }
                // A DisplayIcon such as "\"game.exe\",0" is cut at the comma and stripped of
                // quotes, leaving game.exe.
                var icon = (entry.GetValue("DisplayIcon") as string)?.Split(',')[0].Trim('"');
                var exe = icon is not null && icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon) ? icon
                    : entry.GetValue("InstallLocation") is string folder && Directory.Exists(folder)
                        ? Directory.EnumerateFiles(folder, "*.exe").FirstOrDefault(f => Path.GetFileName(f).Contains("EZ2ON", StringComparison.OrdinalIgnoreCase))
                        : null;
                // An entry with no usable exe does not end the search.
                if (exe is null) continue;
                Start(exe);
                return;
            }
        }
        // Reached only when no entry in any hive could be started.
        throw new InvalidOperationException("설치된 EZ2ON을 찾지 못했습니다. 게임을 직접 실행한 뒤 다시 시작해 주세요.");
    }

    static void Start(string target)
    {
        using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(target)! : "" });
    }
}
