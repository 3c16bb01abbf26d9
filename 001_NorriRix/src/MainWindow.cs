/*
 * Runs the main window of a tool that works out which rights a chosen user has on a network share,
 * folder or file. It validates the UNC path typed or browsed into txtFileFolder, then runs the
 * analysis on a background STA thread. That thread resolves the user in the directory under
 * impersonated domain credentials, reads the NTFS and share rights of the path, merges the two
 * security items and hands them to SecurityItemControl for display, writing progress and search
 * errors into the same control. The window and the thread share _processingStatus: a second click
 * on the analyze button while Processing is set only raises CancellationPending, and the worker
 * checks that flag between steps and clears it when it ends. Around this sit window chrome
 * handlers (dragging with edge snapping, no maximize button, saved position), the settings and
 * about dialogs, and a banner filled from an ad server's JSON reply.
 */
using NorriRix;
using NorriRix.ActiveDirectory;
using NorriRix.Controls;
using NorriRix.FileRights;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using Domain = System.DirectoryServices.ActiveDirectory.Domain;

namespace NorriRix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 index passed to GetWindowLong to read the window style, and the style bit that
        /// shows the maximize button; DisableMaximizeButton clears that bit.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000;

        /// <summary>
        /// The GetWindowLong and SetWindowLong entry points are bound under Ptr-style names; both
        /// read and write the style as an int.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("User32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLongPtr(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Context tag passed with every App.Log call from this window.
        /// </summary>
        private static readonly string _logContext = "MainWindow";

        /// <summary>
        /// Normalised form of the path text box: trimmed, then made absolute by Path.GetFullPath,
        /// which throws on text it rejects, so PerformAnalysis reads it only after calling
        /// ValidatePath; because ValidatePath checks the same trimmed text, the path analysed is
        /// the one that was checked.
        /// </summary>
        private string FilePath
        {
            get
            {
                return Path.GetFullPath(txtFileFolder.Text.Trim());

            }
        }
        /// <summary>
        /// _movingWindow is true only between a left-button press on the title that captured the
        /// mouse and the next mouse-up; _movingOffset is the cursor position inside the window at
        /// that press.
        /// </summary>
        private bool _movingWindow = false;
        private Point _movingOffset;
        /// <summary>
        /// Shared with the worker thread: Processing marks a running analysis, CancellationPending
        /// a requested stop, and its ProgressUpdated event carries progress text back into the
        /// results view.
        /// </summary>
        private readonly ProcessingStatus _processingStatus = new ProcessingStatus();
        /// <summary>
        /// Placeholder shown in the path box when it is empty; the focus handlers swap it in and
        /// out, TextChanged draws it gray, and PerformAnalysis refuses to analyse it.
        /// </summary>
        private readonly string _defaultPath = @"\\server\folder\file";
        /// <summary>
        /// Text shown beside the Review Progress Log link when the last analysis counted errors.
        /// </summary>
        private readonly string _errorLinkMessage =
            "One or more errors occured during the analysis. ";

        /// <summary>
        /// Creates an instance of the form.
        /// </summary>
        public MainWindow()
        {
            // A failure while building the XAML is shown in the exception dialog, but construction
            // goes on and the rest of the constructor still runs.
            try
            {
                InitializeComponent();

                SecurityItemControl.Log = App.Log;

            }
            catch (Exception ex)
            {
                ExceptionWindow.ShowExceptionDialog(ex);
            }
            // Without saved-location restore, the window opens at 200,200 device-independent units
            // from the screen's top-left corner.
            if (Settings.RestoreWindowLoc)
            {
                this.Left = Settings.WindowX;
                this.Top = Settings.WindowY;
            }
            else
            {
                this.Left = 200;
                this.Top = 200;
            }

            // LoggingLevel is stored as an int and cast to TraceLevel; the permission diagnostics
            // are switched on only at Verbose, the most detailed level.
            Logging.SetTraceLevel((System.Diagnostics.TraceLevel)Settings.LoggingLevel);

            PermissionDiagnostics.Instance.Enabled = Settings.LoggingLevel == (int)TraceLevel.Verbose;

            // Progress raised through _processingStatus during an analysis is forwarded to the
            // results view by _processingStatus_ProgressUpdated.
            _processingStatus.ProgressUpdated += _processingStatus_ProgressUpdated;

            // The banner request is fired last and runs asynchronously, so the window does not
            // wait for it.
            LoadAdButtlerBanner();
        }

        
        // Load server side ad via AdButler API 
        private void LoadAdButtlerBanner()
        {
            // Clicks on the banner link open the target through Process.Start only when its scheme
            // is http or https; any other scheme is ignored.
            AdButlerHyperlink.RequestNavigate += (sender, e) => { if (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps) { System.Diagnostics.Process.Start(e.Uri.ToString()); } };

            App.Log.Info(_logContext, $"Requesting data from AdButler...");

            // WebClient downloads the JSON reply asynchronously and raises DownloadStringCompleted
            // with either the text or the error.
            var client = new WebClient();
            client.DownloadStringCompleted += Client_DownloadStringCompleted;
            client.DownloadStringAsync(new Uri("http://servedbyadbutler.com/adserve/;ID=AD_ACCOUNT_ID;size=728x90;setID=AD_ZONE_SET_ID;type=json;click=CLICK_MACRO_PLACEHOLDER"));
        }

        // Callback for downloading string from AdButler API
        private void Client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // A failed download is only logged at debug level, and the banner image and link stay
            // unset.
            if (e.Error != null)
            {
               
                App.Log.Debug(_logContext, $"Error getting data from AdButler: {e.Error}");
                
            }
            else
            {
                var contents = e.Result;

                App.Log.Debug(_logContext, "Response from AdButler: " + contents);

                // A response that is not the expected JSON, or has no placement, is only logged
                // like a failed download, and the banner stays empty.
                try
                {
                    // Json.NET maps the reply onto the nested Response, Placements and Placement
                    // classes by field name; a reply without placements or placement_1 leaves a
                    // null that throws inside the Invoke below, and Invoke passes that exception
                    // on to the catch.
                    Response responseJson = JsonConvert.DeserializeObject<Response>(contents); // Save response as json object

                    // Image, size and link are set through the application dispatcher because they
                    // belong to the UI; width and height arrive as strings, so a reply with "300"
                    // and "250" gives an image of 300.0 by 250.0 units.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Grab image URL, width, and height from json object and set the image control attributes
                        AdButlerImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(responseJson.placements.placement_1.image_url));
                        AdButlerImage.Width = Convert.ToDouble(responseJson.placements.placement_1.width);
                        AdButlerImage.Height = Convert.ToDouble(responseJson.placements.placement_1.height);
                        AdButlerHyperlink.NavigateUri = new Uri(responseJson.placements.placement_1.redirect_url);
                    });
                }
                catch (Exception ex)
                {
                    App.Log.Debug(_logContext, $"Error reading data from AdButler: {ex}");
                }

            }

        }
        /// <summary>
        /// The style bits can only be changed once the native window exists, which is the case from
        /// SourceInitialized on, so the maximize button is removed here and not in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            this.DisableMaximizeButton();
        }

        /// <summary>
        /// Every measure pass caps the main border at the height GetAvailableScreenHeight reports,
        /// so the content cannot grow taller than that value.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            this.brdMain.MaxHeight = this.GetAvailableScreenHeight();
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Window.Initialized"></see> event. This method is invoked whenever <see cref="P:System.Windows.Window.IsInitialized"></see> is set to true internally.
        /// </summary>
        /// <param name="e">The <see cref="T:System.Windows.RoutedEventArgs"></see> that contains the event data.</param>
        protected override void OnInitialized(EventArgs e)
        {
            // The browse tool tip is built once here; SetState(false) then puts the controls into
            // their idle state with the Analyze caption.
            base.OnInitialized(e);
            btnBrowse.ToolTip =
                "Browse for a share, folder, or file on the network." + Environment.NewLine +
                "Your domain admin credentials must have rights to" + Environment.NewLine +
                "access the share, file, or folder to get permission" + Environment.NewLine +
                "information.";
            SetState(false);
        }
        /// <summary>
        /// Closing works in two steps: a close not started by ExitApp (_pendingStop false) is
        /// cancelled and turned into ExitApp, which sets _pendingStop and shuts the application
        /// down; the close that the shutdown then raises finds _pendingStop true and goes through.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_pendingStop)
            {
                // The cancel flag is set before base.OnClosing, so handlers of the Closing event
                // already see the close as cancelled.
                e.Cancel = true;
            }


            base.OnClosing(e);

            if (!_pendingStop)
            {
                MainWindowControls_CloseClicked(this, null);
            }
        }
        /// <summary>
        /// Saves the final position as whole units so the next start can restore it when
        /// RestoreWindowLoc is on, then flushes both App.Log and the trace listeners before the
        /// window goes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Settings.WindowX = (int)this.Left;
            Settings.WindowY = (int)this.Top;
            Settings.SaveSettings();

            App.Log.Debug(_logContext, "Close App -----------------------------------");
            App.Log.Flush();
            System.Diagnostics.Trace.Flush();
            base.OnClosed(e);
        }
        
        /// <summary>
        /// The custom title-bar buttons raise these events; close and the exit menu item both end
        /// the app through ExitApp.
        /// </summary>
        private void MainWindowControls_CloseClicked(object sender, RoutedEventArgs e)
        {
            ExitApp();
        }

        private void MainWindowControls_ConfigClicked(object sender, RoutedEventArgs e)
        {
            LaunchConfigDlg();
        }

        private void MainWindowControls_HelpClicked(object sender, RoutedEventArgs e)
        {
            App.LaunchHelp();
        }

        private void MainWindowControls_MinimizeClicked(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }
        /// <summary>
        /// Dragging starts only for the left button and only when the title text block captures the
        /// mouse, so moves that leave the title still reach windowHeader_MouseMove; the offset is
        /// taken relative to the window so the grabbed point stays under the cursor.
        /// </summary>
        private void windowHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            if (!tbWindowTitle.CaptureMouse())
            {
                return;
            }
            this._movingWindow = true;
            this._movingOffset = e.GetPosition(this);
        }

        private void windowHeader_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_movingWindow)
            {
                return;
            }
            // The new top-left is the cursor position minus the grab offset, e.g. grabbing at
            // 30,10 and moving the cursor to 500,300 gives 470,290 before SnapToScreenEdge gets it
            // with 20; Left and Top are written only when the returned point differs from the
            // current ones.
            Point newPoint = this.GetMousePosition();
            newPoint.X -= _movingOffset.X;
            newPoint.Y -= _movingOffset.Y;
            Point snappedPoint = SnapToScreenEdge(20, newPoint);
            if (snappedPoint.X != this.Left || snappedPoint.Y != this.Top)
            {
                this.Left = snappedPoint.X;
                this.Top = snappedPoint.Y;
            }
        }

        private void windowHeader_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the drag and releases capture; the border's height cap is worked out again for
            // the window's new position.
            this._movingWindow = false;
            tbWindowTitle.ReleaseMouseCapture();
            this.brdMain.MaxHeight = this.GetAvailableScreenHeight();
        }

        private void Window_Loaded(object sender, RoutedEventArgs args)
        {
            // With the software graphics setting on, the window's composition target renders in
            // software only.
            if (Settings.SoftwareGraphicsOverride)
            {
                HwndSource hwndSourceWindow = PresentationSource.FromVisual(this) as HwndSource;
                hwndSourceWindow.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            }
            // Collapses every TabItem container of tcTabs, so the tab headers are not shown.
            Style style = new Style();
            style.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
            tcTabs.ItemContainerStyle = style;

            grdShareTickHolder.Visibility = Visibility.Hidden;

            // When the settings ask for it, the settings dialog opens at start-up, deferred
            // through LaunchConfigDlgOnStartUp.
            if (Settings.ShowWizard)
            {
                LaunchConfigDlgOnStartUp();
            }
        }

        /// <summary>
        /// The dialog is not opened from inside Window_Loaded: a thread-pool item waits 100 ms and
        /// then posts LaunchConfigDlg back to the UI dispatcher with BeginInvoke, so the modal
        /// dialog starts after the loaded handler has returned.
        /// </summary>
        private void LaunchConfigDlgOnStartUp()
        {
            ThreadPool.QueueUserWorkItem(x =>
            {
                LaunchConfigDlgOnStartUpSync();
            });
        }
        private void LaunchConfigDlgOnStartUpSync()
        {
            Thread.Sleep(100);
            // On the thread-pool thread this check is always true, so the call is always
            // marshalled; run on the UI thread itself, this method would do nothing.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LaunchConfigDlg();
                }));
            }
        }
        /// <summary>
        /// Only one SettingsDialog is shown at a time: an open one is found among the application's
        /// windows and brought into view instead of making another. A new dialog is owned by this
        /// window only while the window is not hidden, and ShowDialog blocks until the dialog
        /// closes.
        /// </summary>
        private void LaunchConfigDlg()
        {
            SettingsDialog sd = null;
            if (Application.Current.Windows != null)
            {
                foreach (var window in Application.Current.Windows)
                {
                    sd = window as SettingsDialog;
                    if (sd != null)
                    {
                        break;
                    }
                }
            }

            if (sd == null)
            {
                sd = new SettingsDialog();
                if (Visibility != Visibility.Hidden)
                {
                    sd.Owner = this;
                    this.Activate();
                }
                sd.ShowDialog();
            }
            else
            {
                sd.BringIntoView();
            }
        }
        private void ExitApp()
        {
            // Setting _pendingStop first lets OnClosing accept the close that Shutdown triggers
            // instead of cancelling it again.
            _pendingStop = true;
            System.Windows.Application.Current.Shutdown();
        }

        private void miAbout_Click(object sender, RoutedEventArgs e)
        {
            // Same single-instance pattern as LaunchConfigDlg for the about window, except that an
            // open one is also activated and a new one is shown without an owner.
            AboutWindow aw = null;
            if (System.Windows.Application.Current.Windows != null)
            {
                foreach (var window in System.Windows.Application.Current.Windows)
                {
                    aw = window as AboutWindow;
                    if (aw != null)
                    {
                        break;
                    }
                }
            }
            if (aw == null)
            {
                aw = new AboutWindow();
                aw.ShowDialog();
            }
            else
            {
                aw.Activate();
                aw.BringIntoView();
            }
        }

        private void miSettings_Click(object sender, RoutedEventArgs e)
        {
            LaunchConfigDlg();
        }

        private void miExit_Click(object sender, RoutedEventArgs e)
        {
            ExitApp();
        }

        private void Window_Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App.LaunchHelp();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Browsing is tried first while impersonating the active domain controller's stored
            // credential, when a valid one exists, then as the current user if that did not
            // happen. A failed impersonated attempt is logged and its message kept; if the second
            // attempt fails too, both messages go into one message box.
            bool browseAsCred = false;
            string originalError = string.Empty;

            try
            {
                // Check to see if the browse button will work with an alternate credential.
                ServerEntry targetEntry = Settings.GetCredentialsForDomainController(Settings.ActiveDomainCredential);
                if (targetEntry?.IsValid == true)
                {
                    try
                    {
                        using (new Impersonator(targetEntry.Credential))
                        {
                            this.BrowseFolderOrFile();
                            // browseAsCred is set once the impersonated dialog returns, whether or
                            // not a path was chosen, so cancelling that dialog does not open a
                            // second one as the current user.
                            browseAsCred = true;
                        }
                    }
                    catch(Exception exAsCred)
                    {
                        App.Log.Error(_logContext, exAsCred); // Not fatal because we run as ourselves in the next step.
                        originalError = exAsCred.Message;
                    }
                }


                // Try to browse as ourselves next.
                if (!browseAsCred)
                {
                    this.BrowseFolderOrFile();
                }
            }
            catch (Exception ex)
            {
                App.Log.Error(_logContext, ex);

                // Example: the impersonated browse failed with A and the plain one with B gives A,
                // a newline, then B; if only the plain attempt ran, the text is just B.
                if (originalError.Length > 0)
                {
                    originalError += Environment.NewLine;
                }
                originalError += ex.Message;

                string newEx = Environment.NewLine + Environment.NewLine + originalError;

                MessageBox.Show(
                    "Unable to browse network shares: " + newEx,
                    "Permissions Analyzer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }

            if (App.Log != null)
            {
                App.Log.Flush();
            }
        }

        private void BrowseFolderOrFile()
        {
            // Opens the combined file-and-folder picker with an edit box showing the full path and
            // no starting selection, and copies the chosen path into the path box only when the
            // user confirms with OK.
            FolderOrFileBrowser browser = new FolderOrFileBrowser();
            browser.Description = "Select a file or folder to analyze its permissions:";
            browser.DontIncludeNetworkFoldersBelowDomainLevel = false;
            browser.NewStyle = true;
            browser.SelectedPath = "";
            browser.ShowBothFilesAndFolders = true;
            browser.ShowEditBox = true;
            browser.ShowFullPathInEditBox = true;
            browser.ShowNewFolderButton = false;
            if (browser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.txtFileFolder.Text = browser.SelectedPath;
            }
        }

        private void SetState(bool processing)
        {
            // One switch for the idle and busy states: while processing, the inputs and the
            // settings button are disabled, the spinner shows and btnGetRights becomes the Cancel
            // button, which is how a second click reaches the cancel branch of PerformAnalysis.
            txtFileFolder.IsEnabled = !processing;
            btnBrowse.IsEnabled = !processing;
            userSelector.IsEnabled = !processing;
            mainWindowControls.IsConfigEnabled = !processing;
            if (processing)
            {
                imgSpinny.Visibility = Visibility.Visible;
                btnGetRights.Content = "Cancel";
                btnGetRights.ToolTip = "Cancel the current analysis process.";
            }
            else
            {
                imgSpinny.Visibility = Visibility.Hidden;
                btnGetRights.Content = "Analyze";
                btnGetRights.ToolTip = "Analyze the permissions of the selected user on the selected share file or folder.";
            }
        }
        private void btnGetRights_Click(object sender, RoutedEventArgs e)
        {
            // The same method both starts an analysis and, while one runs, asks it to stop.
            PerformAnalysis();
        }

        private void LogCurrentSettings()
        {
            // Builds one debug entry from the settings that drive the analysis plus the current
            // domain and machine name; a failure to get the domain, as when the machine is not in
            // a domain, is written into the entry instead of ending it.
            string logMessage = "Current Settings:\r\nActive Server: " + Settings.ActiveDomainCredential + "\r\nServer entries:\r\n";
            if (Settings.ServerEntries != null)
            {
                foreach (var entry in Settings.ServerEntries)
                {
                    logMessage += entry + "\r\n";
                }
            }
            logMessage += "Caching: " + Settings.Caching.ToString() + "\r\n";
            logMessage += "Path:" + Settings.Path + "\r\n";
            logMessage += "Software Graphics Override" + Settings.SoftwareGraphicsOverride.ToString() + "\r\n";
            logMessage += "User Filter:" + Settings.UserFilter + "\r\n";

            try
            {
                var domain = Domain.GetCurrentDomain();
                logMessage += "Current Domain: " + domain.Name + "\r\n";
            }
            catch (Exception ex)
            {
                logMessage += "Failed to get current domain: " + ex.Message + "\r\n";
            }
            try
            {
                logMessage += "Current Machine: " + Environment.MachineName + "\r\n"; 
            }
            catch (Exception ex)
            {
                logMessage += "Failed to get machine name: " + ex.Message + "\r\n";
            }
            
            App.Log.Debug(_logContext, logMessage);
        }

        /// <summary>
        /// _pendingStop is read by OnClosing; _analysisErrorOccurred records that the last finished
        /// analysis counted errors so the review link can show the error note again;
        /// _analysisThread holds the worker of the last started analysis, or null when the last
        /// call only asked for a stop.
        /// </summary>
        bool _pendingStop = false;
        bool _analysisErrorOccurred = false;
        Thread _analysisThread = null;
        /// <summary>
        /// Runs on the UI thread. A first click validates the inputs, picks the active domain
        /// controller's credentials and starts the worker thread; a click while Processing is set
        /// only raises CancellationPending, skips the early returns and starts nothing; a further
        /// click while that stop is pending returns at once. The worker clears both flags when it
        /// ends.
        /// </summary>
        private void PerformAnalysis()
        {
            if (_processingStatus.Processing &&
                _processingStatus.CancellationPending)
            {
                return;
            }
            App.Log.Flush();

            // SetState(true) also runs on the cancel click, which keeps the inputs disabled until
            // the worker calls SetState(false).
            SetState(true);
            _analysisErrorOccurred = false;

            // Cancel branch: from here on each early return below is skipped while
            // CancellationPending is set, so this call falls through to the end without starting a
            // thread.
            if (_processingStatus.Processing)
            {
                _processingStatus.CancellationPending = true;
                SecurityItemControl.SetProgressMessage(svResults, "Cancelling the analysis...");
                App.Log.Error(_logContext, "Cancelling the analysis...");
            }
            _processingStatus.Processing = true;
            string userName = userSelector.txtUser.Text;
            string domainName = string.Empty;
            SecurityIdentifier selectedSid = userSelector.SID;
            // ValidatePath shows its own message box; an invalid path ends a fresh start here and
            // puts the controls back to idle.
            if (!ValidatePath(txtFileFolder.Text.Trim()))
            {
                if (!_processingStatus.CancellationPending)
                {
                    SetState(false);
                    _processingStatus.Processing = false;
                    return;
                }
            }
            string path = FilePath;

            // An empty user box is rejected only on a fresh start.
            if (string.IsNullOrEmpty(userName))
            {
                if (!_processingStatus.CancellationPending)
                {
                    MessageBox.Show("User is not specified.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    _processingStatus.Processing = false;
                    SetState(false);
                    return;
                }
            }

            // The placeholder is itself a well-formed UNC path and passes ValidatePath, hence this
            // separate check; both sides go through GetFullPath and the comparison ignores case.
            if (path.Equals(Path.GetFullPath(_defaultPath), StringComparison.OrdinalIgnoreCase) &&
                !_processingStatus.CancellationPending)
            {
                MessageBox.Show("Enter a path to a share, folder, or file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                _processingStatus.Processing = false;
                SetState(false);
                return;
            }


            // activeServerCredentials stays null on the cancel branch; on a fresh start it holds
            // the credential the worker later impersonates to read the rights, and a missing
            // active controller name or credential stops the start with an error.
            var activeServerCredentials = default(ServerEntry);
            if (!_processingStatus.CancellationPending)
            {
                if (string.IsNullOrEmpty(Settings.ActiveDomainCredential) ||
                    ((activeServerCredentials = Settings.GetCredentialsForDomainController(Settings.ActiveDomainCredential)) == null))
                {
                    MessageBox.Show(
                        "No credentials are available for the active domain controller or the domain controller is not set.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);

                    _processingStatus.Processing = false;
                    SetState(false);
                    return;
                }
            }
            // Both caches follow the Caching setting for this run, on the cancel branch as well.
            LocalMembershipProvider.IsCacheEnabled = Settings.Caching;
            AccessRightsBase.IsCachingEnabled = Settings.Caching;

            if (!_processingStatus.CancellationPending)
            {
                // A fresh run clears the previous progress log, switches the results control to
                // its progress view and hides the review link until the run ends.
                SecurityItemControl.DeleteProgressLog();
                SecurityItemControl.DisplayMode = SecurityItemControl.SecurityItemControlDisplayMode.Processing;
                ReviewProgressLogLabel.Visibility = Visibility.Hidden;

                // We need to make sure the log file contents are saved before beginning impersonation.
                App.Log.Flush();
            }

            // Start a worker thread
            _analysisThread = new Thread(() =>
            {
                // Worker body. It reads the locals captured at the click (path, userName,
                // selectedSid, activeServerCredentials) and rewrites userName and domainName once
                // the typed name is split. Each way out (normal end, the missing-credential
                // return, either catch) leaves Processing false and the controls idle, and the
                // finally block disposes the directory helper and the first search's results.
                App.Log.Debug(_logContext, "Starting analysis");
                App.Log.Debug(_logContext, "Parameters:\r\nPath:'{0}'\r\nUser:'{1}'", path, userName);

                // Log current setting for debug purpose.
                LogCurrentSettings();

                // Now that the thread has started, we can get started.
                AdHelper helper = null;
                // totalErrors counts read failures and error-level search errors over both phases;
                // it decides the red error note and whether the membership cache is dropped.
                int totalErrors = 0;
                // Every object returned by the first user search is kept here so the finally block
                // can dispose those that implement IDisposable.
                List<IAdObject> resultsFromFirstAttempt = new List<IAdObject>();

                #region Get the initial user object
                try
                {
                    // Find out if that the string contains a domain. We do not care if it's valid because the find will fail.
                    var usernameLocal = userName;
                    var sidLocal = selectedSid;
                    bool domainSpecified;
                    // GetDomainAndFilter splits the typed name into a domain key and a name value;
                    // an empty key means no domain was typed, and from here on userName holds only
                    // the name part.
                    var userDomainPair = UserSelector.GetDomainAndFilter(usernameLocal);
                    domainSpecified = userDomainPair.Key != string.Empty;
                    userName = userDomainPair.Value;
                    domainName = userDomainPair.Key;

                    ServerEntry credentials = null;
                    
                    SecurityItemControl.SetProgressMessage(svResults, "Looking for user '" + userName + "'.");

                    // On a fresh run the credential is the one stored for the typed domain,
                    // falling back to the active domain controller's; if cancellation is already
                    // pending, nothing is looked up and the null branch below ends the run.
                    if (!_processingStatus.CancellationPending)
                    {
                        if (domainSpecified)
                        {
                            credentials = Settings.GetCredentialsForDomain(domainName);
                            
                        }
                        if (credentials == null)
                        {
                            credentials = Settings.GetCredentialsForDomainController(Settings.ActiveDomainCredential);
                        }
                    }

                    if (credentials == null)
                    {
                        // No usable credential: the shared status is reset on the worker and the
                        // controls are set idle on the UI thread before returning.
                        SecurityItemControl.SetProgressMessage(svResults, "Unable to get credential for: '" + Settings.ActiveDomainCredential + "'");
                        _processingStatus.Processing = false;
                        _processingStatus.CancellationPending = false;
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.SetState(false);
                        }));
                        return;
                    }

                    bool domainOnCredentialAlreadyMatched = credentials.Credential.Domain.Equals(domainName, StringComparison.InvariantCultureIgnoreCase);
                    FileSecurityItem ntfsSecurityItem = null;
                    ShareRights shareRights = null;
                    ShareSecurityItem shareSecItem = null;
                    SecurityItemBase calculated = null;
                    string domainContollerLocal = credentials.Server;
                    // Without a typed domain, the helper talks to the credential's server and may
                    // search trusted domains. With one, the typed domain name is used as the
                    // server to contact, and trusted-domain search stays off only when the
                    // credential's own domain equals it case-insensitively; a credential from
                    // another domain turns it back on inside the using block.
                    bool trustedDomainSearchEnabled = true;
                    if (domainSpecified)
                    {
                        domainContollerLocal = domainName;
                        trustedDomainSearchEnabled = false;
                    }

                    SecurityIdentifier userSIDFound = null;
                    string userPathFound = string.Empty;
                    string userAccountNameFound = string.Empty;
                    if (App.Log != null)
                    {
                        App.Log.Debug(_logContext, "Domain Credential='{0}', DomainName='{1}', DomainSpecified='{2}'", credentials.Credential.Domain, domainName, domainSpecified.ToString());
                        App.Log.Debug(_logContext, "Impersonating Domain='{0}', Username='{1}'.", credentials.Credential.Domain, credentials.Credential.UserName);
                        App.Log.Flush();
                    }
                    // The first phase runs as the chosen credential, both for the thread identity
                    // (Impersonator) and for the directory binding (AdHelper given the same user
                    // name and password); both are disposed when the block ends, before any rights
                    // are read.
                    using (var imp = new Impersonator(credentials.Credential))
                    using (helper = new AdHelper(App.Log, domainContollerLocal, credentials.Credential.UserName, credentials.Credential.SecurePassword))
                    {
                        if (!trustedDomainSearchEnabled && !domainOnCredentialAlreadyMatched)
                        {
                            trustedDomainSearchEnabled = true;
                        }
                        helper.TrustedDomainSearchEnabled = trustedDomainSearchEnabled;
                        // The delegates let the helper ask Settings for the credential of another
                        // domain it meets and for the active credential.
                        helper.GetCredentialsForServerDelegate = Settings.GetCredentialsForDomain;
                        helper.GetActiveCredentialsDelegate = Settings.GetActiveCredentials;
                        App.Log.Debug(_logContext, "AdHelper working as IP='{0}', Username='{1}, TrustedDomainSearchEnabled='{2}'.",
                            domainContollerLocal, credentials.Credential.UserName, helper.TrustedDomainSearchEnabled.ToString());
                        if (!_processingStatus.CancellationPending)
                        {
                            // A SID held by the user selector is searched exactly on objectSid;
                            // otherwise the typed name is matched exactly on display or account
                            // name. Only the first hit supplies SID, path and account name, and
                            // the errors list of this search is not used further.
                            if (sidLocal != null)
                            {
                                IList<SearchError> errors;
                                var userBySid = helper.Search<IAdObject>(sidLocal.ToString(), SearchQueryPropertyName.ObjectSid, SearchMatching.Exact, new List<string>(), out errors);
                                if (userBySid.Count > 0)
                                {
                                    var objectToUse = userBySid[0];
                                    userSIDFound = objectToUse.SID;
                                    userPathFound = objectToUse.Path;
                                    userAccountNameFound = objectToUse.AccountName;
                                }
                                // The whole result list, not just the first hit, is kept for
                                // disposal.
                                resultsFromFirstAttempt.AddRange(userBySid);
                            }
                            else
                            {
                                IList<SearchError> errors;
                                var userObject = helper.Search<IAdObject>(userName,
                                                  SearchQueryPropertyName.DisplayOrAccountName, SearchMatching.Exact, new List<string>(), out errors);
                                if (userObject.Count > 0)
                                {
                                    var objectToUse = userObject[0];
                                    userSIDFound = objectToUse.SID;
                                    userPathFound = objectToUse.Path;
                                    userAccountNameFound = objectToUse.AccountName;
                                }
                                resultsFromFirstAttempt.AddRange(userObject);
                            }
                        }
                    }

                    App.Log.Flush();
				
        
                    // Got it?
                    if (userSIDFound != null && activeServerCredentials != null)
                    {
                        App.Log.Debug(_logContext, "Impersonating Domain='{0}' and username='{1}'.", activeServerCredentials.Credential.Domain, activeServerCredentials.Credential.UserName);
                        using (var imp = new Impersonator(activeServerCredentials.Credential))
                        {
                            // Resolve that object againist the active domain controller. 
                            // Maybe it will be the same, Maybe it won't. Doesn't matter. We just want 
                            // to use the put it in the context of the active server before 
                            // we look for ntfs and share permissions.
                            var sid = userSIDFound;
                            App.Log.Debug(_logContext, "Found user with SID='{0}'.", sid);
                            App.Log.Debug(_logContext, "Found path='{0}'.", userPathFound);
                            App.Log.Debug(_logContext, "Found account name='{0}'.", userAccountNameFound);

                            // The helper for this phase is built from
                            // Settings.GetActiveCredentials while the thread impersonates
                            // activeServerCredentials, with trusted-domain search always on; it
                            // replaces the first helper in the helper variable, and that variable
                            // is what the finally block disposes.
                            var activeDomainObtainCredential = Settings.GetActiveCredentials();
                            if (activeDomainObtainCredential == null)
                            {
                                SecurityItemControl.SetProgressMessage(svResults, "Unable to get credential for: '" + Settings.ActiveDomainCredential + "'");
                            }
                            else
                            {
                                helper = new AdHelper(App.Log,
                                    activeDomainObtainCredential.Server,
                                    activeDomainObtainCredential.Credential.UserName,
                                    activeDomainObtainCredential.Credential.SecurePassword);
                                helper.TrustedDomainSearchEnabled = true;
                                helper.GetCredentialsForServerDelegate = Settings.GetCredentialsForDomain;
                                helper.GetActiveCredentialsDelegate = Settings.GetActiveCredentials;
                                App.Log.Debug(_logContext, "AdHelper working as IP='{0}', Username='{1}, TrustedDomainSearchEnabled='{2}'.",
                                    activeDomainObtainCredential.Server, activeDomainObtainCredential.Credential.UserName, helper.TrustedDomainSearchEnabled.ToString());
                                PermissionDiagnostics.Instance.WriteCustomMessage("Analysis of user " + userName + ", sid " + sid);

                                if (!_processingStatus.CancellationPending)
                                {
                                    SecurityItemControl.SetProgressMessage(svResults, string.Empty);
                                    SecurityItemControl.SetProgressMessage(svResults, "Reading NTFS rights");
                                }
                                // Get the FileOrFolder Item:
                                FileOrFolderRights ntfsRights = null;
                                // Reading the NTFS rights of the path: each failure type gets its
                                // own progress text, is logged and adds one to totalErrors, and
                                // ntfsRights stays null so the calculation below is skipped.
                                try
                                {
                                    if (!_processingStatus.CancellationPending)
                                    {
                                        ntfsRights = new FileOrFolderRights(App.Log, path, helper);
                                    }
                                }
                                catch (UnauthorizedAccessException uae)
                                {
                                    SecurityItemControl.SetProgressMessage(svResults, "Failed to read NTFS permissions.");
                                    SecurityItemControl.SetProgressMessage(svResults, "Active Domain Administrator must have access to the share location in order to read its permissions.");
                                    SecurityItemControl.SetProgressMessage(svResults, "Active domain admin is '" + activeDomainObtainCredential.Credential.Domain + @"\" + activeDomainObtainCredential.Credential.UserName + "'. Is that the correct domain admin for the target machine?");
                                    App.Log.Error(_logContext, uae);
                                    totalErrors++;
                                }
                                catch (DirectoryNotFoundException de)
                                {
                                    SecurityItemControl.SetProgressMessage(svResults, "Failed to read NTFS permissions.");
                                    SecurityItemControl.SetProgressMessage(svResults, "Path does not exist on the target machine or the active domain admin does not have rights to it.");
                                    SecurityItemControl.SetProgressMessage(svResults, @"Active domain admin '" + activeDomainObtainCredential.Credential.Domain + @"\" + activeDomainObtainCredential.Credential.UserName + @"' does not have sufficient rights to access the share location to read its permissions.");
                                    App.Log.Error(_logContext, de);
                                    totalErrors++;
                                }
                                catch (InvalidOperationException ioe)
                                {
                                    // happens largely when the target machine is not accessible.
                                    SecurityItemControl.SetProgressMessage(svResults, @"Failed to read NTFS permissions: Failed to contact the target machine.");
                                    App.Log.Error(_logContext, ioe);
                                    totalErrors++;
                                }
                                catch (Exception ex)
                                {
                                    SecurityItemControl.SetProgressMessage(svResults, "Failed to read NTFS permissions: " + ex.Message);
                                    App.Log.Error(_logContext, ex);
                                    totalErrors++;
                                }

                                // The NTFS calculation resolves the user's effective file rights
                                // by SID and receives the shared status object; its search errors
                                // are shown one per line, skipping only the unresolved Everyone
                                // SID, and only error-level ones are counted.
                                var searchErrors = new List<SearchError>();
                                try
                                {
                                    if (ntfsRights != null)
                                    {
                                        SecurityItemControl.SetProgressMessage(svResults, string.Empty);
                                        SecurityItemControl.SetProgressMessage(svResults, "Calculating NTFS permissions");
                                        if (!_processingStatus.CancellationPending)
                                        {
                                            ntfsSecurityItem = ntfsRights.GetFileSecurityItemForIdentity2(sid.ToString(), _processingStatus, out searchErrors);
                                        }
                                        if (searchErrors != null && searchErrors.Count > 0)
                                        {
                                            foreach (var error in searchErrors)
                                            {
                                                // Every security principal resolved has IdentityReference.EveryOne "S-1-1-0"
                                                // avoid warning about that, because everyone is always the case.
                                                if (error.ErrorType == SearchErrorType.ObjectSidNotFound &&
                                                    error.Sid == new SecurityIdentifier("S-1-1-0"))
                                                {
                                                    continue;
                                                }
                                                SecurityItemControl.SetProgressMessage(svResults, GetMessageForSearchError(error));
                                                if (error.ErrorLevel == SearchErrorLevel.Error)
                                                {
                                                    totalErrors++;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    App.Log.Error(_logContext, "Unexpected error occured when calculating ntfs permissions: " + ex);
                                    SecurityItemControl.SetProgressMessage(svResults, "NTFS permissions calculation failed.");
                                    totalErrors++;
                                }
                                // The NTFS search errors are shown and counted already, so the
                                // list below holds only those of the share calculation.
                                searchErrors = null;
                                if (!_processingStatus.CancellationPending)
                                {
                                    SecurityItemControl.SetProgressMessage(svResults, string.Empty);
                                    SecurityItemControl.SetProgressMessage(svResults, "Reading Share rights");
                                }
                                // Share rights are read under a further impersonation with the
                                // same active-controller credential; a missing directory, a
                                // SecurityException (reported as no access to the target's
                                // registry), an authentication failure or any other error each
                                // adds one error and leaves shareRights null.
                                try
                                {
                                    if (!_processingStatus.CancellationPending)
                                    {
                                        App.Log.Debug(_logContext, "Impersonating for GetShareRights Domain='{0}' and username='{1}'.", 
                                            activeServerCredentials.Credential.Domain, activeServerCredentials.Credential.UserName);
                                        using (var impShareRights = new Impersonator(activeServerCredentials.Credential))
                                        {
                                            shareRights = ShareRights.GetShareRights(App.Log, path, helper);
                                        }
                                    }
                                }
                                catch (DirectoryNotFoundException de)
                                {
                                    App.Log.Error(_logContext, de);
                                    SecurityItemControl.SetProgressMessage(svResults, "Failed to read Share permissions. Directory does not exist.");
                                    totalErrors++;
                                }
                                catch (SecurityException secu)
                                {
                                    App.Log.Error(_logContext, secu);
                                    SecurityItemControl.SetProgressMessage(svResults, "Failed to read Share permissions.");
                                    SecurityItemControl.SetProgressMessage(svResults, @"Active domain admin '" + activeDomainObtainCredential.Credential.Domain + @"\" + activeDomainObtainCredential.Credential.UserName + "' is not granted access to read target's registry.");
                                    totalErrors++;
                                }
                                catch (System.Security.Authentication.AuthenticationException ae)
                                {
                                    App.Log.Error(_logContext, ae);
                                    SecurityItemControl.SetProgressMessage(svResults, "Failed to read Share permissions. User is not allowed to read the ACLs.");
                                    totalErrors++;
                                }
                                catch (Exception ex)
                                {
                                    App.Log.Error(_logContext, ex);
                                    SecurityItemControl.SetProgressMessage(svResults, "Failed to read Share permissions: " + ex.Message);
                                    totalErrors++;
                                }

                                // The share calculation runs only when share rights were read,
                                // again impersonated, and fills searchErrors for the loop below;
                                // when it is skipped, searchErrors stays null and the loop does
                                // nothing.
                                if (shareRights != null)
                                {
                                    try
                                    {
                                        SecurityItemControl.SetProgressMessage(svResults, string.Empty);
                                        SecurityItemControl.SetProgressMessage(svResults, @"Calculating Share permissions");
                                        if (!_processingStatus.CancellationPending)
                                        {
                                            App.Log.Debug(_logContext, "Impersonating for shareRights.GetSecurityItemForIdentity2 Domain='{0}' and username='{1}'.",
                                                activeServerCredentials.Credential.Domain, activeServerCredentials.Credential.UserName);
                                            using (var impShareSecItem = new Impersonator(activeServerCredentials.Credential))
                                            {
                                                shareSecItem = shareRights.GetSecurityItemForIdentity2(App.Log, sid.ToString(), _processingStatus, out searchErrors);
                                            }
                                        }
                                    }
                                    catch (AuthenticationException ae)
                                    {
                                        SecurityItemControl.SetProgressMessage(svResults, @"Could not read Share rights: Authentication failed.");
                                        App.Log.Error(_logContext, @"Could not read Share rights: Authentication failed." + ae);
                                        totalErrors++;
                                    }
                                    catch (Exception ex)
                                    {
                                        SecurityItemControl.SetProgressMessage(svResults, @"Could not read Share rights: " + ex.Message);
                                        App.Log.Error(_logContext, @"Could not read Share rights: Unexpected error:" + ex);
                                        totalErrors++;
                                    }
                                }
                                if (searchErrors != null && searchErrors.Count > 0)
                                {
                                    foreach (var error in searchErrors)
                                    {
                                        // Every security principal resolved has IdentityReference.EveryOne "S-1-1-0"
                                        // avoid warning about that, because everyone is always the case.
                                        if (error.ErrorType == SearchErrorType.ObjectSidNotFound &&
                                            error.Sid == new SecurityIdentifier("S-1-1-0"))
                                        {
                                            continue;
                                        }
                                        SecurityItemControl.SetProgressMessage(svResults, GetMessageForSearchError(error));
                                        if (error.ErrorLevel == SearchErrorLevel.Error)
                                        {
                                            totalErrors++;
                                        }
                                    }
                                }
                                // "No results." appears only when neither item exists and the run
                                // was not cancelled. The merged item is built only when both
                                // exist; with just one of them, calculated stays null and the
                                // single item is passed on by itself.
                                if (!_processingStatus.CancellationPending && shareSecItem == null && ntfsSecurityItem == null)
                                {
                                    SecurityItemControl.SetProgressMessage(svResults, string.Empty);
                                    SecurityItemControl.SetProgressMessage(svResults, @"No results.");
                                    if (App.Log != null)
                                    {
                                        App.Log.Debug(_logContext, @"No results.");
                                    }
                                }
                                else
                                {
                                    if (!_processingStatus.CancellationPending)
                                    {
                                        SecurityItemControl.SetProgressMessage(svResults, string.Empty);
                                        SecurityItemControl.SetProgressMessage(svResults, @"Merging results");
                                    }
                                    if (!_processingStatus.CancellationPending)
                                    {
                                        if (ntfsSecurityItem != null && shareSecItem != null)
                                        {
                                            calculated = SecurityItemBase.Calculate(ntfsSecurityItem, shareSecItem);
                                        }
                                    }
                                    if (!_processingStatus.CancellationPending)
                                    {
                                        // Diagnostics receive the two items and the merge, then
                                        // the recorded relationships, followed by blank lines.
                                        PermissionDiagnostics.Instance.WriteSecurityItems(ntfsSecurityItem, shareSecItem, calculated);
                                        PermissionDiagnostics.Instance.WriteRecordedRelationships();
                                        PermissionDiagnostics.Instance.WriteCustomMessage("\r\n\r\n"); // Two extra blank lines to set this log apart in case it's combined.
                                    }
                                }
                            }
                        } // End impersonation
                    }
                    else
                    {
                        // Also reached when the active-controller credential was not captured at
                        // click time.
                        SecurityItemControl.SetProgressMessage(svResults, "User " + userName + " not found.");
                    }

                    App.Log.Flush();

                    // The results control is filled on its own dispatcher with whatever items
                    // exist; any of the three may be null.
                    if (!_processingStatus.CancellationPending)
                    {
                        SecurityItemControl.SetProgressMessage(svResults, string.Empty);
                        SecurityItemControl.SetProgressMessage(svResults, @"Finished.");

                        SecurityItemControl.Dispatcher.Invoke(
                                new Action(() =>
                                {
                                    SecurityItemControl.DisplaySecurityItem(ntfsSecurityItem, shareSecItem, calculated);
                                }
                            )
                        );
                    }

                    // This runs only if the control shows the results at this point.
                    // _analysisErrorOccurred lets a later click on the link bring the error text
                    // back.
                    if (ReviewProgressLogLabel != null &&
                        SecurityItemControl.DisplayMode == SecurityItemControl.SecurityItemControlDisplayMode.DisplayResults)
                    {
                        // The link and its note are set on the UI thread: the view scrolls to the
                        // top, and the note is red text when errors were counted or hidden
                        // otherwise.
                        ReviewProgressLogLabel.Dispatcher.Invoke(new Action(() =>
                        {
                            svResults.ScrollToHome();
                            ReviewProgressLogLabel.Visibility = Visibility.Visible;
                            ReviewProgressLogText.Text = "Review Progress Log";
                            if (totalErrors > 0)
                            {
                                _analysisErrorOccurred = true;
                                SetReviewProgressLogContent(_errorLinkMessage);
                            }
                            else
                            {
                                SetReviewProgressLogContent(string.Empty);
                            }
                        }));
                    }
                    // The membership cache is dropped after any counted error or a cancellation,
                    // so a later run does not reuse it.
                    if (totalErrors > 0 || _processingStatus.CancellationPending)
                    {
                        AccessRightsBase.CleanupMembershipCache();
                        App.Log.Debug(_logContext, "Membership cache deleted.");
                    }

                    // Clearing CancellationPending here, before Processing is set false below,
                    // returns the shared status to idle for the next click.
                    if (_processingStatus.CancellationPending)
                    {
                        SecurityItemControl.SetProgressMessage(svResults, @"Analysis is cancelled.");
                        App.Log.Error(_logContext, @"Analysis is cancelled.");
                        _processingStatus.CancellationPending = false;
                    }
                    if (Dispatcher != null)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.SetState(false);
                        }));
                    }
                    _processingStatus.Processing = false;


                }
                catch (DirectoryServicesCOMException ex)
                {
                    // Directory errors and any other exception end the run the same way: progress
                    // message, log entry, status reset, controls idle and the membership cache
                    // dropped.
                    SecurityItemControl.SetProgressMessage(svResults, @"An error occured while contacting AD controller: " + ex.Message);
                    App.Log.Error(_logContext, @"Error: " + ex);

                    _processingStatus.Processing = false;
                    _processingStatus.CancellationPending = false;
                    if (Dispatcher != null)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.SetState(false);
                        }));
                    }
					
					// Delete membership cache
					AccessRightsBase.CleanupMembershipCache();
                    App.Log.Debug(_logContext, "Membership cache deleted.");

                }
                catch (Exception ex)
                {
                    SecurityItemControl.SetProgressMessage(svResults, @"Unexpected error: " + ex.Message);
                    App.Log.Error(_logContext, @"Unexpected exception: " + ex);

                    _processingStatus.Processing = false;
                    _processingStatus.CancellationPending = false;
                    if (Dispatcher != null)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
							SetState(false);
                        }));
                    }
					
					// Delete membership cache
					AccessRightsBase.CleanupMembershipCache();
                    App.Log.Debug(_logContext, "Membership cache deleted.");
                }
                finally
                {
                    // Runs on every exit, the early return included: disposes the helper held
                    // last, then each first-search result that implements IDisposable (a using
                    // over a null reference does nothing for the others), and flushes the log.
                    if (helper != null)
                    {
                        helper.Dispose();
                    }
                    foreach (var men in resultsFromFirstAttempt)
                    {
                        using (men as IDisposable)
                        {
                            // Tell the using block to clean up whatever men is in disposing.
                        }
                    }
                    App.Log.Flush();
                }
                #endregion
            }
                );
            // Only a fresh start launches the worker, as a background thread so it does not keep
            // the process alive on exit, in a single-threaded apartment; on the cancel click
            // nothing is started and the running worker picks up the flag.
            if (!_processingStatus.CancellationPending)
            {
                _analysisThread.IsBackground = true;
                _analysisThread.SetApartmentState(ApartmentState.STA);
                _analysisThread.Start();
            }
            else
            {
                _analysisThread = null;
            }
        }

        private void _processingStatus_ProgressUpdated(object sender, ProcessingStatus.ProgressEventArgs e)
        {
            // Progress text raised by the analysis is passed to the results control when the
            // control exists.
            if (SecurityItemControl != null)
            {
                SecurityItemControl.SetProgressMessage(svResults, e.ProgressMessage);
            }
        }

        private void SetReviewProgressLogContent(string error)
        {
            // Empty or whitespace-only text hides the note and clears the link background; any
            // other text is shown on a dark red background of RGB 96,0,0.
            error = error.Trim();
            this.ReviewProgressLogErrorsText.Text = error;

            if (string.IsNullOrEmpty(error))
            {
                ReviewProgressLogErrorsText.Visibility = Visibility.Hidden;
                spResultLogLink.Background = System.Windows.Media.Brushes.Transparent;
            }
            else
            {
                spResultLogLink.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(96, 0, 0));
                ReviewProgressLogErrorsText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Turns one search error into a progress line: search exceptions and untrusted domains get
        /// a prefix, an unresolved SID is appended to its message (nothing appended when Sid is
        /// null), and any other type falls back to the error's ToString.
        /// </summary>
        private static string GetMessageForSearchError(SearchError error)
        {
            string message;
            switch (error.ErrorType)
            {
                case SearchErrorType.SearchException:
                    message = "Unexpected error :" + error.ErrorMessage;
                    break;
                case SearchErrorType.ObjectSidNotFound:
                    message = error.ErrorMessage + " " + error.Sid?.ToString();
                    break;
                case SearchErrorType.UntrustedDomain:
                    message = @"Warning, some information outside the active domain was unreachable: " + error.ErrorMessage;
                    break;
                default:
                    message = error.ToString();
                    break;
            }

            return message;
        }

        private bool ValidatePath(string path)
        {
            // Checks the trimmed path text in order: not empty, no invalid path characters, a root
            // after GetFullPath, a directory or file part, and last a UNC form. Each failure shows
            // a message box and returns false; an exception from any step, such as GetFullPath
            // rejecting the text, gives the generic "Path is not valid." box.
            App.Log.Debug(_logContext, "Validating path");
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    App.Log.Error(_logContext, "Path is empty");
                    MessageBox.Show("Path is not specified.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                if (path.IndexOfAny(Path.GetInvalidPathChars()) != -1)
                {
                    App.Log.Error(_logContext, "Cannot get path root");
                    MessageBox.Show("Path contains invalid characters.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                var realPath = Path.GetFullPath(path);

                if (string.IsNullOrEmpty(Path.GetPathRoot(realPath)))
                {
                    App.Log.Error(_logContext, "Cannot get path root");
                    MessageBox.Show("Path is not valid.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                if (string.IsNullOrEmpty(Path.GetDirectoryName(realPath)) && string.IsNullOrEmpty(Path.GetFileName(realPath)))
                {
                    App.Log.Error(_logContext, "Path does not specify directory or file");
                    MessageBox.Show("Path is not valid.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // Needs two backslashes, at least one character, another backslash and at least
                // one more: \\srv\share and \\srv\share\a.txt pass, while a drive path such as
                // C:\data\a.txt fails here.
                if (!Regex.IsMatch(realPath, @"\\\\.+\\.+"))
                {
                    App.Log.Error(_logContext, "Path does not match regex");
                    MessageBox.Show("Path is not valid.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Path is not valid.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            App.Log.Debug(_logContext, "Path is valid.");
            return true;
        }

        private void txtFileFolder_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Draws the untouched placeholder in gray and any other text in WhiteSmoke; the brush
            // is assigned only when it changes.
            var color = System.Windows.Media.Brushes.WhiteSmoke;
            if (txtFileFolder.Text.Trim() == _defaultPath)
            {
                color = System.Windows.Media.Brushes.Gray;
            }
            if (this.txtFileFolder.Foreground != color)
            {
                txtFileFolder.Foreground = color;
            }
        }

        private void ReviewProgressLogLabel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Toggles the results control between the progress log and the results, with the link
            // text naming the other view; after a run with errors the note is set again on each
            // click, and its text is cleared when switching to the log.
            if (_analysisErrorOccurred)
            {
                SetReviewProgressLogContent(_errorLinkMessage);
            }
            if (SecurityItemControl.DisplayMode == SecurityItemControl.SecurityItemControlDisplayMode.Processing)
            {
                SecurityItemControl.DisplayMode = SecurityItemControl.SecurityItemControlDisplayMode.DisplayResults;
                ReviewProgressLogText.Text = "Review Progress Log";
            }
            else
            {
                SecurityItemControl.DisplayMode = SecurityItemControl.SecurityItemControlDisplayMode.Processing;
                ReviewProgressLogText.Text = "Show Results";
                ReviewProgressLogErrorsText.Text = String.Empty;
            }
        }

        private void txtFileFolder_GotFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder is removed on focus only when the text equals it exactly, so it
            // never mixes with typed text; LostFocus puts it back when the box is left empty or
            // blank.
            if (txtFileFolder.Text == _defaultPath)
            {
                txtFileFolder.Text = string.Empty;
            }
        }

        private void txtFileFolder_LostFocus(object sender, RoutedEventArgs e)
        {
            if (txtFileFolder.Text.Trim().Length <= 0)
            {
                txtFileFolder.Text = _defaultPath;
            }
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the image opens a fixed web page through App.PerformLaunch.
            App.PerformLaunch("http://www.vendor.example/");
        }

        private void txtFileFolder_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter starts an analysis only when the user selector already holds a SID and the
            // path is neither blank nor the placeholder; without a resolved SID, Analyze has to be
            // clicked instead.
            if (e.Key == Key.Return)
            {
                var text = this.txtFileFolder.Text.Trim();
                if (text == _defaultPath)
                {
                    text = string.Empty;
                }
                if (this.userSelector.SID != null &&
                    !string.IsNullOrEmpty(text))
                {
                    this.PerformAnalysis();
                }
            }
        }

        private void tcTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // SelectionChanged is a routed event, so selection changes of controls inside the tabs
            // also arrive here; only tcTabs itself is handled.
            var tabControl = sender as TabControl;
            if (tabControl != null && tabControl.Name == "tcTabs")
            {
                string strippedHeader = string.Empty;
                // The first added TabItem is taken; a StackPanel header is flattened to text from
                // its string Tag, or else from its last TextBlock, and replaced by that text when
                // it is not blank. Example: a panel with an icon and a TextBlock reading "Results"
                // becomes the header "Results", and "results" is marked as viewed.
                var added = GetTabItemFromList(e.AddedItems);
                if (added != null)
                {
                    var headerPanel = added.Header as StackPanel;

                    if (headerPanel != null)
                    {
                        if (headerPanel.Tag != null && headerPanel.Tag is string)
                        {
                            strippedHeader = headerPanel.Tag.ToString();
                        }
                        else
                        {
                            foreach (var child in headerPanel.Children)
                            {
                                var tb = child as TextBlock;
                                if (tb != null)
                                {
                                    strippedHeader = tb.Text;
                                }
                            }
                        }

                        if (strippedHeader.Trim().Length > 0)
                        {
                            added.Header = strippedHeader;
                        }
                    }
                    else
                    {
                        // Headers already flattened on an earlier visit, or set as plain text, are
                        // read with ToString.
                        strippedHeader = added.Header.ToString();
                    }

                    var strippedHeaderForSecurity = strippedHeader.Trim().ToLowerInvariant();
                    if (strippedHeaderForSecurity.Length > 0)
                    {
                        Settings.MarkTabAsViewed(strippedHeaderForSecurity);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the first TabItem in the list, or null for a null list or one without any
        /// TabItem.
        /// </summary>
        private TabItem GetTabItemFromList(System.Collections.IList list)
        {
            if (list == null)
            {
                return null;
            }
            foreach (var ce in list)
            {
                var sel = ce as TabItem;
                if (sel != null)
                {
                    return sel;
                }
            }
            return null;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {

            // Opens the link through App.PerformLaunch; a missing event or URI is ignored.
            if (e != null && e.Uri != null)
            {
                App.PerformLaunch(e.Uri.ToString());
            }
        }
        private void DisableMaximizeButton()
        {
            // Reads the style word from the native handle, clears only the maximize-box bit and
            // writes the rest back unchanged, so the other title-bar buttons keep their state.
            var hwnd = new WindowInteropHelper(this).Handle;

            // Change the window style to not show a maximize button
            var extendedStyle = GetWindowLongPtr(hwnd, GWL_STYLE);
            SetWindowLongPtr(hwnd, GWL_STYLE, extendedStyle & ~WS_MAXIMIZEBOX);
        }

        /// <summary>
        /// Shape of the ad server's JSON reply as read by Client_DownloadStringCompleted:
        /// placements holds placement_1, whose strings give the image address, size and click
        /// target; Json.NET binds these public fields by the names of the JSON keys.
        /// </summary>
        public class Response
        {
            public Placements placements;
            public string Status;
        }

        public class Placements
        {
            public Placement placement_1;
        }

        public class Placement
        {
            public string height;
            public string image_url;
            public string redirect_url;
            public string width;
        }
    }
}
