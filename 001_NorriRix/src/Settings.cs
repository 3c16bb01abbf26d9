/*
 * Keeps the application's persisted settings behind one static facade, loading them lazily from
 * the generated AppSettings object the first time any member calls CheckLoadSettings. LoadSettings
 * turns two stored strings into in-memory maps: the Servers XML becomes _domains, keyed by
 * credential domain, and the pipe-separated TabDates text becomes _tabLastViewed. Property setters
 * and the server-entry methods change only that in-memory state; SaveSettings writes both maps
 * back into AppSettings, calls Save, and then runs LoadSettings again so memory matches what was
 * stored. Passwords go through DPAPI in the current-user scope when EncryptPasswords is set. All
 * shared state is guarded by one reentrant lock.
 */
using System;
using System.Net;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Security;
using System.Linq;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using NorriRix.ActiveDirectory;

namespace NorriRix
{
    /// <summary>
    /// Provides a single interface for the serialized NorriRix settings, including encrypted passwords for AD and 
    /// the list of stored server entries.
    /// 
    /// Uses a lock to make thread-safe.
    /// </summary>
    internal static class Settings
    {        
        #region Private fields

        /// <summary>
        /// Passed as the context argument to every App.Log.Error call in this class.
        /// </summary>
        private static readonly string _logContext = "Settings";
        
        // Used by lock
        private static object _lock = new object();
        /// <summary>
        /// Keys are trimmed and lower-cased tab names. LoadSettings replaces the whole dictionary,
        /// and SaveSettings writes it out as TabDates text.
        /// </summary>
        private static Dictionary<string, DateTime> _tabLastViewed = new Dictionary<string,DateTime>();
        #endregion //Private fields

        #region Public properties

        /// <summary>
        /// Reports whether the settings write passwords in encrypted or plain text.
        /// </summary>
        public static bool EncryptPasswords
        {
            // CheckLoadSettings loads the settings on first use. It takes _lock only while
            // loading, so the read happens after the lock is released.
            get
            {
                CheckLoadSettings();
                return _settings.EncryptPasswords;
            }
            set
            {
                // C# lock is reentrant, so CheckLoadSettings can take _lock again from inside this
                // block without deadlocking.
                lock (_lock)
                {
                    CheckLoadSettings();
                    // Only the in-memory AppSettings changes here. In this class, SaveSettings is
                    // the method that calls _settings.Save().
                    _settings.EncryptPasswords = value;
                }
            }
        }

        /// <summary>
        /// Reports the logging level, from 0 to 5.
        /// </summary>
        public static int LoggingLevel
        {
            get
            {
                CheckLoadSettings();
                return _settings.LoggingLevel;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    // Clamps to the 0..5 range: 7 becomes 5 and -2 becomes 0.
                    int level = Math.Max(value, 0);
                    level = Math.Min(5, level);
                    _settings.LoggingLevel = level;
                }
            }
        }

        /// <summary>
        /// Reports the last saved X location of the program window.
        /// </summary>
        public static int WindowX
        {
            get
            {
                CheckLoadSettings();
                return _settings.WindowX;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.WindowX = value;
                    // Setting either coordinate also turns on RestoreWindowLoc. The class has no
                    // setter that turns it off.
                    _settings.RestoreWindowLoc = true;
                }
            }
        }

        /// <summary>
        /// Reports the last saved Y location of the program window.
        /// </summary>
        public static int WindowY
        {
            get
            {
                CheckLoadSettings();
                return _settings.WindowY;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.WindowY = value;
                    _settings.RestoreWindowLoc = true;
                }
            }
        }

        /// <summary>
        /// Reports if the program restores its window to the last saved location
        /// or if Windows should decide.
        /// </summary>
        public static bool RestoreWindowLoc
        {
            // Read-only here. It is changed only as a side effect of setting WindowX or WindowY.
            get
            {
                CheckLoadSettings();
                return _settings.RestoreWindowLoc;
            }
        }

        /// <summary>
        /// Reports whether or not the UI will use software rendering.
        /// </summary>
        public static bool SoftwareGraphicsOverride
        {
            get
            {
                CheckLoadSettings();
                return _settings.SoftwareGraphicsOverride;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.SoftwareGraphicsOverride = value;
                }
            }
        }

        /// <summary>
        /// Reports the stored path.
        /// </summary>
        public static string Path
        {
            get
            {
                CheckLoadSettings();
                return _settings.Path;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.Path = value;
                }
            }
        }
        
        /// <summary>
        /// Reports whether the debug window is shown if an error occurs.
        /// </summary>
        public static bool ShowDebugWindowOnError
        {
            get
            {
                CheckLoadSettings();
                return _settings.ShowDebugWindowOnError;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.ShowDebugWindowOnError = value;
                }
            }
        }
        
        /// <summary>
        /// Reports the stored user filter.
        /// </summary>
        public static string UserFilter
        {
            get
            {
                CheckLoadSettings();
                return _settings.UserFilter;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.UserFilter = value;
                }
            }
        }
        
        /// <summary>
        /// Reports whether or not the wizard window is shown.
        /// </summary>
        public static bool ShowWizard
        {
            get
            {
                CheckLoadSettings();
                return _settings.ShowWizard;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.ShowWizard = value;
                }
            }
        }

        /// <summary>
        /// Reports whether script errors are hidden.
        /// </summary>
        public static bool HideScriptErrors
        {
            get
            {
                // Read-only here, so the value comes only from the stored AppSettings.
                CheckLoadSettings();
                return _settings.HideScriptErrors;
            }
        }

        public static int ProgressNotificationLevel
        {
            get
            {
                CheckLoadSettings();
                return _settings.ProgressNotificationLevel;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    // Clamps to the 1..3 range: 0 becomes 1 and 9 becomes 3.
                    int val = Math.Max(value, 1);
                    val = Math.Min(3, val);
                    _settings.ProgressNotificationLevel = val;
                }
            }
        }
        
        public static bool Caching
        {
            get
            {
                CheckLoadSettings();
                return _settings.Caching;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.Caching = value;
                }
            }
        }

        /// <summary>
        /// Returns the DateTime that the relevant tab was last viewed per the settings file. 
        /// </summary>
        /// <param name="tabName">Tab name to check</param>
        public static DateTime DateTabLastViewed(string tabName)
        {
            // A tab never viewed returns DateTime.MinValue. A null name is looked up after being
            // replaced with an empty key.
            DateTime ret = DateTime.MinValue;
            
            // Normalizing the key matches how MarkTabAsViewed stores it, so " Users " and "users"
            // find the same entry.
            lock (_lock)
            {
                CheckLoadSettings();

                string key = string.Empty;
                
                if (tabName != null) key = tabName.Trim().ToLowerInvariant();

                if (_tabLastViewed.ContainsKey(key)) ret = _tabLastViewed[key];
            }

            return ret;
        }

        /// <summary>
        /// Marks a given tab as viewed now. 
        /// </summary>
        /// <param name="tabName">Tab name to mark</param>
        public static void MarkTabAsViewed(string tabName)
        {
            lock (_lock)
            {
                CheckLoadSettings();

                // Re-creates the map if it is null, so the indexer assignment below has a
                // dictionary to write to.
                if (_tabLastViewed == null) _tabLastViewed = new Dictionary<string, DateTime>();

                string key = string.Empty;
                
                if (tabName != null) key = tabName.Trim().ToLowerInvariant();

                // Names that are empty or only whitespace are not recorded. The time stored is
                // DateTime.Now, which is local time.
                if (key.Length > 0) _tabLastViewed[key] = DateTime.Now;
            }
        }
        
        public static string ActiveDomainCredential
        {
            get
            {
                CheckLoadSettings();
                return _settings.ActiveDomainCredential;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.ActiveDomainCredential = value;
                }
            }
        }
        
        #endregion //Public properties
        
        #region Server credentials  

        /// <summary>
        /// Get the active domain ServerEntry, if one exists. Null otherwise.
        /// </summary>
        public static ServerEntry GetActiveCredentials()
        {
            // A null or empty active domain gives null without a search. Otherwise the name is
            // matched against both domain and server names.
            if (String.IsNullOrEmpty(Settings.ActiveDomainCredential)) return null;
            return Settings.GetCredentialsForDomain(Settings.ActiveDomainCredential);  
        }

        /// <summary>
        /// Gets the server entry whose domain name or server name matches the given name.
        /// </summary>
        private static ServerEntry GetCredentialsByDomainOrControllerName(string name)
        {
            lock(_lock)
            {
                // A null name becomes empty. It then matches only an entry whose Domain or Server
                // is itself empty, ignoring case.
                if (name == null) name = string.Empty;
                
                // Linear scan that returns the first match in dictionary order. For each entry,
                // the domain is compared before the server name, ignoring case.
                foreach (KeyValuePair<string, ServerEntry> kvp in _domains)
                {
                    if (name.Equals(kvp.Value.Credential.Domain, StringComparison.InvariantCultureIgnoreCase) 
                        || name.Equals(kvp.Value.Server, StringComparison.InvariantCultureIgnoreCase))
                        return kvp.Value;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the server entry matching a domain name.
        /// </summary>
        public static ServerEntry GetCredentialsForDomain(string domainName)
        {
            // Shares one lookup with GetCredentialsForDomainController, so a server name passed
            // here can also match.
            return GetCredentialsByDomainOrControllerName(domainName);
        }

        /// <summary>
        /// Gets the server entry matching a domain controller name.
        /// </summary>
        public static ServerEntry GetCredentialsForDomainController(string domainControllerName)
        {
            // Shares one lookup with GetCredentialsForDomain, so a domain name passed here can
            // also match.
            return GetCredentialsByDomainOrControllerName(domainControllerName);
        }

        /// <summary>
        /// Removes a server entry, if it exists.
        /// </summary>
        public static void RemoveServerEntry(string domainName)
        {
            lock(_lock)
            {
                // Dictionaries built by this class use the default case-sensitive comparer. The
                // key must match the stored domain exactly, unlike the case-insensitive lookup
                // above.
                if (_domains.ContainsKey(domainName))
                {
                    _domains.Remove(domainName);
                }
            }
        }

        /// <summary>
        /// Adds or replaces a server entry, based on domain name.
        /// </summary>
        public static void AddServerEntry(ServerEntry entry)
        {
            lock(_lock)
            {
                // An existing entry with the same domain key is overwritten. Nothing is stored
                // until SaveSettings runs.
                _domains[entry.Credential.Domain] = entry;
            }
        }

        /// <summary>
        /// Returns a *copy* of the list of stored server entries.
        /// </summary>
        public static List<ServerEntry> ServerEntries 
        {
            get
            {
                List<ServerEntry> ret = null;

                lock(_lock)
                {
                    // A new list is built under the lock, so callers can enumerate or change it
                    // while other threads modify _domains.
                    ret = new List<ServerEntry>(_domains.Values);
                }

                return ret;
            }
        }

        #endregion //Server credentials
        
        #region Private methods
        
        /// <summary>
        /// Stays null until CheckLoadSettings creates it. Every property depends on that first
        /// call.
        /// </summary>
        private static Properties.AppSettings _settings;
        /// <summary>
        /// Keyed by each entry's credential domain, both in LoadSettings and in AddServerEntry.
        /// </summary>
        private static Dictionary<string, ServerEntry> _domains = new Dictionary<string, ServerEntry>();

        /// <summary>
        /// Loads the server list settings, if they weren't already loaded.
        /// </summary>
        public static void CheckLoadSettings()
        {
            lock (_lock)
            {
                // The null check runs inside the lock, so concurrent first calls create and load
                // the settings only once.
                if (_settings == null)
                {
                    _settings = new NorriRix.Properties.AppSettings();
                    // Reload runs before LoadSettings parses Servers and TabDates, so the parsed
                    // maps come from the reloaded values.
                    _settings.Reload();
                    LoadSettings();
                }
            }
        }
        
        const string REG_VAL_NAME = "ValteMex Permissions Analyzer";

        /// <summary>
        /// Loads all settings from the app settings into variables for use.
        /// </summary>
        private static void LoadSettings() 
        {
            lock (_lock)
            {
                Dictionary<string, ServerEntry> entries = new Dictionary<string, ServerEntry>();

                try
                {
                    // Servers must be XML whose root holds a ServerEntries element. A null or
                    // malformed string throws and is handled by the catch below.
                    var root = XDocument.Parse(_settings.Servers).Root;
                    var serverRoot = root.Element("ServerEntries");
                            
                    if (serverRoot != null)
                    {
                        // Elements without a serverName attribute are dropped. Among elements with
                        // the same raw serverName, only the first is kept; "dc1" and "DC1" count
                        // as different.
                        foreach (var entryNode in serverRoot
                            .Elements("ServerEntry")
                            .Where(x => x.Attribute("serverName") != null)
                            .GroupBy(x => x.Attribute("serverName").Value)
                            .Select(x => x.First()))
                        {
                            string svrName = string.Empty;
                            NetworkCredential creds = new NetworkCredential();
                            
                            if (entryNode.HasAttributes)
                            {
                                foreach (var a in entryNode.Attributes())
                                {
                                    // Attribute names match case-insensitively and values are
                                    // trimmed. Unknown attributes are ignored.
                                    if (a.Name.ToString().ToLower() == "servername")
                                        svrName = a.Value.Trim();
                                    else if (a.Name.ToString().ToLower() == "domain")
                                        creds.Domain = a.Value.Trim();
                                    else if (a.Name.ToString().ToLower() == "username")
                                        creds.UserName = a.Value.Trim();
                                    else if (a.Name.ToString().ToLower() == "password")
                                        creds.Password = a.Value.Trim();
                                }
                            }

                            // A serverName that is only whitespace trims to empty, so that element
                            // produces no entry.
                            if (!String.IsNullOrEmpty(svrName))
                            {
                                // With encryption on, creds.Password holds the base64 blob read
                                // from the attribute. Assigning SecurePassword replaces it with
                                // the decrypted value, or with an empty one if decryption fails.
                                if (_settings.EncryptPasswords)
                                {
                                    creds.SecurePassword = DecryptData(creds.Password);
                                }

                                ServerEntry entry = new ServerEntry(svrName, creds);
                                // Entries are keyed by domain, so two servers that share a domain
                                // leave only the later one. Elements without a domain attribute
                                // share the key of the credential's default Domain value.
                                entries[creds.Domain] = entry;
                            }
                        } //foreach (var entryNode
                    } //if (serverRoot != null
                    
                    // The map is built in a local and swapped in at the end. On any exception the
                    // catch installs an empty map instead, dropping all entries.
                    _domains = entries;
                }
                catch (Exception e)
                {          
                    App.Log.Error(_logContext, (object)e);
                    _domains = new Dictionary<string, ServerEntry>();
                }

                // Now the dates...
                try
                {
                    // A null TabDates leaves the current _tabLastViewed as it is.
                    if (_settings.TabDates != null)
                    {
                        Dictionary<string, DateTime> dates = new Dictionary<string, DateTime>();

                        // The format is "name=date" pairs joined by '|', so "a=x|b=y" gives keys
                        // "a" and "b". An empty string splits into one empty pair, which stores an
                        // empty key with DateTime.MinValue.
                        foreach (string dt in _settings.TabDates.Trim().Split(new char[] { '|' }))
                        {
                            string[] p = dt.Trim().Split(new char[] { '=' });
                            string key = string.Empty;
                            string val = string.Empty;

                            if ((p.Length > 0) && (p[0] != null)) key = p[0].Trim().ToLowerInvariant();
                            // Only the text between the first and second '=' is used as the date.
                            // A pair without '=' keeps an empty value.
                            if ((p.Length > 1) && (p[1] != null)) val = p[1].Trim().ToLowerInvariant();

                            DateTime dtVal = DateTime.MinValue;
                            // A failed parse leaves DateTime.MinValue. Parsing uses the current
                            // culture, the same culture SaveSettings uses to format the dates.
                            DateTime.TryParse(val, out dtVal);

                            // When a key repeats, the later pair wins.
                            dates[key] = dtVal;
                        }

                        _tabLastViewed = dates;
                    }
                }
                catch (Exception e)
                {
                    App.Log.Error(_logContext, (object)e);
                    _tabLastViewed = new Dictionary<string, DateTime>();
                }
            }
        }

        /// <summary>
        /// Saves in-memory variables to the serialized settings.
        /// </summary>
        public static void SaveSettings(Dictionary<string, ServerEntry> servers) 
        {
            lock (_lock)
            {
                // The caller's dictionary replaces _domains. The LoadSettings call at the end of
                // SaveSettings then replaces it again with a freshly parsed one.
                _domains = servers;
                SaveSettings();
            }
        }

        /// <summary>
        /// Saves in-memory variables to the serialized settings.
        /// </summary>
        public static void SaveSettings() 
        {
            lock (_lock)
            {
                // The Select is deferred and runs when secNode.Add enumerates it, still inside the
                // lock. A failed encryption writes an empty password attribute.
                var entryElements = _domains
                    .Select(svrName => new XElement("ServerEntry",
                            new XAttribute("serverName", svrName.Value.Server),
                            new XAttribute("domain", svrName.Value.Credential.Domain),
                            new XAttribute("username", svrName.Value.Credential.UserName),
                            new XAttribute("password", _settings.EncryptPasswords ?
                                EncryptData(svrName.Value.Credential.SecurePassword)
                                : svrName.Value.Credential.Password)
                        ));

                // Produces Settings/ServerEntries/ServerEntry, the shape LoadSettings reads back
                // through Root.Element("ServerEntries").
                XElement root = new XElement("Settings");
                XElement secNode = new XElement("ServerEntries");

                secNode.Add(entryElements);
                root.Add(secNode);
            
                _settings.Servers = root.ToString(SaveOptions.None);

                // Now tab dates...
                if (_tabLastViewed != null)
                {
                    string val = string.Empty;

                    foreach (KeyValuePair<string, DateTime> kvp in _tabLastViewed)
                    {
                        // Each pair is appended with a trailing '|'. Dates are formatted with
                        // DateTime.ToString in the current culture.
                        val = val + kvp.Key.Trim().ToLowerInvariant() + "=" + kvp.Value.ToString() + "|";
                    }

                    // Drops the trailing separator. An empty map gives an empty string, which
                    // LoadSettings turns into one empty-keyed entry.
                    if (val.EndsWith("|")) val = val.TrimEnd(new char[] { '|' });

                    _settings.TabDates = val;
                }

                // Save writes the AppSettings values, including property changes made through the
                // setters above.
                _settings.Save();
                // Re-parsing makes memory match the saved form. Entries with an empty server name
                // disappear, and encrypted passwords are decrypted again.
                LoadSettings();
            }
        }
        
        /// <summary>
        /// Creates a secure encrypted string from a secure string.
        /// </summary>
        private static string EncryptData(SecureString data)
        {
            string ret = string.Empty;
            
            try
            {
                // Unwraps the SecureString through NetworkCredential, encodes it as UTF-8,
                // protects it with DPAPI for the current Windows user without extra entropy, and
                // base64-encodes the result. Only the same user can decrypt it.
                ret = Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(new NetworkCredential(string.Empty, data).Password), null, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException cx)
            {
                App.Log.Error(_logContext, "Failed to encrypt password. Please make sure the registry key \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders\" contains valid value AppData.", cx);
            }
            catch { }

            // Returns an empty string if encryption throws.
            return ret;
        }

        /// <summary>
        /// Recovers a SecureString from an encrypted data blob.
        /// </summary>
        private static SecureString DecryptData(string data)
        {
            // Starts empty, so invalid base64 or a blob this user cannot unprotect yields an empty
            // password rather than an exception.
            SecureString ret = new SecureString();
            
            try
            {
                var temp = ProtectedData.Unprotect(Convert.FromBase64String(data), null, DataProtectionScope.CurrentUser);
                // Reverses EncryptData: the DPAPI plaintext is decoded as UTF-8 and wrapped back
                // into a SecureString through NetworkCredential.
                ret = new System.Net.NetworkCredential(string.Empty, System.Text.Encoding.UTF8.GetString(temp)).SecurePassword;
            }
            catch (Exception e)
            {
                App.Log.Error(_logContext, e);
            }

            return ret;
            
        }
        #endregion //Private methods
    }
}
