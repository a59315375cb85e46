/*
 * Turns start-with-Windows on or off by creating or deleting a shortcut to the running executable
 * in the user's Startup folder. The shortcut is built through the WScript.Shell COM object with
 * late binding, and exceptions are swallowed, so callers get no signal of failure.
 */
using System;
using System.IO;

namespace CydaZo.Core
{
    /// <summary>Windows ile otomatik başlatma — Startup klasöründe .lnk kısayol.</summary>
    public static class AutoStart
    {
        private static string ShortcutPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                         "Raldenia Global Launcher.lnk");

        public static void Set(bool enabled)
        {
            try
            {
                if (!enabled)
                {
                    if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath);
                    return;
                }

                // COM üzerinden kısayol oluştur
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                // If the ProgID is not registered, it returns quietly and no shortcut is made.
                if (shellType == null) return;
                dynamic shell = Activator.CreateInstance(shellType)!;
                dynamic shortcut = shell.CreateShortcut(ShortcutPath);
                shortcut.TargetPath = Environment.ProcessPath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(Environment.ProcessPath);
                shortcut.Description = "Raldenia Global Launcher";
                shortcut.Save();
            }
            catch { /* sessizce yoksay */ }
        }
    }
}
