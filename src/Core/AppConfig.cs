/*
 * Holds the launcher's fixed names and locations: the patch server root (taken from the
 * PATCH_BASE_URL environment variable when it is set), the manifest, announcement and game file
 * names, and the settings, log and cache paths, all placed under the application's base directory.
 */
using System.IO;

namespace CydaZo.Core
{
    public static class AppConfig
    {
        /// <summary>
        /// Read once at type initialization, so later changes to the variable are ignored; it is
        /// declared above RegionUrls because static initializers run in textual order.
        /// </summary>
        public static readonly string PatchBaseUrl = Environment.GetEnvironmentVariable("PATCH_BASE_URL") ?? "https://patch-server.example/cache/patcher/";
        public const string ManifestFile = "manifest.json";
        public const string AnnouncementsFile = "announcements.json";
        public const string GameExeName = "Raldenia.bin";

        public static string DataDir => AppContext.BaseDirectory;
        public static string SettingsPath => Path.Combine(DataDir, "settings.json");
        public static string LogDir => Path.Combine(DataDir, "Logs");
        public static string CacheDir => Path.Combine(DataDir, "Cache");

        /// Launcher'ın kendi klasörüne yazma izni var mı (Program Files tuzağı)
        public static bool CanWriteToDataDir()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                // Any failure to create, write or delete the probe file makes the method return
                // false.
                var test = Path.Combine(DataDir, ".writetest");
                File.WriteAllText(test, "1");
                File.Delete(test);
                return true;
            }
            catch { return false; }
        }

        /// Bölge seçimi (Otomatik/Türkiye/Avrupa) — şu an hepsi aynı kaynağa gider.
        public static readonly System.Collections.Generic.Dictionary<string, string> RegionUrls = new()
        {
            ["auto"]   = PatchBaseUrl,
            ["turkey"] = PatchBaseUrl,
            ["europe"] = PatchBaseUrl,
        };
    }
}
