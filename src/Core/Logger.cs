/*
 * Appends timestamped INFO and ERROR lines to a per-day log file under AppConfig.LogDir, and
 * builds a support report. Writes are serialized by one lock and never throw. The report combines
 * environment details, settings, cache size and the tail of today's log into a new text file and
 * returns that file's path.
 */
using System.IO;
using System.Text.Json;

namespace CydaZo.Core;

/// <summary>Basit dosya günlüğü (patcher-YYYY-MM-DD.log).</summary>
public static class Logger
{
    private static readonly object _lock = new();
    /// <summary>
    /// Recomputed on each access, so writes made after midnight land in the next day's file.
    /// </summary>
    private static string LogFile => Path.Combine(AppConfig.LogDir, $"patcher-{DateTime.Now:yyyy-MM-dd}.log");

    public static void Info(string msg) => Write("INFO", msg);
    public static void Error(string msg) => Write("ERROR", msg);
    /// <summary>
    /// Writes the context, then the exception's full ToString text, which includes the stack trace.
    /// </summary>
    public static void Error(Exception ex, string context = "") => Write("ERROR", $"{context} {ex}");

    private static void Write(string level, string msg)
    {
        try
        {
            // The lock keeps concurrent callers in this process from interleaving or colliding on
            // the append.
            lock (_lock)
            {
                Directory.CreateDirectory(AppConfig.LogDir);
                File.AppendAllText(LogFile, $"[{DateTime.Now:HH:mm:ss}] [{level}] {msg}{Environment.NewLine}");
            }
        }
        catch { /* günlük başarısız olsa da uygulama çalışmalı */ }
    }

    /// <summary>Sorun giderme raporu (destek için).</summary>
    public static string CreateDiagnosticReport(UserSettings settings)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== CydaZo Diagnostic Report ===");
        sb.AppendLine($"Date: {DateTime.Now}");
        sb.AppendLine($"OS: {Environment.OSVersion}");
        sb.AppendLine($".NET: {Environment.Version}");
        sb.AppendLine($"Launcher dir: {AppContext.BaseDirectory}");
        sb.AppendLine($"Elevated (admin): {App.IsElevated()}");
        sb.AppendLine($"Game dir: {settings.GameDirectory} (exists: {Directory.Exists(settings.GameDirectory)})");
        sb.AppendLine($"Language: {settings.Language} (effective: {settings.EffectiveLanguage})");
        sb.AppendLine($"Region: {settings.DownloadRegion} -> {settings.BaseUrl}");
        sb.AppendLine($"Speed limit: {settings.SpeedLimitMBps} MB/s, low bandwidth: {settings.LowBandwidthMode}");
        sb.AppendLine($"Cache size: {PatchService.FormatBytes(PatchService.CacheSizeBytes())}");
        sb.AppendLine($"Data dir: {AppConfig.DataDir} (writable: {AppConfig.CanWriteToDataDir()})");
        sb.AppendLine();
        sb.AppendLine("--- Last log ---");
        try
        {
            // Only today's log is read, trimmed to its last 100 lines; a read failure leaves this
            // section empty.
            if (File.Exists(LogFile))
                sb.AppendLine(string.Join(Environment.NewLine, File.ReadLines(LogFile).TakeLast(100)));
        }
        catch { }

        // Unlike Write, creating and writing the report is not guarded, so IO errors reach the
        // caller.
        Directory.CreateDirectory(AppConfig.LogDir);
        var path = Path.Combine(AppConfig.LogDir, $"Raldenia-Diagnostic-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        File.WriteAllText(path, sb.ToString());
        return path;
    }
}
