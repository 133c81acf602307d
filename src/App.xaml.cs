/*
 * Starts the app along one of several paths. The camera install and uninstall flags exit at once
 * with the code their call returns. Otherwise a named mutex allows one studio per user session,
 * and unhandled UI exceptions become a message box instead of a crash. Start refreshes the license
 * behind a splash, skipping this under --verify, then opens the studio. ShutdownMode stays
 * explicit until then, so closing the splash or the activation dialog doesn't end the process.
 */
using System.Windows;

namespace TelreRen {
    /// <summary>Interaction logic for App.xaml</summary>
    public partial class App : Application {
        /// <summary>
        /// Kept for the whole run so the name stays claimed; OnExit disposes it.
        /// </summary>
        private Mutex? instance;

        /// <summary>
        /// Nothing awaits an async void override, so failures in Start are caught below.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);

            // Machine-wide camera setup/removal. They must never start a second studio
            // instance, so handle them before the single-instance check and before the
            // UI/license.
            if (e.Args.Contains("--install-camera")) { Shutdown(MediaFoundationCamera.InstallMachineWide()); return; }
            if (e.Args.Contains("--uninstall-camera")) { Shutdown(MediaFoundationCamera.UninstallMachineWide()); return; }

            // firstInstance is false when another process in this session already created the
            // name.
            instance = new Mutex(true, @"Local\TelreRen.Studio", out var firstInstance);
            if (!firstInstance) {
                MessageBox.Show(L.T("TelreRen ya está abierto. Vuelve a la ventana del estudio.",
                                    "TelreRen is already open. Go back to the studio window."), "TelreRen");
                Shutdown();
                return;
            }
            DispatcherUnhandledException += (_, args) => {
                MessageBox.Show(L.T("No pudimos completar la operación. Tus proyectos guardados se conservan.\n",
                                    "We couldn't complete the operation. Your saved projects are kept.\n") + args.Exception.GetType().Name,
                                "TelreRen");
                // Marking it handled keeps the app running after the message.
                args.Handled = true;
            };
            // The splash and activation dialog own the app until the studio is created.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var verify = e.Args.Contains("--verify");
            try {
                await Start(e, verify);
            } catch (Exception ex) {
                MessageBox.Show(L.T("TelreRen no pudo iniciar. ", "TelreRen couldn't start. ") + ex.Message, "TelreRen");
                Shutdown();
            }
        }

        private async Task Start(StartupEventArgs e, bool verify) {
            LicenseSession? license = null; SplashWindow? splash = null;
            if (!verify) {
                StudioWindow.FinishPendingWipe(); L.Reload();
                splash = new SplashWindow(); splash.Show();
                license = new LicenseSession();
                await license.Refresh();
                if (!license.Allowed) {
                    splash.Close(); splash = null;
                    // A declined or closed activation dialog ends the app; the splash is already
                    // gone.
                    if (new ActivationWindow(license).ShowDialog() != true) { Shutdown(); return; }
                } else splash.Status = L.T("Preparando tu estudio…", "Getting your studio ready…");
            }
            MainWindow = new StudioWindow(verify, e.Args.Contains("--gesture-lab"), license);
            // Switched only after MainWindow is set, so closing the studio ends the process.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // The splash stays up until the studio's first render.
            if (splash != null) MainWindow.ContentRendered += (_, _) => splash.Close();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e) {
            instance?.Dispose();
            base.OnExit(e);
        }
    }
}
