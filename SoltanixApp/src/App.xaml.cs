/*
 * Runs the app in one of two modes. With the sole argument --recording-worker, it runs the worker
 * host and exits with the host's result. Otherwise it resolves the data folder, reads optional
 * test-image paths and holds a named mutex per folder before showing the main window. Both mutexes
 * live in fields until OnExit disposes them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Soltanix.App;

public partial class App : Application
{
    Mutex? instance;
    Mutex? desktopInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        // This check comes before base.OnStartup, so the worker path creates no mutexes and no
        // windows.
        if (e.Args.Length == 1 && e.Args[0] == "--recording-worker")
        {
            Shutdown(Soltanix.Windows.RecordingWorkerHost.RunAsync().GetAwaiter().GetResult());
            return;
        }
        base.OnStartup(e);
        var dataIndex = Array.IndexOf(e.Args, "--data-dir");
        // If --data-dir is the last argument and has no value, the folder falls back to
        // LocalAppData\Soltanix.
        var dataDir = dataIndex >= 0 && dataIndex + 1 < e.Args.Length
            ? Path.GetFullPath(e.Args[dataIndex + 1])
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soltanix");
        Soltanix.Windows.DataDiagnostics.DataDirectory = dataDir;
        var smokeTest = e.Args.Contains("--smoke-test") || e.Args.Contains("--update-smoke");
        if (!smokeTest)
        {
            // The mutex is not taken as owner, and smoke-test runs skip it entirely.
            desktopInstance = new Mutex(false, "Local\\Soltanix.Desktop");
        }
        var ocrIndex = Array.IndexOf(e.Args, "--ocr-test-image");
        var ocrTestImage = ocrIndex >= 0 && ocrIndex + 1 < e.Args.Length ? e.Args[ocrIndex + 1] : null;
        var resultIndex = Array.IndexOf(e.Args, "--result-test-image");
        var resultImage = resultIndex >= 0 && resultIndex + 1 < e.Args.Length ? e.Args[resultIndex + 1] : null;
        var timingIndex = Array.IndexOf(e.Args, "--timing-test-image");
        var timingImage = timingIndex >= 0 && timingIndex + 1 < e.Args.Length ? e.Args[timingIndex + 1] : null;
        var replayIndex = Array.IndexOf(e.Args, "--replay-test-image");
        var replayImage = replayIndex >= 0 && replayIndex + 1 < e.Args.Length ? e.Args[replayIndex + 1] : null;
        // Upper-casing makes C:\Data and c:\data give the same key. The first 24 hex digits of the
        // SHA-256 hash then form the mutex name.
        var dataKey = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(dataDir.ToUpperInvariant()))).Substring(0, 24);
        instance = new Mutex(initiallyOwned: true, @"Local\Soltanix-" + dataKey, out var created);
        // created is false when another process already holds this name, which means it uses the
        // same data folder.
        if (!created)
        {
            MessageBox.Show("이 데이터 폴더를 사용하는 Soltanix이 이미 실행 중입니다.");
            Shutdown();
            return;
        }
        try
        {
            Directory.CreateDirectory(dataDir);
            new MainWindow(dataDir, smokeTest, ocrTestImage, resultImage, timingImage, replayImage).Show();
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Soltanix 시작 실패");
            // Exit code 1 marks a failed startup, for example when creating the folder or the
            // window throws.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        desktopInstance?.Dispose();
        instance?.Dispose();
        base.OnExit(e);
    }
}
