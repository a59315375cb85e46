using System.IO;
using System.Text.Json;

namespace CydaZo.Core;

/// <summary>Kullanıcı ayarları (JSON olarak saklanır).</summary>
public class UserSettings
{
    /// <summary>"auto" | "tr" | "en"</summary>
    public string Language { get; set; } = "auto";

    /// <summary>Oyun klasörü.</summary>
    public string GameDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Game");

    /// <summary>Oyun başlatılınca launcher'ı kapat.</summary>
    public bool CloseOnGameStart { get; set; } = true;

    /// <summary>Açılışta otomatik güncelleme denetimi.</summary>
    public bool AutoCheckUpdates { get; set; } = true;

    public bool MinimizeToTray { get; set; }
    public bool AutoStartWithWindows { get; set; }

    /// <summary>İndirme bölgesi anahtarı (AppConfig.RegionUrls).</summary>
    public string DownloadRegion { get; set; } = "auto";

    /// <summary>İndirme hız sınırı (MB/s). 0 = sınırsız.</summary>
    public int SpeedLimitMBps { get; set; } = 0;

    /// <summary>Düşük bant genişliği modu: hız sınırını yarıya indirir (sınırsızsa 3 MB/s).</summary>
    public bool LowBandwidthMode { get; set; } = false;

    /// <summary>
    /// A missing or unreadable file, or invalid JSON, silently falls back to defaults.
    /// </summary>
    public static UserSettings Load()
    {
        try
        {
            if (File.Exists(AppConfig.SettingsPath))
            {
                var json = File.ReadAllText(AppConfig.SettingsPath);
                // JSON properties that are absent keep the initializer defaults shown above.
                return JsonSerializer.Deserialize<UserSettings>(json) ?? new UserSettings();
            }
        }
        catch { }
        return new UserSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppConfig.DataDir);
            // Written without a lock or temp file, so a crash mid-write can leave invalid JSON,
            // and the next Load then resets to defaults.
            File.WriteAllText(AppConfig.SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Logger.Error($"Ayarlar kaydedilemedi: {AppConfig.SettingsPath} | {ex.Message}"); }
    }

    /// <summary>Etkin dil kodu: "tr" veya "en".</summary>
    public string EffectiveLanguage =>
        Language == "auto"
            ? (System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "tr" ? "tr" : "en")
            : Language;

    /// <summary>Seçili bölgenin indirme URL'si.</summary>
    public string BaseUrl =>
        AppConfig.RegionUrls.TryGetValue(DownloadRegion, out var url) ? url : "https://patch.example/cache/patcher/";
}
