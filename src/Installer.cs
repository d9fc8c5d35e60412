using System.Diagnostics;
using System.Windows;

namespace Zalbevel
{
    /// <summary>
    /// Désinstallation de l'app : libère la clé de licence, nettoie ce que l'app a modifié
    /// et lance Uninstall.exe s'il se trouve à côté de l'exécutable.
    /// </summary>
    internal static class Installer
    {
        /// <summary>
        /// Full path of the running executable; the uninstaller is looked for in the same folder.
        /// </summary>
        public static string ExePath => System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
        private static string Dir => System.IO.Path.GetDirectoryName(ExePath);
        private static string Uninstaller => System.IO.Path.Combine(Dir, "Uninstall.exe");

        public static void Uninstall()
        {
            // Anything but an explicit Yes returns before any change is made.
            if (System.Windows.MessageBox.Show(Lang.T(
                    "Удалить Zalbevel с этого компьютера? Ключ отвяжется от компьютера, и его можно будет активировать на другом.",
                    "Uninstall Zalbevel from this PC? The key will be released so you can activate it elsewhere."),
                "Zalbevel", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;

            // Not wrapped in try, so an exception here stops every later step.
            License.Deactivate();             // libère le ключ pour pouvoir l'activer ailleurs
            App.SetAutostart(false);
            // Each cleanup step below has its own try, so one failure does not block the next.
            try { FolderIcons.RemoveAllNow(); } catch { }   // снять папочные иконки
            try { App.Instance.RestoreWallpaper(); } catch { }  // без этого оставался применённый фон рабочего стола
            try { System.IO.Directory.Delete(Settings.Dir, true); } catch { }
            // on lance le désinstalleur posé à côté de l'app, puis on quitte l'app.
            System.Threading.Thread.Sleep(600);
            if (System.IO.File.Exists(Uninstaller))
            {
                // The uninstaller runs with the temp folder as its working directory, not the app
                // folder.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Uninstaller) { UseShellExecute = true, WorkingDirectory = System.IO.Path.GetTempPath() }); }
                catch { }
            }
            else
                System.Windows.MessageBox.Show(Lang.T("Настройки удалены. Сам файл Zalbevel.exe можно просто удалить.", "Settings removed. You can now simply delete Zalbevel.exe."), "Zalbevel");
            // Reached on both branches, even when starting the uninstaller failed.
            App.Instance.Quit();
        }
    }
}
