using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Elvalio.CidClient
{
    public static class StartupHelper
    {
        private const string ShortcutName = "ELVALIO CID Client.lnk";

        /// <summary>
        /// Enabling creates or overwrites a shortcut to the running exe in the current user's
        /// Startup folder. Disabling deletes it if present, so either direction can be repeated.
        /// Throws InvalidOperationException when the folder or exe path cannot be found.
        /// </summary>
        public static void ApplyStartupSetting(bool enable)
        {
            string startupFolder =
                Environment.GetFolderPath(Environment.SpecialFolder.Startup);

            if (string.IsNullOrWhiteSpace(startupFolder))
                throw new InvalidOperationException("Startup klasörü bulunamadı.");

            string shortcutPath = Path.Combine(startupFolder, ShortcutName);

            if (!enable)
            {
                if (File.Exists(shortcutPath))
                    File.Delete(shortcutPath);

                return;
            }

            string? exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
                throw new InvalidOperationException("Exe yolu alınamadı.");

            // Windows Script Host COM nesnesi
            Type shellType = Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
            var shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(shellType);

            var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = exePath;
            // The working directory is the exe folder, so relative paths resolve the same on
            // autostart as on a normal launch.
            shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
            shortcut.Description = "ELVALIO CID Client";

            string iconPath = Path.Combine(
                Path.GetDirectoryName(exePath)!,
                "Assets",
                "elvalio.ico");

            // Without the icon file, the shortcut shows the exe's own icon.
            if (File.Exists(iconPath))
            {
                shortcut.IconLocation = iconPath;
            }

            shortcut.Save();
        }

        public static void SyncStartupShortcut(bool enable)
        {
            ApplyStartupSetting(enable);
        }
    }
}
