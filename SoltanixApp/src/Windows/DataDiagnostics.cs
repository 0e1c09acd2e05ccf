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

    /// <summary>The data folder, set where App.OnStartup picks it.</summary>
    internal static string DataDirectory { get; set; } = "";
}

/// <summary>A replay read as one JSON line, the shape stored source data takes.</summary>
public static class ResultJson
{
    public static string ToLine(ReplayWatchResult result) => JsonSerializer.Serialize(result);
    public static ReplayWatchResult FromLine(string line) =>
        JsonSerializer.Deserialize<ReplayWatchResult>(line) ?? throw new InvalidDataException("빈 리플레이 결과 줄입니다.");
}
