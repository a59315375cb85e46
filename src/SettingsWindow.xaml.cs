/*
 * Settings dialog over the shared settings object: the constructor fills the controls from it, and
 * SaveValues copies the controls back, calls Save, then applies the startup shortcut and interface
 * language. Save, Verify and Restart all pass through SaveValues; Cancel only closes. Each combo
 * box keeps an index that LoadValues and SaveValues translate with matching tables, so item order
 * in both methods must stay in step. The cache, log and diagnostic buttons act at once, whether or
 * not the dialog is later saved.
 */
using CydaZo.Core;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CydaZo
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Kept so the Verify button can start verification on the main window after this dialog
        /// closes.
        /// </summary>
        private readonly MainWindow _main;
        /// <summary>
        /// Edits reach the shared App.Settings instance only through SaveValues, so Cancel
        /// discards them, a folder picked in ChangeDir_Click included.
        /// </summary>
        private readonly UserSettings _settings = App.Settings;

        public SettingsWindow(MainWindow main)
        {
            // Must run first, because the named controls used by the next two calls do not exist
            // until it has.
            InitializeComponent();
            _main = main;
            ApplyLanguage();
            LoadValues();
        }

        private void ApplyLanguage()
        {
            Title = Lang.T("s_title");
            TxtTitle.Text = Lang.T("s_title");
            TGameDir.Text = Lang.T("s_game_dir");
            TxtOpenFolder.Text = Lang.T("s_open_folder");
            TxtChangeDir.Text = Lang.T("s_change");
            TxtVerifyBtn.Text = Lang.T("s_verify_btn");
            TLang.Text = Lang.T("s_language");
            TBehavior.Text = Lang.T("s_behavior");
            ChkCloseOnStart.Content = Lang.T("s_close_on_start");
            ChkTray.Content = Lang.T("s_tray");
            ChkAutoStart.Content = Lang.T("s_autostart");
            TUpdates.Text = Lang.T("s_updates");
            ChkAutoCheck.Content = Lang.T("s_autocheck");
            TSpeed.Text = Lang.T("s_speed_limit");
            ChkLowBw.Content = Lang.T("s_low_bw");
            TCache.Text = Lang.T("s_cache");
            TxtClearCache.Text = Lang.T("s_clear_cache");
            TRegion.Text = Lang.T("s_region");
            TAdvanced.Text = Lang.T("s_advanced");
            TxtLogs.Text = Lang.T("s_open_logs");
            TxtDiag.Text = Lang.T("s_diag");
            TxtRestart.Text = Lang.T("s_restart");
            BtnSave.Content = Lang.T("s_save");
            BtnCancel.Content = Lang.T("s_cancel");
        }

        private void LoadValues()
        {
            TxtGamePath.Text = _settings.GameDirectory;
            // Index 0 is automatic; a stored value other than "tr" or "en" also lands on 0 and is
            // saved back as "auto".
            CmbLang.ItemsSource = new[] { Lang.T("s_lang_auto"), "Türkçe", "English" };
            CmbLang.SelectedIndex = _settings.Language == "tr" ? 1 : (_settings.Language == "en" ? 2 : 0);

            CmbSpeed.ItemsSource = new[] { Lang.T("s_unlimited"), "5 MB/s", "10 MB/s", "25 MB/s" };
            // Only 5, 10 and 25 have entries; any other stored limit, such as 7, shows as
            // Unlimited (index 0) and becomes 0 if the dialog is saved.
            CmbSpeed.SelectedIndex = _settings.SpeedLimitMBps == 5 ? 1 : _settings.SpeedLimitMBps == 10 ? 2 : _settings.SpeedLimitMBps == 25 ? 3 : 0;

            CmbRegion.ItemsSource = new[] { Lang.T("s_region_auto"), Lang.T("s_region_tr"), Lang.T("s_region_eu") };
            // Unknown region values fall back to automatic in the same way.
            CmbRegion.SelectedIndex = _settings.DownloadRegion == "turkey" ? 1 : _settings.DownloadRegion == "europe" ? 2 : 0;

            ChkCloseOnStart.IsChecked = _settings.CloseOnGameStart;
            ChkTray.IsChecked = _settings.MinimizeToTray;
            ChkAutoStart.IsChecked = _settings.AutoStartWithWindows;
            ChkAutoCheck.IsChecked = _settings.AutoCheckUpdates;
            ChkLowBw.IsChecked = _settings.LowBandwidthMode;
            // Called again after clearing, so the label follows the current cache size.
            RefreshCacheSize();
        }

        private void RefreshCacheSize() =>
            TxtCacheSize.Text = Lang.T("s_cache_used", PatchService.FormatBytes(PatchService.CacheSizeBytes()));

        private void Header_Drag(object s, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

        private void OpenFolder_Click(object s, RoutedEventArgs e)
        {
            // Does nothing when the shown folder is missing, rather than letting Explorer
            // open a default location.
            if (Directory.Exists(TxtGamePath.Text))
                Process.Start("explorer.exe", TxtGamePath.Text);
        }

        private void ChangeDir_Click(object s, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Lang.T("s_pick_folder"),
                UseDescriptionForTitle = true
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Only shown here; SaveValues writes it to settings.
                TxtGamePath.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Saves and closes first, so the verification run reads the directory and options chosen
        /// here; the await then continues on the main window.
        /// </summary>
        private async void Verify_Click(object s, RoutedEventArgs e)
        {
            SaveValues(); Close();
            await _main.VerifyFilesAsync();
        }

        private void ClearCache_Click(object s, RoutedEventArgs e)
        {
            PatchService.ClearCache();
            RefreshCacheSize();
        }

        private void OpenLogs_Click(object s, RoutedEventArgs e)
        {
            // Creates the folder first so Explorer can open it even before any log has been
            // written; nothing happens to an existing folder.
            Directory.CreateDirectory(AppConfig.LogDir);
            Process.Start("explorer.exe", AppConfig.LogDir);
        }

        private void Diag_Click(object s, RoutedEventArgs e)
        {
            var path = Logger.CreateDiagnosticReport(_settings);
            // The /select switch opens the containing folder with the new report highlighted, and
            // the quotes keep paths with spaces as one argument.
            Process.Start("explorer.exe", $"/select,\"{path}\"");
        }

        private void Restart_Click(object s, RoutedEventArgs e)
        {
            // Saves before starting the new process so it reads the updated settings, then shuts
            // this instance down.
            SaveValues();
            Process.Start(Environment.ProcessPath!);
            Application.Current.Shutdown();
        }

        private void SaveValues()
        {
            _settings.GameDirectory = TxtGamePath.Text;
            // Each switch mirrors the index tables in LoadValues.
            _settings.Language = CmbLang.SelectedIndex switch { 1 => "tr", 2 => "en", _ => "auto" };
            _settings.SpeedLimitMBps = CmbSpeed.SelectedIndex switch { 1 => 5, 2 => 10, 3 => 25, _ => 0 };
            _settings.DownloadRegion = CmbRegion.SelectedIndex switch { 1 => "turkey", 2 => "europe", _ => "auto" };
            // IsChecked is a nullable bool, and comparing with true turns an unset state into
            // false.
            _settings.CloseOnGameStart = ChkCloseOnStart.IsChecked == true;
            _settings.MinimizeToTray = ChkTray.IsChecked == true;
            _settings.AutoStartWithWindows = ChkAutoStart.IsChecked == true;
            _settings.AutoCheckUpdates = ChkAutoCheck.IsChecked == true;
            _settings.LowBandwidthMode = ChkLowBw.IsChecked == true;
            _settings.Save();
            // Applied only after saving; the new language affects later T calls, while windows
            // that are already open keep their text.
            AutoStart.Set(_settings.AutoStartWithWindows);
            Lang.Set(_settings.EffectiveLanguage);
        }

        private void Save_Click(object s, RoutedEventArgs e) { SaveValues(); Close(); }

        private void Cancel_Click(object s, RoutedEventArgs e) => Close();
    }
}
