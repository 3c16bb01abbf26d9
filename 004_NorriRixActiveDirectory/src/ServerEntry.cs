using System.Net;

namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// A domain controller and the credential used for it.
    /// </summary>
    public class ServerEntry
    {
        public ServerEntry(string server, NetworkCredential credential)
        {
            Server = server;
            Credential = credential;
        }

        public string Server { get; }

        public NetworkCredential Credential { get; }

        public bool IsValid => !string.IsNullOrEmpty(Server) && !string.IsNullOrEmpty(Credential?.UserName);

        /// <summary>
        /// Server, domain and user, for the settings log; the password is never part of it.
        /// </summary>
        public override string ToString()
        {
            return "Server: " + Server + ", Domain: " + Credential?.Domain + ", User: " + Credential?.UserName;
        }
    }
}
