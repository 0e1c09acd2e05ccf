using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Soltanix.Core;

namespace Soltanix.Windows;

public static class RecordingArchive
{
    /// <summary>The worker appends every JPEG frame to this one file in the recording folder.</summary>
    public const string VideoFile = "video.mjpg";

    /// <summary>JSON lines; a torn last line (a write cut by a crash) is skipped, a missing file is empty.</summary>
    public static T[] ReadJournal<T>(string path)
    {
        if (!File.Exists(path)) return [];
        string text;
        using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            text = reader.ReadToEnd();
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        var items = new List<T>(lines.Length);
        for (int i = 0; i < lines.Length; i++)
        {
            try { if (JsonSerializer.Deserialize<T>(lines[i]) is { } item) items.Add(item); }
            catch (JsonException) when (i == lines.Length - 1) { }
        }
        return [.. items];
    }

    /// <summary>Each input against the frames just before and after it, in comparisons.jsonl.</summary>
    public static void WriteComparisons(string folder)
    {
        var frames = ReadJournal<RecordedFrame>(Path.Combine(folder, "frames.jsonl")).OrderBy(f => f.TimeMs).ToArray();
        var lines = ReadJournal<RecordedInput>(Path.Combine(folder, "inputs.jsonl"))
            .Select(i => JsonSerializer.Serialize(RecordingTimeline.Compare(frames, i)));
        string path = Path.Combine(folder, "comparisons.jsonl");
        File.WriteAllLines(path + ".tmp", lines);
        File.Move(path + ".tmp", path, true);
    }

    public static ImageSource ReadFrame(string directory, RecordedFrame frame, string defaultVideo) => Decode(directory, frame, defaultVideo);

    /// <summary>The frame as BGRA pixels, stamped with its recorded time.</summary>
    public static VideoFrame LoadFrame(string directory, RecordedFrame frame, string defaultVideo) =>
        FrameBitmap.ToFrame(Decode(directory, frame, defaultVideo), frame.TimeMs, frame.QpcTicks);

    static BitmapSource Decode(string directory, RecordedFrame frame, string defaultVideo)
    {
        var bytes = new byte[frame.Length];
        using (var video = new FileStream(Path.Combine(directory, frame.VideoFile ?? defaultVideo), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            video.Position = frame.Offset;
            video.ReadExactly(bytes);
        }
        var image = new JpegBitmapDecoder(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        image.Freeze();
        return image;
    }

    internal static void SaveInfo(string directory, AutomaticRecordingInfo info) => WriteJson(Path.Combine(directory, "recording.json"), info);
    internal static AutomaticRecordingInfo LoadInfo(string directory) => JsonSerializer.Deserialize<AutomaticRecordingInfo>(File.ReadAllText(Path.Combine(directory, "recording.json")))!;

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    internal static void WriteJson<T>(string path, T value, bool indented = false)
    {
        // Temporary file then move, so a crash leaves the old or the new file, never half of it.
        // The app reads these files while they are rewritten, and a reader blocks the replace for a moment: retry.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, indented ? Indented : null));
        for (int attempt = 1; ; attempt++)
        {
            try { File.Move(path + ".tmp", path, true); return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && attempt < 20) { Thread.Sleep(50); }
        }
    }
}

public static class RecordingFolders
{
    // A finished folder may be renamed to a readable name, so its id is found through recording.json;
    // the answer is kept until that folder moves again.
    static readonly ConcurrentDictionary<(string, string), string> found = new();

    public static string Resolve(string root, string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id is "." or ".." || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("기록 폴더 이름이 올바르지 않습니다.", nameof(id));
        string direct = Path.Combine(root, id);
        if (Directory.Exists(direct)) return direct;
        if (found.TryGetValue((root, id), out var known) && Directory.Exists(known)) return known;
        if (Directory.Exists(root))
            foreach (var folder in Directory.EnumerateDirectories(root))
            {
                try
                {
                    if (File.Exists(Path.Combine(folder, "recording.json")) && RecordingArchive.LoadInfo(folder)?.Id == id)
                        return found[(root, id)] = folder;
                }
                catch (IOException) { }
                catch (JsonException) { }
            }
        return direct;
    }
}

public static class RecordingRecovery
{
    /// <summary>For a recording a crash left "Recording": rebuilds frames.jsonl from the journal and the
    /// stamped JPEG frames written after its last line; the info carries how many frames were lost.</summary>
    public static AutomaticRecordingInfo RecoverGpuFrames(string folder, AutomaticRecordingInfo info)
    {
        string videoPath = Path.Combine(folder, RecordingArchive.VideoFile), journalPath = Path.Combine(folder, "frames.jsonl");
        if (!File.Exists(videoPath) || info.QpcFrequency <= 0) return info;
        var journal = RecordingArchive.ReadJournal<RecordedFrame>(journalPath);
        RecordedFrame[] frames; int unavailable;
        using (var video = new FileStream(videoPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            (frames, unavailable) = MjpegVideo.Recover(journal, video, RecordingArchive.VideoFile, info.QpcOrigin, info.QpcFrequency);
        File.WriteAllLines(journalPath + ".tmp", frames.Select(f => JsonSerializer.Serialize(f)));
        File.Move(journalPath + ".tmp", journalPath, true);
        return info with { UnavailableFrames = unavailable };
    }
}
