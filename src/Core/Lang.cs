/*
 * Two-language text lookup used by every window: one process-wide language code selects either the
 * Turkish or the English half of each entry in the Translations table. Set fixes the code, and T
 * reads it on each call, so text already placed in a control does not change when the language
 * changes; a window must set its text again. Keys missing from the table come back unchanged
 * instead of throwing. The formatting overload layers string.Format over the plain lookup for
 * entries with placeholders such as {0}.
 */
using System.Collections.Generic;

namespace CydaZo.Core
{
    /// <summary>
    /// Basit çift dilli (TR/EN) çeviri sistemi.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Starts as "en", so any T call made before Set returns English.
        /// </summary>
        private static string _lang = "en";

        /// <summary>
        /// Always "tr" or "en", never "auto", because Set narrows every input to one of the two.
        /// </summary>
        public static string Current => _lang;

        /// <summary>
        /// Callers must resolve an automatic choice before calling; SettingsWindow passes
        /// EffectiveLanguage.
        /// </summary>
        public static void Set(string lang)
        {
            // The comparison is exact and case-sensitive: Set("tr") gives Turkish, while
            // Set("TR"), Set("auto"), Set("de") or Set(null) all give English.
            _lang = lang == "tr" ? "tr" : "en";
        }

        /// <summary>
        /// Looks the key up with the dictionary's default case-sensitive comparer and picks one
        /// half of the pair from the current code. With "tr" set, T("home") returns "ANASAYFA";
        /// T("Home") or any unknown key returns the key itself, so a typo shows up as raw key text
        /// in the interface.
        /// </summary>
        public static string T(string key) =>
            Translations.TryGetValue(key, out var p) ? (_lang == "tr" ? p.tr : p.en) : key;

        /// <summary>
        /// Calls with only a key bind to the single-argument overload above, not to this one. The
        /// looked-up text is the format string: in English, T("verify_done", 3) gives "Verification
        /// complete. 3 file(s) repaired." string.Format throws FormatException when the text names
        /// more placeholders than arguments are passed, or when the text, including a returned
        /// missing key, has unbalanced braces.
        /// </summary>
        public static string T(string key, params object[] args) =>
            string.Format(T(key), args);

        // key => (tr, en)
        private static readonly Dictionary<string, (string tr, string en)> Translations = new()
        {
            // --- Ana ekran ---
            ["home"]             = ("ANASAYFA", "HOME"),
            ["support"]          = ("DESTEK", "SUPPORT"),
            ["register"]         = ("HESAP OLUŞTUR", "CREATE ACCOUNT"),
            ["servers_online"]   = ("Sunucular Aktif", "Servers Online"),
            ["servers_offline"]  = ("Sunucular Kapalı", "Servers Offline"),
            ["updating"]         = ("Güncelleniyor...", "Updating..."),
            ["please_wait"]      = ("Lütfen işlemin tamamlanmasını bekleyin.", "Please wait for the process to complete."),
            ["up_to_date"]       = ("Raldenia Güncel!", "Raldenia is up to date!"),
            ["ready_to_play"]    = ("Oynamaya hazır.", "Ready to play."),
            ["checking"]         = ("Güncellemeler kontrol ediliyor...", "Checking for updates..."),
            ["verifying"]        = ("Dosyalar doğrulanıyor...", "Verifying files..."),
            ["repairing"]        = ("Onarılıyor...", "Repairing..."),
            ["paused"]           = ("Duraklatıldı", "Paused"),
            ["error"]            = ("Hata", "Error"),
            ["remaining"]        = ("Kalan süre", "Time left"),
            ["verify_files"]     = ("Dosyaları Doğrula", "Verify Files"),
            ["start_game"]       = ("RALDENIA'Yİ BAŞLAT", "START RALDENIA"),
            ["settings"]         = ("AYARLAR", "SETTINGS"),
            ["announcements"]    = ("DUYURULAR", "ANNOUNCEMENTS"),
            ["no_announcements"] = ("Duyuru bulunamadı.", "No announcements found."),
            ["verify_done"]      = ("Doğrulama tamamlandı. {0} dosya onarıldı.", "Verification complete. {0} file(s) repaired."),
            ["verify_ok"]        = ("Tüm dosyalar sağlam.", "All files are intact."),

            // --- Hata ---
            ["update_failed"] = ("Güncelleme başarısız.", "Update failed."),
            ["err_notfound"]  = ("Sunucuda manifest.json bulunamadı (404). Patch dosyaları henüz yüklenmemiş olabilir.", "manifest.json was not found on the server (404). Patch files may not be uploaded yet."),
            ["err_network"]   = ("Sunucuya bağlanılamadı. İnternet bağlantısını veya adresi kontrol edin.", "Could not reach the server. Check your connection or the address."),
            ["err_json"]      = ("Sunucudan gelen manifest.json okunamadı (bozuk veya HTML sayfası dönüyor).", "manifest.json from the server could not be read (corrupt, or an HTML page was returned)."),
            ["err_details"]   = ("Ayrıntı", "Details"),
            ["err_forbidden"] = ("Sunucu erişimi reddetti (403). Hosting güvenlik duvarı veya dosya izinleri engelliyor olabilir.", "The server refused access (403). A hosting firewall or file permissions may be blocking it."),
            ["err_server500"] = ("Sunucu hatası (500). Genellikle .htaccess dosyasındaki bir yönergeden kaynaklanır.", "Server error (500). Usually caused by a directive in the .htaccess file."),
            ["copy"]          = ("Kopyala", "Copy"),
            ["copied"]        = ("Kopyalandı", "Copied"),
            ["err_write"]     = ("Dosya yazılamadı. Raldenia açık olabilir veya klasöre yazma izni yok.", "Could not write the file. Raldenia may be running, or the folder is not writable."),
            ["err_hash"]      = ("İndirilen dosya doğrulanamadı, tekrar indirilecek.", "The downloaded file failed verification and will be downloaded again."),
            ["err_download"]  = ("Dosya indirilemedi. Sunucuda eksik olabilir.", "The file could not be downloaded. It may be missing on the server."),
            ["err_size"]      = ("İndirme yarıda kesildi, dosya eksik indi. Yeniden deneyin.", "The download was interrupted and the file is incomplete. Please retry."),
            ["err_nowrite_dir"] = ("Launcher kendi klasörüne yazamıyor. Program Files altındaysa yönetici olarak çalıştırın veya başka bir klasöre taşıyın.", "The launcher cannot write to its own folder. Run as administrator, or move it out of Program Files."),
            ["retry"]         = ("Yeniden Dene", "Retry"),
            ["game_not_found"]= ("Raldenia dosyası bulunamadı. Ayarlar'dan Raldenia dizinini kontrol edin veya 'Dosyaları Onar/Doğrula' çalıştırın.", "Raldenia executable not found. Check the Raldenia directory in Settings, or run 'Repair/Verify Files'."),
            ["err_launch"]    = ("Raldenia başlatılamadı.", "Raldenia could not be started."),

            // --- Ayarlar ---
            ["s_title"]          = ("Ayarlar", "Settings"),
            ["s_game_dir"]       = ("Raldenia Dizini", "Raldenia Directory"),
            ["s_open_folder"]    = ("Klasörü Aç", "Open Folder"),
            ["s_change"]         = ("Değiştir", "Change"),
            ["s_verify"]         = ("Dosyaları Doğrula / Onar", "Verify / Repair Files"),
            ["s_verify_btn"]     = ("Dosyaları Onar/Doğrula", "Repair/Verify Files"),
            ["s_verify_desc"]    = ("Eksik veya bozuk dosyaları kontrol eder ve onarır.", "Checks for missing or corrupted files and repairs them."),
            ["s_language"]       = ("Dil", "Language"),
            ["s_lang_auto"]      = ("Otomatik", "Automatic"),
            ["s_behavior"]       = ("Patcher Davranışı", "Patcher Behavior"),
            ["s_close_on_start"] = ("Raldenia başladığında patcher'ı kapat", "Close patcher when Raldenia starts"),
            ["s_tray"]           = ("Patcher kapatıldığında sistem tepsisine küçült", "Minimize to system tray on close"),
            ["s_autostart"]      = ("Windows ile otomatik başlat", "Start automatically with Windows"),
            ["s_updates"]        = ("Güncelleme", "Updates"),
            ["s_autocheck"]      = ("Patcher açıldığında güncellemeleri otomatik kontrol et", "Automatically check for updates on launch"),
            ["s_speed_limit"]    = ("İndirme hızını sınırla", "Limit download speed"),
            ["s_unlimited"]      = ("Sınırsız", "Unlimited"),
            ["s_low_bw"]         = ("İndirme sırasında bant genişliğini azalt", "Reduce bandwidth while downloading"),
            ["s_cache"]          = ("Önbellek", "Cache"),
            ["s_clear_cache"]    = ("Geçici güncelleme dosyalarını temizle", "Clear temporary update files"),
            ["s_cache_used"]     = ("Önbellek: {0}", "Cache: {0}"),
            ["s_region"]         = ("Bağlantı / İndirme Bölgesi", "Connection / Download Region"),
            ["s_region_auto"]    = ("Otomatik", "Automatic"),
            ["s_region_tr"]      = ("Türkiye", "Turkey"),
            ["s_region_eu"]      = ("Avrupa", "Europe"),
            ["s_advanced"]       = ("Gelişmiş", "Advanced"),
            ["s_open_logs"]      = ("Patcher log klasörünü aç", "Open patcher log folder"),
            ["s_diag"]           = ("Tanılama raporu oluştur", "Create diagnostic report"),
            ["s_restart"]        = ("Patcher'ı yeniden başlat", "Restart patcher"),
            ["s_save"]           = ("Kaydet", "Save"),
            ["s_cancel"]         = ("İptal", "Cancel"),
            ["s_pick_folder"]    = ("Raldenia klasörünü seçin", "Select the Raldenia folder"),
            ["s_restart_lang"]   = ("Dil değişikliği yeniden başlatınca uygulanır.", "Language change applies after restart."),
        };
    }
}
