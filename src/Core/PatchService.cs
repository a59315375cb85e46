/*
 * Keeps a game folder in line with a server manifest over HTTP. FetchManifestAsync loads the file
 * list, and GetOutdatedFilesAsync picks the files that are missing, differ in size or, optionally,
 * differ in MD5. DownloadFilesAsync then fetches each one into a cache .part file, verifies it and
 * moves it into place. Failures become a PatchException carrying a localized message and a
 * technical Detail.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CydaZo.Core;

/// <summary>Anlık ilerleme bilgisi.</summary>
public class PatchProgress
{
    /// <summary>
    /// DownloadFilesAsync mutates and reports this same instance each time, so a receiver holding
    /// it sees later values.
    /// </summary>
    public long TotalBytes;
    public long DownloadedBytes;
    public double SpeedBytesPerSec;
    public int FilesTotal;
    public int FilesDone;
    public string CurrentFile = "";

    /// <summary>
    /// Zero when there is nothing to download; for example, 50 of 200 bytes gives 25.
    /// </summary>
    public double Percent => TotalBytes <= 0 ? 0 : DownloadedBytes * 100.0 / TotalBytes;
    /// <summary>
    /// Remaining bytes divided by the current speed, e.g. 150 bytes left at 50 B/s gives 3 seconds;
    /// speeds of 1 B/s or less give zero.
    /// </summary>
    public TimeSpan Eta => SpeedBytesPerSec > 1
        ? TimeSpan.FromSeconds((TotalBytes - DownloadedBytes) / SpeedBytesPerSec)
        : TimeSpan.Zero;
}

/// <summary>
/// Güncelleme sunucusundan (HTTP) manifest'i çeker, dosya bütünlüğünü doğrular
/// ve eksik/hatalı dosyaları indirir.
///
/// İndirme akışı: her dosya önce <c>&lt;dosya&gt;.part</c> olarak önbellekte
/// indirilir → boyut + MD5 doğrulanır → oyun klasörüne taşınır. Yarım kalan indirme,
/// önbellekteki .part dosyasından kaldığı byte'tan HTTP Range (206) ile devam eder.
/// </summary>
public class PatchService
{
    private readonly UserSettings _settings;
    private readonly HttpClient _http;

    public PatchService(UserSettings settings)
    {
        _settings = settings;
        var handler = new HttpClientHandler { AllowAutoRedirect = true, AutomaticDecompression = DecompressionMethods.All };
        // The 10-minute timeout applies to each request sent through this single client.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CydaZo/1.3.0 (Windows; +https://game.example)");
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json, */*");
    }

    private string BaseUrl => _settings.BaseUrl.TrimEnd('/') + "/";

    /// <summary>Güncel dosya listesini (manifest) çeker.</summary>
    public async Task<PatchManifest> FetchManifestAsync(CancellationToken ct = default)
    {
        // The t query of current Unix seconds changes the URL every second, so intermediate caches
        // are unlikely to return an older copy.
        var url = BaseUrl + AppConfig.ManifestFile + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        HttpResponseMessage resp;
        try
        {
            resp = await _http.GetAsync(url, ct);
        }
        catch (HttpRequestException ex)
        {
            // Connection failures are logged and rethrown, with the inner exception message
            // appended to Detail when there is one.
            var detail = ex.InnerException?.Message ?? "";
            Logger.Error($"Manifest bağlantı hatası: {url} -> {ex.Message} | {detail}");
            throw new PatchException(Lang.T("err_network"), $"{url}\n{ex.Message}" + (string.IsNullOrEmpty(detail) ? "" : $"\n{detail}"));
        }

        if (!resp.IsSuccessStatusCode)
        {
            string body = "";
            try { body = (await resp.Content.ReadAsStringAsync(ct)).Trim(); } catch { }
            // Bodies are cut to 300 characters plus an ellipsis before logging and display.
            if (body.Length > 300) body = body[..300] + "...";
            Logger.Error($"Manifest HTTP {(int)resp.StatusCode}: {url} | {body}");

            // Statuses 404, 403 and 500 get localized texts; any other status shows its code and
            // reason phrase.
            var msg = resp.StatusCode switch
            {
                HttpStatusCode.NotFound => Lang.T("err_notfound"),
                HttpStatusCode.Forbidden => Lang.T("err_forbidden"),
                HttpStatusCode.InternalServerError => Lang.T("err_server500"),
                _ => $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}",
            };
            throw new PatchException(msg, $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}\n{url}"
                + (string.IsNullOrEmpty(body) ? "" : $"\n\nSunucu cevabı:\n{body}"));
        }

        var raw = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            // A JSON null literal is also turned into the err_json PatchException, which the
            // JsonException catch below does not intercept.
            return JsonSerializer.Deserialize<PatchManifest>(raw) ?? throw new PatchException(Lang.T("err_json"), url);
        }
        catch (JsonException ex)
        {
            var snippet = raw.Trim();
            if (snippet.Length > 300) snippet = snippet[..300] + "...";
            Logger.Error($"Manifest JSON hatası: {ex.Message} | {snippet}");
            throw new PatchException(Lang.T("err_json"), $"{url}\n{ex.Message}\n\nSunucudan gelen içerik:\n{snippet}");
        }
    }

    /// <summary>Opsiyonel duyuru listesi; ağ/dosya yoksa boş liste döner (sessiz hata).</summary>
    public async Task<AnnouncementList> FetchAnnouncementsAsync(CancellationToken ct = default)
    {
        // Every failure, including cancellation and bad JSON, yields an empty list, so callers
        // never see an exception from here.
        try
        {
            var url = BaseUrl + AppConfig.AnnouncementsFile + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var raw = await _http.GetStringAsync(url, ct);
            return JsonSerializer.Deserialize<AnnouncementList>(raw) ?? new AnnouncementList();
        }
        catch { return new AnnouncementList(); }
    }

    /// <summary>
    /// Eksik, boyutu farklı veya hash'i farklı olan dosyaları döndürür.
    /// <paramref name="fullHashCheck"/> true ise tüm dosyalar MD5 ile doğrulanır (yavaş).
    /// </summary>
    public async Task<List<PatchFile>> GetOutdatedFilesAsync(PatchManifest manifest, bool fullHashCheck,
        IProgress<string>? status = null, CancellationToken ct = default)
    {
        var result = new List<PatchFile>();
        // The scan runs on the thread pool because hashing reads whole files; result is filled
        // only inside this delegate.
        await Task.Run(() =>
        {
            foreach (var f in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                var local = LocalPath(f.Path);
                // Cheap checks go first: a missing file or a size mismatch marks the file outdated
                // without hashing it.
                if (!File.Exists(local)) { result.Add(f); continue; }

                var info = new FileInfo(local);
                if (info.Length != f.Size) { result.Add(f); continue; }

                // Without fullHashCheck, a file of the right size counts as current even if its
                // content differs.
                if (fullHashCheck)
                {
                    status?.Report(f.Path);
                    if (!string.Equals(Md5Of(local), f.Md5, StringComparison.OrdinalIgnoreCase))
                        result.Add(f);
                }
            }
        }, ct);
        return result;
    }

    /// <summary>Listedeki dosyaları indirir. Her dosya önbellekte .part olarak indirilip doğrulanır, sonra taşınır.</summary>
    public async Task DownloadFilesAsync(List<PatchFile> files, IProgress<PatchProgress> progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(AppConfig.CacheDir);

        // Totals cover only the listed files, so Percent measures this batch, not the whole
        // manifest.
        var p = new PatchProgress
        {
            FilesTotal = files.Count,
            TotalBytes = files.Sum(f => f.Size),
        };
        // Daha önce yarım kalan dosyaların bayt sayısını öne çek (ilerleme çubuğu geriye gitmesin)
        foreach (var f in files)
        {
            // Capped at f.Size, so an oversized .part that is later discarded adds exactly what
            // the discard subtracts.
            var part = PartPath(f);
            if (File.Exists(part))
                p.DownloadedBytes += Math.Min(new FileInfo(part).Length, f.Size);
        }

        // One stopwatch and one measuring window span all files, so the speed average is not reset
        // between files.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long windowBytes = 0;
        double windowStart = 0;

        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            p.CurrentFile = f.Path;
            var finalPath = LocalPath(f.Path);
            var partPath = PartPath(f);

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
                Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);
            }
            catch (Exception ex)
            {
                throw new PatchException(Lang.T("err_write"), $"{Path.GetDirectoryName(finalPath)}\n{ex.Message}");
            }

            // Var olan .part dosyasından devam (HTTP Range), yoksa 0'dan
            long existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
            // A .part larger than expected can't be a valid prefix, so it is discarded and
            // downloaded from zero; the f.Size bytes pre-counted for it leave the progress.
            if (existing > f.Size) { TryDelete(partPath); p.DownloadedBytes -= f.Size; existing = 0; }
            // An empty file skips the request: an empty .part is created so that the existence,
            // size and hash checks below still apply.
            if (f.Size == 0)
            {
                if (!File.Exists(partPath))
                    File.WriteAllBytes(partPath, Array.Empty<byte>());
                existing = 0;
            }

            // Each path segment is escaped but the slashes are restored, e.g. data/a b.pak becomes
            // files/data/a%20b.pak.
            var url = BaseUrl + "files/" + Uri.EscapeDataString(f.Path).Replace("%2F", "/");
            if (existing < f.Size)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // The open-ended range bytes=existing- asks for the rest; with 1000 of 5000 bytes
                // present, it requests byte 1000 onward.
                if (existing > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);

                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                // A 200 instead of 206 means the body starts at byte zero, so appending it to the
                // old prefix would corrupt the file.
                if (existing > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                {
                    // Sunucu parçalı indirmeyi desteklemiyor → baştan başla
                    p.DownloadedBytes -= existing;
                    existing = 0;
                    TryDelete(partPath);
                }
                resp.EnsureSuccessStatusCode();

                await using var net = await resp.Content.ReadAsStreamAsync(ct);
                // Append mode writes after the kept prefix, or creates the file when it was
                // deleted or absent.
                await using var file = new FileStream(partPath, FileMode.Append, FileAccess.Write, FileShare.None, 81920);
                var buffer = new byte[81920];
                int read;
                // Read once per file, so a change to the settings takes effect from the next file.
                long limitBps = EffectiveSpeedLimitBytes();
                while ((read = await net.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    p.DownloadedBytes += read;
                    windowBytes += read;

                    var elapsed = sw.Elapsed.TotalSeconds;
                    // Speed is measured over windows of at least one second, and progress is
                    // reported only when a window closes.
                    if (elapsed - windowStart >= 1.0)
                    {
                        p.SpeedBytesPerSec = windowBytes / (elapsed - windowStart);
                        windowBytes = 0;
                        windowStart = elapsed;
                        progress.Report(p);
                    }

                    // Pauses 50 ms while the window runs ahead of the limit; at 2 MB/s, reading
                    // more than 1 MB within 0.5 s of a window waits.
                    if (limitBps > 0 && windowBytes > limitBps * (elapsed - windowStart))
                        await Task.Delay(50, ct); // hız sınırı
                }
            }

            // FileInfo.Length would throw for a missing file, so that absence is reported as
            // err_download first.
            if (!File.Exists(partPath))
            {
                Logger.Error($".part oluşmadı: {partPath} (beklenen boyut: {f.Size})");
                throw new PatchException(Lang.T("err_download"), $"{f.Path}\nBeklenen boyut: {f.Size} byte");
            }

            // Doğrula: boyut (hızlı) sonra MD5
            var actual = new FileInfo(partPath).Length;
            // A wrong size or MD5 deletes the .part, so the next attempt downloads from zero
            // instead of resuming bad bytes.
            if (actual != f.Size)
            {
                Logger.Error($"Boyut uyuşmuyor: {f.Path} | indirilen={actual}, beklenen={f.Size}");
                TryDelete(partPath);
                throw new PatchException(Lang.T("err_size"), $"{f.Path}\n{actual} / {f.Size} byte");
            }
            if (!string.Equals(Md5Of(partPath), f.Md5, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(partPath);
                throw new PatchException(Lang.T("err_hash"), f.Path);
            }

            try
            {
                // The existing game file is deleted first because File.Move without overwrite
                // fails when the target exists.
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(partPath, finalPath);
            }
            catch (Exception ex)
            {
                Logger.Error($"Taşıma hatası: {partPath} -> {finalPath} | {ex.Message}");
                throw new PatchException(Lang.T("err_write"), $"{f.Path}\n{ex.Message}");
            }

            p.FilesDone++;
            progress.Report(p);
        }
    }

    /// <summary>
    /// Manifest paths use forward slashes and are converted to the platform separator before
    /// joining with the game folder.
    /// </summary>
    public string LocalPath(string relative) =>
        EnsureInside(_settings.GameDirectory,
            Path.Combine(_settings.GameDirectory, relative.Replace('/', Path.DirectorySeparatorChar)), relative);

    /// <summary>Birleştirilen yolun temel klasörün içinde kaldığını denetler; dışarı çıkıyorsa hata verir.</summary>
    private static string EnsureInside(string baseDir, string path, string relative)
    {
        // An empty base means the current directory; the added separator makes root C:\Game\
        // reject C:\Game2\x.
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        // GetFullPath resolves any .. segments before this case-insensitive prefix check.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            Logger.Error($"Geçersiz dosya yolu: {relative}");
            throw new PatchException(Lang.T("err_json"), relative);
        }
        return path;
    }

    /// <summary>Önbellekteki .part dosyası yolu. Yol çok uzunsa MD5 tabanlı düz isim kullanılır.</summary>
    private string PartPath(PatchFile f)
    {
        var rel = f.Path.Replace('/', Path.DirectorySeparatorChar);
        var p = Path.Combine(AppConfig.CacheDir, rel + ".part");
        // Windows MAX_PATH sınırına karşı: çok uzunsa hash tabanlı düz isme düş
        if (p.Length > 240)
            p = Path.Combine(AppConfig.CacheDir, f.Md5 + ".part");
        return EnsureInside(AppConfig.CacheDir, p, f.Path);
    }

    private long EffectiveSpeedLimitBytes()
    {
        // Converts MB/s to bytes per second, e.g. 4 becomes 4,194,304; low bandwidth halves that
        // to 2,097,152, or sets 3,145,728 when unlimited.
        long limit = _settings.SpeedLimitMBps * 1024L * 1024L;
        if (_settings.LowBandwidthMode)
            limit = limit > 0 ? limit / 2 : 3 * 1024 * 1024; // varsayılan 3 MB/s
        return limit;
    }

    public static string Md5Of(string path)
    {
        try
        {
            using var md5 = MD5.Create();
            using var fs = File.OpenRead(path);
            // Lowercase hex of the whole file; callers compare case-insensitively, so the case
            // used in the manifest does not matter.
            return Convert.ToHexString(md5.ComputeHash(fs)).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            Logger.Error($"MD5 hesaplanamadı: {path} | {ex.Message}");
            return ""; // eşleşmez → dosya tekrar indirilir
        }
    }

    /// <summary>Önbellek (.part yarım indirmeler) toplam boyutu, byte.</summary>
    public static long CacheSizeBytes()
    {
        if (!Directory.Exists(AppConfig.CacheDir)) return 0;
        return new DirectoryInfo(AppConfig.CacheDir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception ex) { Logger.Error($"Silinemedi: {path} | {ex.Message}"); }
    }

    /// <summary>Önbellek klasörünü tamamen temizler.</summary>
    public static void ClearCache()
    {
        // Deletes the whole cache tree, then recreates the empty folder; both steps only log or
        // ignore failures.
        try { if (Directory.Exists(AppConfig.CacheDir)) Directory.Delete(AppConfig.CacheDir, true); }
        catch (Exception ex) { Logger.Error($"Önbellek temizlenemedi: {ex.Message}"); }
        try { Directory.CreateDirectory(AppConfig.CacheDir); } catch { }
    }

    public static string FormatBytes(double b)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        // Divides by 1024 until the value is below 1024 or the unit is TB, e.g. 1536 gives 1.5 KB,
        // with up to two decimals.
        while (b >= 1024 && i < units.Length - 1) { b /= 1024; i++; }
        return $"{b:0.##} {units[i]}";
    }
}

/// <summary>Kullanıcıya gösterilecek güncelleme hatası.</summary>
public class PatchException : Exception
{
    /// <summary>
    /// Detail carries technical text such as URLs, status codes and server replies, kept separate
    /// from the user-facing Message.
    /// </summary>
    public string Detail { get; }
    public PatchException(string message, string detail = "") : base(message) { Detail = detail; }
}
