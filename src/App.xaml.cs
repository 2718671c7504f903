/*
 * Starts the program by showing one main window, minimized when the stored settings ask for it,
 * and adds a notification-area icon whose menu and double-click bring that window back or end the
 * program. Exit first calls CloseForReal on every open MainWindow, then removes the icon before
 * Shutdown.
 */
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace Elvalio.CidClient
{
    public partial class App
    {
        /// <summary>
        /// Kept in a field so ExitApplication can remove the icon; it is null before startup
        /// finishes and again after exit.
        /// </summary>
        private NotifyIcon? _trayIcon;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var window = new MainWindow();
            // ShowPrimaryWindow works through Application.MainWindow, so the new window is
            // registered there before it is shown.
            MainWindow = window;

            // "Simge durumunda başlat" ayarı
            if (CidSettingsStorage.Load().StartMinimized)
                window.WindowState = WindowState.Minimized;

            // Show runs even when the minimized setting is on, so the window starts in its
            // minimized state instead of staying unshown.
            window.Show();

            // Pencere kapatılınca sadece gizlenir; geri getirmek ve çıkmak için tepsi simgesi
            var menu = new ContextMenuStrip();
            menu.Items.Add("Göster", null, (s, a) => ShowPrimaryWindow());
            menu.Items.Add("Çıkış", null, (s, a) => ExitApplication());

            _trayIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "ELVALIO CID Client",
                ContextMenuStrip = menu,
                Visible = true
            };
            // A double-click on the icon does the same as the first menu entry.
            _trayIcon.DoubleClick += (s, a) => ShowPrimaryWindow();
        }

        private void ShowPrimaryWindow()
        {
            MainWindow.Show();
            // Show alone does not undo minimizing, so the state is set back to Normal before
            // Activate brings the window to the front.
            if (MainWindow.WindowState == WindowState.Minimized)
                MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
        }

        /// <summary>
        /// The foreach copies Application.Windows with ToList first, because closing windows
        /// changes that collection while it is being walked.
        /// </summary>
        private void ExitApplication()
        {
            // Çağrı pencereleri dahil hepsi gerçekten kapanır
            foreach (var window in Windows.OfType<MainWindow>().ToList())
                window.CloseForReal();

            // Hiding and disposing the icon before Shutdown takes it out of the notification area
            // at once. Setting the field to null makes a second call skip this block.
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            Shutdown();
        }
    }
}
