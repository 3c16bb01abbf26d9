using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using NorriRix.ActiveDirectory;

namespace NorriRix
{
    /// <summary>
    /// The user box. A committed name (Enter, or leaving the box) is looked up in the directory
    /// off the UI thread, as the analysis looks it up; editing the text forgets the SID found.
    /// </summary>
    public partial class UserSelector : UserControl
    {
        private static readonly string _logContext = "UserSelector";

        public UserSelector()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The SID of the user the text names, or null while it is unknown.
        /// </summary>
        public SecurityIdentifier SID { get; private set; }

        /// <summary>
        /// Splits "DOMAIN\name" into the domain (key) and the name (value); without a backslash
        /// the key is empty.
        /// </summary>
        public static KeyValuePair<string, string> GetDomainAndFilter(string userName)
        {
            var index = userName.IndexOf('\\');
            return index < 0
                ? new KeyValuePair<string, string>(string.Empty, userName)
                : new KeyValuePair<string, string>(userName.Substring(0, index), userName.Substring(index + 1));
        }

        private void txtUser_TextChanged(object sender, TextChangedEventArgs e)
        {
            SID = null;
        }

        private void txtUser_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ResolveUser();
            }
        }

        private void txtUser_LostFocus(object sender, RoutedEventArgs e)
        {
            ResolveUser();
        }

        private void ResolveUser()
        {
            var userName = txtUser.Text.Trim();
            if (SID != null || userName.Length == 0)
            {
                return;
            }

            var userDomainPair = GetDomainAndFilter(userName);
            var domainSpecified = userDomainPair.Key != string.Empty;
            var credentials = (domainSpecified ? Settings.GetCredentialsForDomain(userDomainPair.Key) : null)
                ?? Settings.GetCredentialsForDomainController(Settings.ActiveDomainCredential);
            if (credentials == null)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(state =>
            {
                SecurityIdentifier sid = null;
                try
                {
                    using (new Impersonator(credentials.Credential))
                    using (var helper = new AdHelper(App.Log, domainSpecified ? userDomainPair.Key : credentials.Server,
                        credentials.Credential.UserName, credentials.Credential.SecurePassword))
                    {
                        helper.TrustedDomainSearchEnabled = !domainSpecified ||
                            !credentials.Credential.Domain.Equals(userDomainPair.Key, StringComparison.InvariantCultureIgnoreCase);
                        helper.GetCredentialsForServerDelegate = Settings.GetCredentialsForDomain;
                        helper.GetActiveCredentialsDelegate = Settings.GetActiveCredentials;
                        var found = helper.Search<IAdObject>(userDomainPair.Value, SearchQueryPropertyName.DisplayOrAccountName, SearchMatching.Exact, new List<string>(), out _);
                        sid = found.FirstOrDefault()?.SID;
                        foreach (var adObject in found)
                        {
                            adObject.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.Log.Error(_logContext, "Failed to look up user '" + userName + "': " + ex);
                }

                // The text may have changed meanwhile; the SID is kept only for the name looked up.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (txtUser.Text.Trim() == userName)
                    {
                        SID = sid;
                    }
                }));
            });
        }
    }
}
