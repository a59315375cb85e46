/*
 * Runs the launcher's main window. On load it shows the version, fetches announcements in the
 * background and, when automatic checks are on, runs the check-and-update flow through
 * PatchService. That flow fetches the manifest, scans local files and downloads the outdated ones
 * with progress shown in the UI, then either marks the game ready or shows an error panel with
 * diagnostic text. The _busy flag and _cts token source are shared by that flow and the close
 * handler, so closing during work either hides to the tray or cancels it. Language switches save
 * the setting, reapply all UI text and reload announcements.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using CydaZo.Core;

namespace CydaZo;

public partial class MainWindow : Window
{
    private readonly PatchService _patch;
    private PatchManifest? _manifest;
    /// <summary>
    /// Recreated on each check and cancelled only from OnClosing; a cancellation ends the flow with
    /// the paused status.
    /// </summary>
    private CancellationTokenSource? _cts;
    private NotifyIcon? _tray;
    /// <summary>
    /// Blocks overlapping checks and decides whether closing hides to the tray instead.
    /// </summary>
    private bool _busy;

    public MainWindow()
    {
        InitializeComponent();
        _patch = new PatchService(App.Settings);

        LoadLogo();

        ApplyLanguage();
        // The check waits for Loaded so named controls exist and the window is visible while
        // status updates arrive.
        Loaded += async (_, _) => await StartupAsync();
        Closing += OnClosing;
    }

    private void LoadLogo()
    {
        ImgLogo.Source = LoadEmbedded("Assets/logo.png");

        // Tries each extension in order and stops at the first embedded image found; if none
        // exists the background source is left unchanged.
        foreach (var file in new[] { "Assets/background.jpg", "Assets/background.png", "Assets/background.jpeg", "Assets/background.webp" })
        {
            var bmp = LoadEmbedded(file);
            if (bmp != null) { ImgBackground.Source = bmp; return; }
        }
    }

    private static BitmapImage? LoadEmbedded(string relativePath)
    {
        try
        {
            // GetResourceStream returns null for a missing resource, and any other failure here
            // also becomes null.
            var uri = new Uri("pack://application:,,,/" + relativePath, UriKind.Absolute);
            var info = Application.GetResourceStream(uri);
            if (info == null) return null;
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = info.Stream;
            // OnLoad reads the whole stream during EndInit so the bitmap no longer needs it, and
            // Freeze makes the bitmap immutable and usable from any thread.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    private async Task StartupAsync()
    {
        // ToString(3) keeps major.minor.build, e.g. 1.2.0 for version 1.2.0.0.
        TxtVersion.Text = "Launcher v" + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);

        // Not awaited, so a slow announcement request does not delay the update check.
        _ = LoadAnnouncementsAsync();

        if (App.Settings.AutoCheckUpdates)
            await CheckAndUpdateAsync(fullHash: false);
        else
            SetReady();
    }

    private async Task LoadAnnouncementsAsync()
    {
        var l = await _patch.FetchAnnouncementsAsync();
        var lang = Lang.Current;
        // Each item is rendered in the current language; an empty list shows a single placeholder
        // line.
        AnnList.ItemsSource = l.Items.Count > 0
            ? l.Items.Select(a => a.Text(lang)).ToList()
            : new System.Collections.Generic.List<string> { Lang.T("no_announcements") };
    }

    private async Task CheckAndUpdateAsync(bool fullHash)
    {
        // A second call while a check runs returns at once; _busy is cleared in finally on every
        // exit path.
        if (_busy) return;
        _busy = true;
        // Play is enabled again only through SetReady, so the error and cancel paths leave it
        // disabled.
        BtnPlay.IsEnabled = false;
        _cts = new CancellationTokenSource();

        try
        {
            ClearError();
            TxtStatus.Text = fullHash ? Lang.T("verifying") : Lang.T("checking");
            TxtStatusSub.Text = Lang.T("please_wait");
            IconStatus.Text = "\uE72C";

            _manifest = await _patch.FetchManifestAsync(_cts.Token);

            // Progress created on the UI thread posts its callbacks back to that thread, so the
            // handlers can set controls directly.
            var scanProgress = new Progress<string>(f => TxtStatusSub.Text = f);
            // fullHash false is the quick check used at startup and on retry; true is the verify
            // path, which also reports its result in message boxes.
            var outdated = await _patch.GetOutdatedFilesAsync(_manifest, fullHash, scanProgress, _cts.Token);

            if (outdated.Count == 0)
            {
                if (fullHash) MessageBox.Show(Lang.T("verify_ok"), Lang.T("s_verify"));
                SetReady();
                return;
            }

            TxtStatus.Text = fullHash ? Lang.T("repairing") : Lang.T("updating");
            TxtStatusSub.Text = Lang.T("please_wait");

            var dlProgress = new Progress<PatchProgress>(p =>
            {
                Bar.Value = p.Percent;
                TxtPercent.Text = $"{p.Percent:0}%";
                TxtBytes.Text = PatchService.FormatBytes(p.DownloadedBytes) + " / " + PatchService.FormatBytes(p.TotalBytes);
                // Bytes per second are divided twice by 1024, so 5,242,880 shows as 5.0 MB/s.
                TxtSpeed.Text = $"{p.SpeedBytesPerSec / 1024d / 1024d:0.0} MB/s";
                // Colons are escaped because a TimeSpan custom format needs them literal, giving
                // e.g. 01:05:09.
                TxtEta.Text = $"{Lang.T("remaining")}: {p.Eta:hh\\:mm\\:ss}";
            });

            await _patch.DownloadFilesAsync(outdated, dlProgress, _cts.Token);

            if (fullHash) MessageBox.Show(Lang.T("verify_done", outdated.Count), Lang.T("s_verify"));
            SetReady();
        }
        catch (OperationCanceledException) { TxtStatus.Text = Lang.T("paused"); }
        catch (PatchException pe)
        {
            Logger.Error("Patch: " + pe.Message + " | " + pe.Detail);
            ShowError(pe.Message, pe.Detail);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Update");
            ShowError(Lang.T("update_failed"), ex.Message);
        }
        finally { _busy = false; }
    }

    private void ShowError(string message, string detail)
    {
        TxtStatus.Text = Lang.T("error");
        TxtStatus.Foreground = (Brush)FindResource("RedBrush");
        IconStatus.Text = "\uE783";
        IconStatus.Foreground = (Brush)FindResource("RedBrush");
        TxtStatusSub.Text = message;

        // Tam teşhis: sunucuya bakamayan kişi için "iletin" yol
        var full = string.IsNullOrWhiteSpace(detail) ? message : detail;
        full += $"\n\nBase URL: {App.Settings.BaseUrl}" +
                $"\nLauncher: v{Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)}" +
                $"\nTarih: {DateTime.Now:dd.MM.yyyy HH:mm:ss}";
        TxtErrorDetail.Text = full;
        ErrorBox.Visibility = Visibility.Visible;
        BtnRetry.Visibility = Visibility.Visible;
        // Resetting the bar keeps a failed run from showing partial progress.
        Bar.Value = 0; TxtPercent.Text = "0%";
    }

    private void ClearError()
    {
        TxtStatus.Foreground = (Brush)FindResource("TextBrush");
        IconStatus.Foreground = (Brush)FindResource("AccentBrush");
        ErrorBox.Visibility = Visibility.Collapsed;
        BtnRetry.Visibility = Visibility.Collapsed;
    }

    private void CopyError_Click(object s, RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText(TxtErrorDetail.Text);
            TxtCopyError.Text = Lang.T("copied");
            // The label returns to the copy text after two seconds, and the timer stops itself on
            // its first tick.
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            t.Tick += (_, _) => { TxtCopyError.Text = Lang.T("copy"); t.Stop(); };
            t.Start();
        }
        catch (Exception ex) { Logger.Error("Panoya kopyalanamadı: " + ex.Message); }
    }

    /// <summary>
    /// async void is required by the event signature; CheckAndUpdateAsync catches its own
    /// exceptions.
    /// </summary>
    private async void Retry_Click(object s, RoutedEventArgs e)
    {
        ClearError();
        await CheckAndUpdateAsync(fullHash: false);
    }

    private void SetReady()
    {
        TxtStatus.Text = Lang.T("up_to_date");
        TxtStatusSub.Text = Lang.T("ready_to_play");
        IconStatus.Text = "\uE930";
        Bar.Value = 100; TxtPercent.Text = "100%";
        BtnPlay.IsEnabled = true;
    }

    // Ayarlar'dan tetiklenir
    public async Task VerifyFilesAsync() => await CheckAndUpdateAsync(fullHash: true);

    private void Play_Click(object s, RoutedEventArgs e)
    {
        // The executable name is fixed in AppConfig and combined with the directory chosen in
        // settings.
        var exe = Path.Combine(App.Settings.GameDirectory, AppConfig.GameExeName);
        if (!File.Exists(exe))
        {
            MessageBox.Show(Lang.T("game_not_found") + "\n\n" + exe, Lang.T("error"));
            return;
        }
        try
        {
            // The game starts directly with its own folder as working directory; p may be null,
            // hence the null-conditional in the log.
            var p = Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = App.Settings.GameDirectory, UseShellExecute = false });
            Logger.Info($"Oyun başlatıldı: {exe} (PID {p?.Id})");
            if (App.Settings.CloseOnGameStart) Close();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Oyun başlatılamadı");
            MessageBox.Show($"{Lang.T("err_launch")}\n\n{exe}\n{ex.Message}", Lang.T("error"));
        }
    }

    private void Settings_Click(object s, RoutedEventArgs e)
    {
        var w = new SettingsWindow(this) { Owner = this };
        w.ShowDialog();
        // After the modal dialog closes, text and announcements are refreshed so a language change
        // made there takes effect.
        ApplyLanguage();
        _ = LoadAnnouncementsAsync();
    }

    // TR/EN kalıcı geçiş (ayarı da günceller)
    private void LangTr_Click(object s, RoutedEventArgs e) => SwitchLang("tr");
    private void LangEn_Click(object s, RoutedEventArgs e) => SwitchLang("en");

    private void SwitchLang(string lang)
    {
        // Saving before switching keeps the choice across restarts.
        App.Settings.Language = lang;
        App.Settings.Save();
        Lang.Set(lang);
        ApplyLanguage();
        _ = LoadAnnouncementsAsync();
    }

    private void ApplyLanguage()
    {
        LnkHome.Content = Lang.T("home");
        LnkSupport.Content = Lang.T("support");
        LnkRegister.Content = Lang.T("register");
        TxtServers.Text = Lang.T("servers_online");

        TxtAnnTitle.Text = Lang.T("announcements");
        BtnPlay.Content = Lang.T("start_game");
        TxtSettingsBtn.Text = Lang.T("settings");
        BtnRetry.Content = Lang.T("retry");
        TxtCopyError.Text = Lang.T("copy");

        // Any language other than tr highlights the EN link.
        bool tr = Lang.Current == "tr";
        LnkTr.Foreground = (Brush)FindResource(tr ? "AccentBrush" : "MutedBrush");
        LnkEn.Foreground = (Brush)FindResource(tr ? "MutedBrush" : "AccentBrush");

        // An enabled Play button means the game is ready, so SetReady rewrites the ready text in
        // the new language.
        if (BtnPlay.IsEnabled) SetReady();
    }

    private void TitleBar_Drag(object s, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    private void Minimize_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Close_Click(object s, RoutedEventArgs e) => Close();

    private void OnClosing(object? s, System.ComponentModel.CancelEventArgs e)
    {
        // While work runs and tray mode is on, closing only hides the window so the download
        // continues; otherwise running work is cancelled and the tray icon released.
        if (App.Settings.MinimizeToTray && _busy)
        {
            e.Cancel = true; Hide(); EnsureTray(); return;
        }
        _cts?.Cancel();
        _tray?.Dispose();
    }

    private void EnsureTray()
    {
        // The icon is created once and reused on later hides.
        if (_tray != null) return;
        _tray = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
            Visible = true,
            Text = "Raldenia Global Launcher"
        };
        // Double-clicking the tray icon restores the hidden window.
        _tray.DoubleClick += (_, _) => { Show(); WindowState = WindowState.Normal; };
    }

    private static void OpenUrl(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private void Home_Click(object s, RoutedEventArgs e) => OpenUrl("https://game-portal.example");
    private void Support_Click(object s, RoutedEventArgs e) => OpenUrl("https://game-portal.example/support");
    private void Register_Click(object s, RoutedEventArgs e) => OpenUrl("https://game-portal.example/register");
}
