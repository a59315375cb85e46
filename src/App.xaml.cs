/*
 * Loads user settings at startup, applies the chosen language, logs the launch context and warns
 * when the data directory is not writable. It also installs a handler that logs unhandled
 * UI-thread exceptions and shows them instead of ending the process.
 */
using System;
using System.Security.Principal;
using System.Windows;
using CydaZo.Core;

namespace CydaZo;

public partial class App : Application
{
    public static UserSettings Settings { get; private set; } = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Settings must be loaded before Lang.Set because the effective language comes from them.
        Settings = UserSettings.Load();
        Lang.Set(Settings.EffectiveLanguage);
        Logger.Info($"Launcher started. Lang={Lang.Current}, Region={Settings.DownloadRegion}, Admin={IsElevated()}, DataDir={AppConfig.DataDir}");

        if (!AppConfig.CanWriteToDataDir())
        {
            Logger.Error("Launcher klasörüne yazılamıyor: " + AppConfig.DataDir);
            MessageBox.Show(Lang.T("err_nowrite_dir"), Lang.T("error"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        DispatcherUnhandledException += (_, ex) =>
        {
            Logger.Error(ex.Exception, "Unhandled");
            MessageBox.Show(ex.Exception.Message, Lang.T("error"));
            // Marking the exception handled keeps the application running after the message box
            // closes.
            ex.Handled = true;
        };
    }

    public static bool IsElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }
}
