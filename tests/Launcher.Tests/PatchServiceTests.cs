/*
 * Tests PatchService against the local server from PatchServerFixture. Each test gets a fresh work
 * folder and settings whose download region maps to the server URL. The shared download cache is
 * cleared before and after every test. Most tests fetch the manifest first. Some then check or
 * download files and compare them byte for byte with ServerBytes. Others tamper with manifest
 * entries or cache files and expect a PatchException whose message equals a Lang entry.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CydaZo.Core;
using Xunit;

namespace Launcher.Tests;

/// <summary>Drives PatchService against the patch-server stand-in as MainWindow does.</summary>
public sealed class PatchServiceTests : IClassFixture<PatchServerFixture>, IDisposable
{
    private readonly PatchServerFixture _server;
    /// <summary>
    /// The game folder sits inside this per-test folder, and Dispose deletes the whole folder.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("launcher-").FullName;
    private readonly UserSettings _settings;

    public PatchServiceTests(PatchServerFixture server)
    {
        _server = server;
        // Lang's current language is shared by all tests, so it is reset to English before each
        // one.
        Lang.Set("en");
        // The cache lives in AppConfig.CacheDir, which all tests share. Clearing it keeps leftover
        // .part files from changing a test's result.
        PatchService.ClearCache();
        _settings = SettingsFor(server.Url);
    }

    public void Dispose()
    {
        PatchService.ClearCache();
        Directory.Delete(_work, recursive: true);
    }

    /// <summary>
    /// The URL itself serves as the region name, so each address gets its own entry in the shared
    /// AppConfig.RegionUrls dictionary. Entries stay there after the test.
    /// </summary>
    private UserSettings SettingsFor(string baseUrl)
    {
        // The settings' region is pointed at the given address.
        AppConfig.RegionUrls[baseUrl] = baseUrl;
        // Game is not created here. Downloads are expected to create it.
        return new UserSettings { DownloadRegion = baseUrl, GameDirectory = Path.Combine(_work, "Game") };
    }

    private string GamePath(string path) => Path.Combine(_settings.GameDirectory, path);

    /// <summary>Hands each report on as it is made (Progress&lt;T&gt; would post it later).</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// The report runs on the calling thread before Report returns. Values captured in the
        /// callback are therefore final once the awaited call completes.
        /// </summary>
        public void Report(T value) => report(value);
    }

    private static readonly IProgress<PatchProgress> NoProgress = new SyncProgress<PatchProgress>(_ => { });

    private async Task<(PatchService Service, PatchManifest Manifest)> FetchAsync()
    {
        var service = new PatchService(_settings);
        return (service, await service.FetchManifestAsync());
    }

    [Fact]
    public async Task UpdateOnStartDownloadsEveryMissingFileWithTheServersBytes()
    {
        var (service, manifest) = await FetchAsync();
        // Order is applied on this side too, so the comparison does not depend on the manifest's
        // own file order.
        Assert.Equal(new[] { "big.bin", "empty.dat", "sub dir/a b.txt" }, manifest.Files.Select(f => f.Path).Order());

        var outdated = await service.GetOutdatedFilesAsync(manifest, fullHashCheck: false);
        // The game folder starts empty, so every file counts as outdated, the empty one included.
        Assert.Equal(manifest.Files.Count, outdated.Count);

        await service.DownloadFilesAsync(outdated, NoProgress);

        foreach (var f in manifest.Files)
            Assert.Equal(_server.ServerBytes(f.Path), File.ReadAllBytes(GamePath(f.Path)));
        Assert.Empty(await service.GetOutdatedFilesAsync(manifest, fullHashCheck: false));
        // A finished download leaves no bytes behind in the cache.
        Assert.Equal(0, PatchService.CacheSizeBytes());
    }

    [Fact]
    public async Task ResumeCompletesAHalfWrittenPartThroughARangeRequest()
    {
        var (service, manifest) = await FetchAsync();
        var big = manifest.Files.Single(f => f.Path == "big.bin");
        var bytes = _server.ServerBytes(big.Path);
        Directory.CreateDirectory(AppConfig.CacheDir);
        // The part file is named after the manifest path plus ".part" inside CacheDir. It holds
        // the first 524,349 bytes, which is 1,048,699 / 2 rounded down.
        File.WriteAllBytes(Path.Combine(AppConfig.CacheDir, "big.bin.part"), bytes[..(bytes.Length / 2)]);
        (long Downloaded, long Total) last = default;

        await service.DownloadFilesAsync(new List<PatchFile> { big }, new SyncProgress<PatchProgress>(p => last = (p.DownloadedBytes, p.TotalBytes)));

        Assert.Equal(bytes, File.ReadAllBytes(GamePath(big.Path)));
        // The last report has downloaded equal to total, so the resumed bytes were counted as
        // well.
        Assert.Equal(last.Total, last.Downloaded);
        // A 206 in the server's request log shows that the remaining bytes were fetched with a
        // Range request.
        Assert.Contains(_server.Output, line => line.Contains("GET " + _server.Url + "files/big.bin - 206"));
    }

    [Fact]
    public async Task APartLongerThanTheFileIsDiscardedAndTheFileDownloadedAgain()
    {
        var (service, manifest) = await FetchAsync();
        var nested = manifest.Files.Single(f => f.Path == "sub dir/a b.txt");
        Directory.CreateDirectory(Path.Combine(AppConfig.CacheDir, "sub dir"));
        // This part file is 10 zero bytes longer than the file itself, so none of it can be kept.
        File.WriteAllBytes(Path.Combine(AppConfig.CacheDir, "sub dir", "a b.txt.part"), new byte[nested.Size + 10]);

        await service.DownloadFilesAsync(new List<PatchFile> { nested }, NoProgress);

        Assert.Equal(_server.ServerBytes(nested.Path), File.ReadAllBytes(GamePath(nested.Path)));
    }

    [Fact]
    public async Task VerifyFindsSameSizeCorruptionThatTheQuickCheckMissesAndRepairsIt()
    {
        var (service, manifest) = await FetchAsync();
        await service.DownloadFilesAsync(manifest.Files, NoProgress);
        var corrupt = File.ReadAllBytes(GamePath("big.bin"));
        // Flipping one byte keeps the size the same, so only a hash comparison can notice the
        // change.
        corrupt[1000] ^= 0xFF;
        File.WriteAllBytes(GamePath("big.bin"), corrupt);
        // Appending changes the size, which is enough for the quick check.
        File.AppendAllText(GamePath("sub dir/a b.txt"), "longer");

        var quick = await service.GetOutdatedFilesAsync(manifest, fullHashCheck: false);
        // The quick check only catches the change in size.
        Assert.Equal(new[] { "sub dir/a b.txt" }, quick.Select(f => f.Path));

        var scanned = new List<string>();
        // scanned gets every path the full check reports while it hashes.
        var full = await service.GetOutdatedFilesAsync(manifest, fullHashCheck: true, new SyncProgress<string>(scanned.Add));
        Assert.Equal(new[] { "big.bin", "sub dir/a b.txt" }, full.Select(f => f.Path).Order());
        Assert.Contains("big.bin", scanned);

        await service.DownloadFilesAsync(full, NoProgress);
        Assert.Equal(_server.ServerBytes("big.bin"), File.ReadAllBytes(GamePath("big.bin")));
        // After the repair, a full hash check finds nothing outdated.
        Assert.Empty(await service.GetOutdatedFilesAsync(manifest, fullHashCheck: true));
    }

    [Fact]
    public async Task AWrongMd5IsRefusedAndLeavesNoPart()
    {
        var (service, manifest) = await FetchAsync();
        var file = manifest.Files.Single(f => f.Path == "sub dir/a b.txt");
        file.Md5 = new string('0', 32);

        var ex = await Assert.ThrowsAsync<PatchException>(() => service.DownloadFilesAsync(new List<PatchFile> { file }, NoProgress));

        Assert.Equal(Lang.T("err_hash"), ex.Message);
        // A refused download leaves nothing in the cache and writes no game file.
        Assert.Equal(0, PatchService.CacheSizeBytes());
        Assert.False(File.Exists(GamePath(file.Path)));
    }

    [Fact]
    public async Task ASizeTheServerCannotFillIsRefused()
    {
        var (service, manifest) = await FetchAsync();
        var file = manifest.Files.Single(f => f.Path == "sub dir/a b.txt");
        // The manifest now claims 10 more bytes than the server sends.
        file.Size += 10;

        var ex = await Assert.ThrowsAsync<PatchException>(() => service.DownloadFilesAsync(new List<PatchFile> { file }, NoProgress));

        Assert.Equal(Lang.T("err_size"), ex.Message);
        Assert.False(File.Exists(GamePath(file.Path)));
    }

    [Fact]
    public async Task AManifestPathLeavingTheGameFolderIsRefused()
    {
        var (service, manifest) = await FetchAsync();
        var escaping = manifest.Files.Single(f => f.Path == "sub dir/a b.txt");
        // This path resolves to a location outside the game folder.
        escaping.Path = "../x";
        manifest.Files = new List<PatchFile> { escaping };

        var check = await Assert.ThrowsAsync<PatchException>(() => service.GetOutdatedFilesAsync(manifest, fullHashCheck: false));
        var download = await Assert.ThrowsAsync<PatchException>(() => service.DownloadFilesAsync(manifest.Files, NoProgress));

        Assert.Equal(Lang.T("err_json"), check.Message);
        Assert.Equal(Lang.T("err_json"), download.Message);
        // The work folder stays empty: neither check nor download created the Game folder or
        // anything else.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_work));
        Assert.False(File.Exists(Path.Combine(AppConfig.DataDir, "x.part")));
    }

    [Fact]
    public async Task ManifestErrorsGiveTheirMessages()
    {
        // Binding port 0 and stopping straight away gives a local address where nothing should be
        // listening.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var unreachable = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/";
        closed.Stop();

        async Task<string> ErrorFrom(string baseUrl) =>
            (await Assert.ThrowsAsync<PatchException>(() => new PatchService(SettingsFor(baseUrl)).FetchManifestAsync())).Message;

        // Nothing exists under "missing/", so the server answers 404.
        Assert.Equal(Lang.T("err_notfound"), await ErrorFrom(_server.Url + "missing/"));
        Assert.Equal(Lang.T("err_network"), await ErrorFrom(unreachable));
        // "bad/" serves the HTML page written by the fixture.
        Assert.Equal(Lang.T("err_json"), await ErrorFrom(_server.Url + "bad/"));
    }

    [Fact]
    public async Task AnnouncementsComeBackAndFallBackToTheOtherLanguage()
    {
        var list = await new PatchService(_settings).FetchAnnouncementsAsync();

        // The item with an empty Turkish text gives its English text for "tr", and the reverse for
        // "en".
        Assert.Equal(new[] { "Bakım", "Only English", "Sadece Türkçe" }, list.Items.Select(a => a.Text("tr")));
        Assert.Equal(new[] { "Maintenance", "Only English", "Sadece Türkçe" }, list.Items.Select(a => a.Text("en")));
        // When there are no announcements, the result is an empty list rather than an exception.
        Assert.Empty((await new PatchService(SettingsFor(_server.Url + "missing/")).FetchAnnouncementsAsync()).Items);
    }

    [Fact]
    public async Task TheSpeedLimitSlowsTheDownload()
    {
        // big.bin is about 1 MiB. Capped at 1 MB/s it is expected to take at least half a second.
        // Only this lower bound is checked.
        _settings.SpeedLimitMBps = 1;
        _settings.LowBandwidthMode = true;
        var (service, manifest) = await FetchAsync();
        var clock = Stopwatch.StartNew();

        await service.DownloadFilesAsync(manifest.Files.Where(f => f.Path == "big.bin").ToList(), NoProgress);

        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(0.5), $"took {clock.Elapsed}");
    }
}
