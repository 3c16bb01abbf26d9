using System.ComponentModel;
using System.Security;
using System.Windows;

namespace NorriRix.ServerListControl
{
    /// <summary>
    /// One row of the server list. A DependencyObject, as the list marks its first and last rows
    /// with attached properties.
    /// </summary>
    public class ServerData : DependencyObject, ISupportInitialize
    {
        public bool ActiveServer { get; set; }

        public string ServerName { get; set; }

        public string Username { get; set; }

        public SecureString Password { get; set; }

        public string Domain { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
