using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using NorriRix.ActiveDirectory;

namespace NorriRix.FileRights
{
    public class PermissionDiagnostics
    {
        /// <summary>
        /// Static, so all writers in the process share one lock no matter which instance calls
        /// Write.
        /// </summary>
        private static readonly object _fileLock = new object();
        /// <summary>
        /// _instance is the singleton instance of this class
        /// </summary>
        private static readonly PermissionDiagnostics _instance = new PermissionDiagnostics();
        private bool _enabled;
        private readonly bool _targetFileAvailable;
        private const int FileLockTimeout = 500;

        /// <summary>
        /// Never assigned, so every _log?. call is skipped and log output happens only if something
        /// sets this field.
        /// </summary>
        private static Logging _log = null;
        private static readonly string _logContext = "PermissionDiagnostics";

        /// <summary>
        /// _relationships contains information about relationships between parents
        /// and children for accounts with which the program is working. Each entry contains
        /// a SID identifying account and a list of accounts that this account is included in.
        /// </summary>
        private readonly Dictionary<SecurityIdentifier, List<AccountInfo>> _relationships = new Dictionary<SecurityIdentifier, List<AccountInfo>>();
        /// <summary>
        /// _sidAccountMapping is a companion dictionary to the _relationships
        /// containing mapping between sids and corresponding accounts 
        /// (which normally should be stored elsewhere).
        /// </summary>
        private readonly Dictionary<SecurityIdentifier, AccountInfo> _sidAccountMapping = new Dictionary<SecurityIdentifier, AccountInfo>();

        /// <summary>
        /// Enabled controls whether Permission diagnostics are written at all. As an extra safety feature,
        /// it will turn false if the log file is not specified
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            // Enabled can only become true when the constructor resolved a target file, so setting
            // true on an instance without a path leaves it false.
            set { _enabled = _targetFileAvailable && value; }
        }

        /// <summary>
        /// TargetFile specifies where to write output to. It may contain system
        /// environment placeholders, e.g. %USERPROFILE%
        /// </summary>
        public string TargetFile { get; private set; }

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static PermissionDiagnostics Instance
        {
            get { return _instance; }
        }

        private PermissionDiagnostics()
        {
            var path = System.Configuration.ConfigurationManager.AppSettings["DiagnosticsFile"];
            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    path = Environment.ExpandEnvironmentVariables(path);
                    var targetDir = System.IO.Path.GetDirectoryName(path);
                    // GetDirectoryName returns null for a root path and empty for a bare file
                    // name; CreateDirectory then throws, and the catch leaves diagnostics
                    // disabled.
                    if (!System.IO.Directory.Exists(targetDir))
                    {
                        System.IO.Directory.CreateDirectory(targetDir);
                    }
                    // path was already expanded above; expanding it again changes it only when a
                    // variable's value itself contains %...% placeholders.
                    TargetFile = Environment.ExpandEnvironmentVariables(path);
                    _targetFileAvailable = true;
                }
                else
                {
                    _targetFileAvailable = false;
                    _log?.Warning(_logContext, "PermissionDiagnostics enabled but target file is not specified.");
                }
            }
            catch (Exception e)
            {
                _targetFileAvailable = false;
                _log?.Error(_logContext, "Failed to initialize PermissionDiagnostics. " + e);
            }
            // Runs even when a target file was not resolved; Write then opens a null path, the
            // exception is caught inside Write, and construction still succeeds. It also runs
            // while Enabled is still false, so this header line is the only output that skips the
            // Enabled check.
            Write("-------------------------------------------------------\r\n" + DateTime.Now + "\r\n");
        }

        /// <summary>
        /// WriteCustomMessage allows a client of this code to easily write
        /// any message to the diagnostics
        /// </summary>
        /// <param name="message">message to write to the diagnostics</param>
        public void WriteCustomMessage(string message)
        {
            if (!Enabled) return;
            Write(message + "\r\n");
        }

        public void WriteSecurityItems(FileSecurityItem ntfs, ShareSecurityItem share, SecurityItemBase calc)
        {
            if (!Enabled) return;
            Write(String.Format("SecurityItems (Results):\r\n\r\nNtfs:\r\n{0}\r\nShare:\r\n{1}\r\nCalculated:\r\n{2}\r\n", GetSecurityItemString(ntfs), GetSecurityItemString(share), GetSecurityItemString(calc)));
        }

        private static string GetSecurityItemString(SecurityItemBase securityItem)
        {
            if (securityItem == null)
            {
                return "<null>";
            }
            var result = "Path:" + securityItem.Path + "\r\n";
            result += "Identity:" + securityItem.Identity + "\r\n";
            result += "IsInherited:" + securityItem.IsInherited + "\r\n";
            result += "IsDirect:" + securityItem.IsDirect + "\r\n";
            var fileItem = securityItem as FileSecurityItem;
            var shareItem = securityItem as ShareSecurityItem;
            result += "Permissions:\r\n";
            foreach (var permissionName in GetPermissionNames())
            {
                // Each permission name is turned back into its "Can" method and invoked by
                // reflection; the cast to bool? assumes every public Can method takes no arguments
                // and returns bool?, otherwise Invoke or the cast throws.
                var permissionStatus = (bool?) (typeof (SecurityItemBase).GetMethod("Can" + permissionName, BindingFlags.Public | BindingFlags.Instance).Invoke(securityItem, null));
                result += "  " + permissionName + " " + (permissionStatus.HasValue ? permissionStatus.ToString() : "not specified") + "\r\n";
                if (fileItem != null)
                {
                    foreach (InheritanceInfo info in fileItem.GetInheritanceInfo(permissionName))
                    {
                        result += "    " + permissionName + " " + info + "\r\n";
                    }
                }
                if (shareItem != null)
                {
                    foreach (var info in shareItem.GetInheritanceInfo(permissionName))
                    {
                        result += "    " + info + "\r\n";
                    }
                }
            }
            return result;
        }

        private static List<string> GetPermissionNames()
        {
            // Replace removes every occurrence of "Can", not just the prefix, so a method such as
            // "CanCancel" would give "cel" and the lookup above would fail.
            return typeof (SecurityItemBase).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(method => method.Name.StartsWith("Can"))
                .Select(method => method.Name.Replace("Can", String.Empty)).ToList();
        }

        /// <summary>
        /// WriteRawAcl
        /// </summary>
        /// <param name="path">Item path</param>
        /// <param name="acl">RawAcl to write to the diagnostic file</param>
        public void WriteRawAcl(string path, RawAcl acl)
        {
            if (!Enabled) return;
            var diagnosticsMessage = "\r\nShare ACL: " + path + "\r\n";
            if (acl != null)
            {
                var enumerator = acl.GetEnumerator(); ;
                while (enumerator.MoveNext())
                {
                    var ace = enumerator.Current;
                    var knownAce = ace as KnownAce;
                    if (knownAce != null)
                    {
                        diagnosticsMessage += GetKnownAceString(knownAce) + "\r\n";
                    }
                    else
                    {
                        diagnosticsMessage += GetGenericAceString(ace) + "\r\n";
                    }
                }
            }
            else
            {
                diagnosticsMessage += "RawAcl is null\r\n";
            }
            Write(diagnosticsMessage);
        }

        private string GetKnownAceString(KnownAce ace)
        {
            if (ace == null)
            {
                return "<null>";
            }
            return
                GetFriendlyName(ace.SecurityIdentifier) + " " + ace.SecurityIdentifier + "\r\n" +
                ace.AceType + "\r\n" +
                ace.AccessMask + "\r\n" +
                ((FileSystemRights)ace.AccessMask) + "\r\n";
        }

        private static string GetGenericAceString(GenericAce ace)
        {
            if (ace == null)
            {
                return "<null>";
            }
            return "Generic ACE: " + ace.AceType;
        }

        /// <summary>
        /// WriteNtfsAcl
        /// </summary>
        /// <param name="path">Item path</param>
        /// <param name="acl">AuthorizationRuleSet to write to the diagnostic file</param>
        public void WriteNtfsAcl(string path, AuthorizationRuleCollection acl)
        {
            if (!Enabled) return;
            string diagnosticsMessage = "\r\nNTFS ACL: " + path + "\r\n";
            if (acl != null)
            {
                for (int i = 0; i < acl.Count; i++)
                {
                    // Rules that are not FileSystemAccessRule print as "<null>", so the line count
                    // still matches the rule count.
                    var rule = acl[i] as FileSystemAccessRule;
                    if (rule == null)
                    {
                        diagnosticsMessage += "<null>\r\n";
                    }
                    else
                    {
                        diagnosticsMessage += GetAccessRuleString(rule) + "\r\n";
                    }
                }
            }
            else
            {
                diagnosticsMessage += "ACL is null\r\n";
            }
            Write(diagnosticsMessage);
        }

        /// <summary>
        /// Adds relationship between accounts into collection to be written to permission diagnostics
        /// </summary>
        /// <param name="child">Account at the bottom (child) of the dependency</param>
        /// <param name="parents">Parent accounts a child is included into</param>
        public void RecordRelationships(SecurityIdentifier child, List<AccountInfo> parents)
        {
            if (!Enabled) return;

            // Repeated calls for the same child merge parents and drop duplicates with Distinct,
            // so duplicates are removed only according to the equality AccountInfo defines.
            if (_relationships.ContainsKey(child))
            {
                _relationships[child].AddRange(parents);
                _relationships[child] = _relationships[child].Distinct().ToList();
            }
            else
            {
                // Stores a copy, so a later merge for this child leaves the caller's list as it
                // was.
                _relationships.Add(child, new List<AccountInfo>(parents));
            }

            foreach (var parent in parents)
            {
                // Only parents are mapped; a child SID gets a name only if it was recorded as
                // someone's parent, otherwise it prints with an empty name.
                RecordSidAccountMapping(parent.Sid, parent);
            }
        }
        
        /// <summary>
        /// Writes recorded relationships to the output along with a code for Graphviz Dot
        /// and clears saved relationships
        /// </summary>
        public void WriteRecordedRelationships()
        {
            if (!Enabled) return;

            var result = "\r\nRelationships (child is on top, parents listed below, indented):\r\n";
            foreach (var child in _relationships)
            {
                var name = string.Empty;
                if (_sidAccountMapping.ContainsKey(child.Key))
                {
                    name = _sidAccountMapping[child.Key].AccountName;
                }

                result += name + "(" + child.Key + ")\r\n";
                foreach (var parent in child.Value)
                {
                    result += "    " + parent.AccountName + "(" + parent.Sid + ")\r\n";
                }
            }
            Write(result);
            // Must run before the Clear below, since the Dot output enumerates the same
            // _relationships.
            WriteRecordedRelationshipsDot();
            // Only the relationships are cleared; the SID-to-account map keeps growing for the
            // life of the process.
            _relationships.Clear();
        }

        /// <summary>
        /// Writes list of parents (group memberships) for an account in the form 
        /// easy to feed into Graphviz Dot (discarding duplicates and recursion).
        /// </summary>
        /// <param name="sid">Account identifier</param>
        /// <param name="parents">List of parent accounts that include the first account</param>
        public void WriteParentFlatList(string sid, List<AccountInfo> parents)
        {
            if (!Enabled) return;

            var output = "\r\nParents Flat list for sid " + sid + "\r\n";
            if (parents == null)
            {
                output += "<null>";
            }
            else
            {
                parents.ForEach(info => { output += "  " + info.AccountName + "\r\n"; });
            }
            Write(output);
        }
        
        /// <summary>
        /// WriteRecordedRelationshipsDot writes information on recorded relationships
        /// into Dot format.
        /// See http://www.graphviz.org for Dot utility details. 
        /// See http://stackoverflow.com/questions/1494492/graphviz-how-to-go-from-dot-to-a-graph 
        /// for different options on online interpreters and DotViz utility.
        /// Parentheses are not allowed in Dot label names. See http://www.graphviz.org/content/specifying-node-name-containing-special-characters
        /// Escape character is a backslash symbol, but it doesn't work well for names recorded in diagnostics file (acute accents not recognized). 
        /// At least on dotty.neato.org, removing escape characters works.
        /// </summary>
        private void WriteRecordedRelationshipsDot()
        {
            if (!Enabled) return;

            var result = "\r\nThe following code contains the information on relationships above in the format for Graphviz dot. \r\nUse Graphviz Dot (http://www.graphviz.org), DotVisualizer (http://dotviz.booring.net), or online interpreter http://ashitani.jp/gv/ to get the graph from the string representation below.\r\n";
            result += "\r\ndigraph G\r\n{\r\n";
            foreach (var child in _relationships)
            {
                var name = String.Empty;
                if (_sidAccountMapping.ContainsKey(child.Key))
                {
                    name = _sidAccountMapping[child.Key].AccountName;
                }
                foreach (var parent in child.Value)
                {
                    // Edges point from parent to child, so in the drawn graph group memberships
                    // flow downward into the account. A child with no recorded name still gets a
                    // node labelled only by its SID.
                    result += "\"" + parent.AccountName + "(" + parent.Sid + ")\"->\"" + name + "(" + child.Key + ")\";\r\n";
                }
            }
            result += "}\r\n\r\n";
            // Backslashes and parentheses are stripped from the whole Dot text, labels included,
            // because Dot rejects parentheses in unquoted names and escaped names do not render
            // accented characters. A label such as "Users(S-1-5-32-545)" becomes
            // "UsersS-1-5-32-545".
            result = result.Replace("\\", "");   // remove escape characters
            result = result.Replace("(", "");    // remove parentheses
            result = result.Replace(")", "");    // remove parentheses
            Write(result);
        }

        /// <summary>
        /// RecordSidAccountMapping saves sid-AccountInfo mapping in a companion dictionary to be able to find names
        /// for the sids recorded in the _relationships. RecordRelationships calls this function, it is not supposed to
        /// be called directly.
        /// </summary>
        /// <param name="sid">Security identifier</param>
        /// <param name="account">corresponding account info</param>
        private void RecordSidAccountMapping(SecurityIdentifier sid, AccountInfo account)
        {
            if (sid == null || account == null)
            {
                return;
            }
            // The first account recorded for a SID wins; later entries with the same SID are
            // ignored.
            if (!_sidAccountMapping.ContainsKey(sid))
            {
                _sidAccountMapping.Add(sid, account);
            }
        }

        /// <summary>
        /// GetAccessRuleString constructs a string based on the information in an AccessRule.
        /// </summary>
        /// <param name="rule">AccessRule</param>
        /// <returns>diagnostics string based on rule information</returns>
        private string GetAccessRuleString(FileSystemAccessRule rule)
        {
            if (rule == null)
            {
                return "<null>";
            }
            return
                GetFriendlyName(rule.IdentityReference) + " "  + rule.IdentityReference + "\r\n" + 
                rule.AccessControlType + "\r\n" + 
                rule.FileSystemRights + "\r\n";
        }

        /// <summary>
        /// GetFriendlyName tries to translate the user or group Security IDentifier into a readable name. Logs
        /// an error into the diagnostic log file if it fails.
        /// </summary>
        /// <param name="identity">SID to translate</param>
        /// <returns>String containing full name or an empty string if unsuccessful</returns>
        private string GetFriendlyName(IdentityReference identity)
        {
            var result = String.Empty;
            try
            {
                // Translate may reach a domain controller for domain SIDs, so each ACE line can be
                // slow when name resolution is slow.
                result = ((NTAccount)identity.Translate(typeof(NTAccount))).Value;
            }
            catch (IdentityNotMappedException)
            {
                // 'friendly name' not mapped; e.g. old profile where user was deleted.
            }
            catch (SystemException e)
            {
                // SystemException is caught before Exception, so lookup and network failures are
                // warnings and anything else is logged as an error; in every case the caller
                // receives an empty name.
                _log?.Warning(_logContext, "Failed to translate identity " + identity.Value + ". Error: " + e.Message);
            }
            catch (Exception e)
            {
                _log?.Error(_logContext, "GetFriendlyName failed: " + e);
            }
            return result;
        }

        /// <summary>
        /// Write is the only method that actually writes diagnostics information to the file. It is synchronized
        /// to prevent several instances writing at the same time and not overwriting each other.
        /// </summary>
        /// <param name="message"></param>
        private void Write(string message)
        {
            var lockAcquired = false;
            try
            {
                // Waits at most FileLockTimeout (500 ms) for the shared lock; on timeout the
                // message goes to the warning log instead of the file, so no diagnostics call ever
                // blocks longer than that.
                if (Monitor.TryEnter(_fileLock, FileLockTimeout))
                {
                    lockAcquired = true;
                    // Append mode creates the file if it is missing and opens it for each message,
                    // so the file is closed between writes and other processes can read it
                    // meanwhile.
                    using (var targetFile = new System.IO.FileStream(TargetFile, System.IO.FileMode.Append, System.IO.FileAccess.Write))
                    {
                        using (var writer = new System.IO.StreamWriter(targetFile))
                        {
                            writer.Write(message);
                        }
                    }
                    return;
                }
                _log?.Warning(_logContext, "Failed to write to permission diagnostics.");
                _log?.Warning(_logContext, message);
            }
            catch (Exception e)
            {
                _log?.Error(_logContext, "Write error: " + e);
            }
            finally
            {
                // Exit is called only when TryEnter succeeded, because exiting a monitor that is
                // not held throws SynchronizationLockException.
                if (lockAcquired)
                {
                    Monitor.Exit(_fileLock);
                }
            }
        }
    }
}
