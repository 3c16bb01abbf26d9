/*
 * Starts the application as a single instance and sends unhandled UI-thread failures to the log
 * and an error dialog. On startup the instance tries to claim a named-pipe server. If another
 * instance already holds it, this launch sends that instance an activation message and shuts down
 * before creating any window. The instance that owns the pipe shows the main window and, for each
 * message it receives, restores and activates that window. The pipe object is disposed on exit.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

using NorriRix.ActiveDirectory;

namespace NorriRix
{
    /// <summary>
    /// One instance runs per logon session: a later launch asks the running one to come forward
    /// and exits.
    /// </summary>
    public partial class App : Application
    {
        private const string HelpUrl = "http://www.vendor.example/permissions-analyzer/help/";

        private static readonly string _logContext = "App";

        private NamedPipeSingleton _singleton;

        public static Logging Log { get; } = new Logging();

        public static void LaunchHelp()
        {
            PerformLaunch(HelpUrl);
        }

        /// <summary>
        /// Opens a URL with the shell; a failure is logged only.
        /// </summary>
        public static void PerformLaunch(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                Log.Error(_logContext, "Failed to open " + url + ": " + ex);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _singleton = new NamedPipeSingleton("PermissionsAnalyzer");
            if (!_singleton.StartServer())
            {
                _singleton.SendSingletonMessage("activate");
                Shutdown();
                return;
            }
            // Window calls are queued on the dispatcher, so the handler never touches the window
            // from whichever thread raises the event.
            _singleton.MessageReceived += (sender, args) => Dispatcher.BeginInvoke(new Action(BringMainWindowForward));

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _singleton?.Dispose();
            base.OnExit(e);
        }

        private void BringMainWindowForward()
        {
            if (MainWindow.WindowState == WindowState.Minimized)
            {
                MainWindow.WindowState = WindowState.Normal;
            }
            MainWindow.Activate();
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error(_logContext, e.Exception);
            Log.Flush();
            ExceptionWindow.ShowExceptionDialog(e.Exception);
            // Marking the exception handled keeps the application running after the dialog closes.
            // The log is flushed before the modal dialog blocks.
            e.Handled = true;
        }
    }
}
