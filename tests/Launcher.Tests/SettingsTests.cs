/*
 * Tests the settings, language, cache and logger. Each works on the shared AppConfig paths and
 * needs no server. Dispose deletes settings.json and resets the language to English, so each test
 * starts from the default state.
 */
using System.Text.Json;
using CydaZo.Core;
using Xunit;

namespace Launcher.Tests;

/// <summary>The settings, language, cache and log the launcher keeps beside its executable.</summary>
public sealed class SettingsTests : IDisposable
{
    public void Dispose()
    {
        File.Delete(AppConfig.SettingsPath);
        Lang.Set("en");
    }

    [Fact]
    public void SavedSettingsLoadBackAndInvalidJsonGivesTheDefaults()
    {
        var saved = new UserSettings
        {
            Language = "tr", GameDirectory = Path.Combine(Path.GetTempPath(), "Oyun Klasörü"), CloseOnGameStart = false,
            AutoCheckUpdates = false, MinimizeToTray = true, AutoStartWithWindows = true, DownloadRegion = "europe",
            SpeedLimitMBps = 10, LowBandwidthMode = true,
        };
        saved.Save();
        // Comparing the serialized JSON checks every serialized property in one assertion.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(UserSettings.Load()));

        // The JSON is cut off, so Load is expected to fall back to a fresh default UserSettings.
        File.WriteAllText(AppConfig.SettingsPath, "{ \"Language\": \"tr\", ");
        Assert.Equal(JsonSerializer.Serialize(new UserSettings()), JsonSerializer.Serialize(UserSettings.Load()));
    }

    [Fact]
    public void EffectiveLanguageAndBaseUrlFollowTheChoices()
    {
        Assert.Equal("tr", new UserSettings { Language = "tr" }.EffectiveLanguage);
        Assert.Equal("en", new UserSettings { Language = "en" }.EffectiveLanguage);
        // "auto" depends on the machine's culture, so any supported language is accepted.
        Assert.Contains(new UserSettings { Language = "auto" }.EffectiveLanguage, new[] { "tr", "en" });

        Assert.Equal(AppConfig.PatchBaseUrl, new UserSettings { DownloadRegion = "turkey" }.BaseUrl);
        // An unknown region name falls back to the fixed base URL asserted here.
        Assert.Equal("https://patch.example/cache/patcher/", new UserSettings { DownloadRegion = "mars" }.BaseUrl);
    }

    [Fact]
    public void LangTranslatesFormatsAndShowsMissingKeys()
    {
        Lang.Set("tr");
        Assert.Equal("Hata", Lang.T("error"));
        // The second argument fills the placeholder in the Turkish text.
        Assert.Equal("Önbellek: 12 MB", Lang.T("s_cache_used", "12 MB"));

        Lang.Set("auto");
        // Here "auto" is expected to resolve to English on the machine running the tests.
        Assert.Equal("en", Lang.Current);
        Assert.Equal("Error", Lang.T("error"));
        Assert.Equal("Verification complete. 3 file(s) repaired.", Lang.T("verify_done", 3));
        // A key with no translation comes back unchanged.
        Assert.Equal("no_such_key", Lang.T("no_such_key"));
    }

    [Fact]
    public void CacheSizeCountsTheCacheAndClearCacheEmptiesIt()
    {
        // The cache is cleared first so files left by other tests are not counted.
        PatchService.ClearCache();
        Directory.CreateDirectory(Path.Combine(AppConfig.CacheDir, "sub"));
        File.WriteAllBytes(Path.Combine(AppConfig.CacheDir, "a.part"), new byte[300]);
        File.WriteAllBytes(Path.Combine(AppConfig.CacheDir, "sub", "b.part"), new byte[700]);

        // Files in subfolders are counted too: 300 + 700 = 1000.
        Assert.Equal(1000, PatchService.CacheSizeBytes());

        PatchService.ClearCache();
        // Clearing keeps the cache folder itself and empties it.
        Assert.True(Directory.Exists(AppConfig.CacheDir));
        Assert.Equal(0, PatchService.CacheSizeBytes());
    }

    [Fact]
    public void LoggerAppendsToTodaysLog()
    {
        // A unique marker tells this run's lines apart in the daily log that all runs share.
        var marker = Guid.NewGuid().ToString();

        Logger.Info("info " + marker);
        Logger.Error("error " + marker);

        // The log file name comes from today's local date.
        var log = File.ReadAllText(Path.Combine(AppConfig.LogDir, $"patcher-{DateTime.Now:yyyy-MM-dd}.log"));
        Assert.Contains($"[INFO] info {marker}", log);
        Assert.Contains($"[ERROR] error {marker}", log);
    }
}
