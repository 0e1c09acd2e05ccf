using System.IO;
using System.Text.Json;
namespace Soltanix.Windows;

public static class DataDiagnostics
{
    /// <summary>Only a file's name (its last 80 characters) goes into stored records, never the user's folders.</summary>
    public static string SafeTail(string path)
    {
        var name = Path.GetFileName(path);
        return name.Length <= 80 ? name : name[^80..];
    }

    /// <summary>The data folder as App.OnStartup picks it: --data-dir, else LocalApplicationData\Soltanix.</summary>
    internal static string DataDirectory
    {
        get
        {
            var args = Environment.GetCommandLineArgs();
            var index = Array.IndexOf(args, "--data-dir");
            return index >= 0 && index + 1 < args.Length ? Path.GetFullPath(args[index + 1])
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soltanix");
        }
    }
}

/// <summary>A replay read as one JSON line, the shape stored source data takes.</summary>
public static class ResultJson
{
    public static string ToLine(ReplayWatchResult result) => JsonSerializer.Serialize(result);
    public static ReplayWatchResult FromLine(string line) =>
        JsonSerializer.Deserialize<ReplayWatchResult>(line) ?? throw new InvalidDataException("빈 리플레이 결과 줄입니다.");
}
