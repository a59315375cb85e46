/*
 * Fills a temporary root folder with test files, then starts the stubs/PatchServer program on it
 * as a child `dotnet` process. Tests then reach the server through the URL the process printed.
 * The constructor writes every file before the process starts, so the first manifest request
 * already sees them all. It collects each stdout and stderr line into Output and waits for the
 * "Now listening on" line to learn the port. Dispose kills the process tree and waits for it to
 * exit, and only then deletes the root.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

// The tests share AppConfig's folders (cache, settings.json, logs) and Lang's current language.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

/// <summary>
/// Starts the patch-server stand-in (stubs/PatchServer) on a free loopback port over a temporary
/// folder filled here, and stops it at the end.
/// </summary>
public sealed class PatchServerFixture : IDisposable
{
    /// <summary>
    /// Each fixture instance gets its own folder. xUnit makes one instance per test class that asks
    /// for it through IClassFixture.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("patch-root-").FullName;
    public string Url { get; }
    /// <summary>What the stand-in logged, one line an entry (its request log among them).</summary>
    public ConcurrentQueue<string> Output { get; } = new();
    private readonly Process _server;

    public PatchServerFixture()
    {
        var files = Path.Combine(Root, "files");
        Directory.CreateDirectory(Path.Combine(files, "sub dir"));
        // This is 1,048,699 bytes. The fixed seed 7 makes the content the same on every run, so it
        // can be compared with the bytes downloaded.
        var big = new byte[1024 * 1024 + 123];
        new Random(7).NextBytes(big);
        File.WriteAllBytes(Path.Combine(files, "big.bin"), big);
        File.WriteAllText(Path.Combine(files, "sub dir", "a b.txt"), "nested file with a space in its path");
        // A zero-byte file gives the manifest an entry of size 0.
        File.WriteAllBytes(Path.Combine(files, "empty.dat"), Array.Empty<byte>());
        File.WriteAllText(Path.Combine(Root, "announcements.json"),
            """{"items":[{"tr":"Bakım","en":"Maintenance","date":"2026-12-01"},{"tr":"","en":"Only English","date":""},{"tr":"Sadece Türkçe","en":"","date":""}]}""");
        // The HTML under bad/ makes a base URL ending in "bad/" serve a manifest.json that is not
        // JSON.
        Directory.CreateDirectory(Path.Combine(Root, "bad"));
        File.WriteAllText(Path.Combine(Root, "bad", "manifest.json"), "<html><body>Not a manifest</body></html>");

        // The server's path comes from the assembly metadata entry "PatchServerDll". Single throws
        // if that entry is missing or appears twice.
        var dll = typeof(PatchServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "PatchServerDll").Value!;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Port 0 lets the system pick a free port. The real address is only known from the
        // server's log line.
        foreach (var arg in new[] { dll, "--root", Root, "--urls", "http://127.0.0.1:0" }) start.ArgumentList.Add(arg);
        // With RunContinuationsAsynchronously, anything waiting on the task runs apart from the
        // thread that reads the process output.
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _server = new Process { StartInfo = start, EnableRaisingEvents = true };
        _server.OutputDataReceived += (_, e) =>
        {
            // A null line marks the end of the stream.
            if (e.Data == null) return;
            Output.Enqueue(e.Data);
            var m = Regex.Match(e.Data, @"Now listening on: (http://\S+)");
            // Only the first matching line sets the result. Later matches and the Exited handler
            // find the task already complete.
            if (m.Success) listening.TrySetResult(m.Groups[1].Value);
        };
        _server.ErrorDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        // This only fires because EnableRaisingEvents is set. If the process dies before it starts
        // listening, the wait fails with everything it printed.
        _server.Exited += (_, _) => listening.TrySetException(new InvalidOperationException(
            "The patch-server stand-in exited:\n" + string.Join("\n", Output)));
        _server.Start();
        // Output and error events are only raised once these reads begin, and they can only begin
        // after Start.
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        // Blocks for up to 60 seconds. If the process exited, Wait throws the stored exception
        // wrapped in an AggregateException.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
            throw new TimeoutException("The patch-server stand-in did not start:\n" + string.Join("\n", Output));
        // The trailing slash lets callers append relative paths, for example "files/big.bin".
        Url = listening.Task.Result + "/";
    }

    /// <summary>
    /// Reads the bytes the server holds for a manifest path. Downloads are compared against these.
    /// </summary>
    public byte[] ServerBytes(string path) => File.ReadAllBytes(Path.Combine(Root, "files", path));

    public void Dispose()
    {
        // The process is stopped and waited for before the folder is deleted, since it still
        // serves files from it.
        _server.Kill(entireProcessTree: true);
        _server.WaitForExit();
        Directory.Delete(Root, recursive: true);
    }
}
