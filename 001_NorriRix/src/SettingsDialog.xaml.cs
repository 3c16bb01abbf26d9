/*
 * Edits the stored domain-controller credentials and the options in a modal window. The
 * constructor copies the current settings into the server list and the controls, marking the entry
 * whose server matches the active one. Add checks the four input fields and appends a server to
 * the list. OK rebuilds the server entries and every option from the controls, saves them, applies
 * the new logging level and closes with a true result. This code writes settings only when OK
 * runs.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Windows;

using NorriRix.ActiveDirectory;
using NorriRix.FileRights;

namespace NorriRix
{
    /// <summary>
    /// The domain controllers with their credentials, and the options. OK stores them; Cancel
    /// drops every change.
    /// </summary>
    public partial class SettingsDialog : Window
    {
        public SettingsDialog()
        {
            InitializeComponent();

            foreach (var entry in Settings.ServerEntries)
            {
                serverList.AddServer(entry, entry.Server == Settings.ActiveDomainCredential);
            }
            chkCaching.IsChecked = Settings.Caching;
            chkEncryptPasswords.IsChecked = Settings.EncryptPasswords;
            chkSoftwareGraphics.IsChecked = Settings.SoftwareGraphicsOverride;
            chkShowAtStart.IsChecked = Settings.ShowWizard;
            chkShowDebugWindow.IsChecked = Settings.ShowDebugWindowOnError;
            nudLoggingLevel.Value = Settings.LoggingLevel;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var server = txtServer.Text.Trim();
            // The text fields are trimmed before the check, so input made only of whitespace is
            // rejected; the password is checked by its length only.
            if (server.Length == 0 || txtDomain.Text.Trim().Length == 0 || txtUserName.Text.Trim().Length == 0 || pwdPassword.SecurePassword.Length == 0)
            {
                MessageBox.Show(this, "Enter the server, domain, user name and password.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The first server added becomes the active one.
            if (!serverList.AddServer(server, txtDomain.Text.Trim(), txtUserName.Text.Trim(), pwdPassword.SecurePassword, !serverList.ServerNames.Any()))
            {
                // A false result from AddServer is reported as a duplicate server, and the inputs
                // stay filled.
                MessageBox.Show(this, "Server \"" + server + "\" is already listed.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            txtServer.Clear();
            txtDomain.Clear();
            txtUserName.Clear();
            pwdPassword.Clear();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Keyed by domain, as Settings.AddServerEntry keys them.
            var servers = new Dictionary<string, ServerEntry>();
            var activeServer = string.Empty;
            foreach (var serverName in serverList.ServerNames)
            {
                var credential = new NetworkCredential(serverList.GetUsernameForServerName(serverName),
                    serverList.GetPasswordForServerName(serverName), serverList.GetDomainForServerName(serverName));
                // Servers in the same domain share a key, so only the last one in the list is
                // saved. Example: dc1 and dc2, both in domain CORP, leave one entry, for dc2.
                servers[credential.Domain] = new ServerEntry(serverName, credential);
                if (serverList.GetActiveForServerName(serverName))
                {
                    activeServer = serverName;
                }
            }

            // If no row is marked active, an empty string is stored.
            Settings.ActiveDomainCredential = activeServer;
            Settings.Caching = chkCaching.IsChecked == true;
            Settings.EncryptPasswords = chkEncryptPasswords.IsChecked == true;
            Settings.SoftwareGraphicsOverride = chkSoftwareGraphics.IsChecked == true;
            Settings.ShowWizard = chkShowAtStart.IsChecked == true;
            Settings.ShowDebugWindowOnError = chkShowDebugWindow.IsChecked == true;
            Settings.LoggingLevel = nudLoggingLevel.Value;
            Settings.SaveSettings(servers);

            // The new level takes effect at once; level 4 (Verbose) also turns on the permission
            // diagnostics.
            Logging.SetTraceLevel((TraceLevel)Settings.LoggingLevel);
            PermissionDiagnostics.Instance.Enabled = Settings.LoggingLevel == (int)TraceLevel.Verbose;
            DialogResult = true;
        }
    }
}
