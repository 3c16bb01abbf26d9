using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;

using NorriRix.ActiveDirectory;

namespace NorriRix.FileRights
{
    /// <summary>
    /// NTFS rights of one directory or file, built from its explicit and inherited access rules.
    /// A SID may have several rules (allow and deny, explicit and inherited), so all are kept.
    /// </summary>
    public class FileOrFolderRights : AccessRightsBase
    {
        private readonly Dictionary<string, List<FileSecurityItem>> _accessControlList = new Dictionary<string, List<FileSecurityItem>>();

        private readonly Logging _log;

        private static readonly string _logContext = "FileOrFolderRights";

        /// <exception cref="DirectoryNotFoundException">The path is neither a directory nor a file.</exception>
        /// <exception cref="UnauthorizedAccessException">The access rules may not be read.</exception>
        public FileOrFolderRights(Logging log, string path, IActiveDirectoryHelper adHelper)
        {
            log?.Debug(_logContext, "Creating instance for path '{0}'", path);
            _log = log;
            AdHelper = adHelper;

            FileSystemSecurity security;
            if (Directory.Exists(path))
            {
                security = Directory.GetAccessControl(path);
            }
            else if (File.Exists(path))
            {
                security = File.GetAccessControl(path);
            }
            else
            {
                throw new DirectoryNotFoundException("Path '" + path + "' was not found.");
            }

            var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            PermissionDiagnostics.Instance.WriteNtfsAcl(path, rules);
            foreach (FileSystemAccessRule rule in rules)
            {
                var sid = rule.IdentityReference.Value;
                if (!_accessControlList.ContainsKey(sid))
                {
                    _accessControlList.Add(sid, new List<FileSecurityItem>());
                }
                _accessControlList[sid].Add(new FileSecurityItem(rule, path) { IsDirect = true });
            }

            // Local groups are read on the file server, by IP when its name resolves.
            var machineName = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)[0];
            var ip = IPAddress.TryParse(machineName, out var address) ? address : DnsHelper.GetIpAddressForMachineName(machineName);
            MachineName = ip != null ? ip.ToString() : machineName;
        }

        /// <summary>
        /// Merges the rules that name the account or one of its parent groups. Returns null if
        /// cancelled, and an empty item when no rule matches.
        /// </summary>
        public FileSecurityItem GetFileSecurityItemForIdentity2(string sid, ProcessingStatus status, out List<SearchError> allSearchErrors)
        {
            _log?.Debug(_logContext, "FileOrFolderRights.GetFileSecurityItemForIdentity2 " + sid);

            allSearchErrors = new List<SearchError>();
            var ai = new AccountInfo { Sid = new SecurityIdentifier(sid) };
            ai.TrySetAccountName(_log);
            var idList = GetAllParents2(_log, ai, status, allSearchErrors);
            if (status.CancellationPending)
            {
                _log?.Debug(_logContext, "Cancelled.");
                return null;
            }
            PermissionDiagnostics.Instance.WriteParentFlatList(sid, idList);

            var effective = new List<FileSecurityItem>();
            foreach (var entry in _accessControlList)
            {
                var entryIdentity = new SecurityIdentifier(entry.Key);
                if (entryIdentity == ai.Sid || idList.Exists(parent => parent.Sid == entryIdentity))
                {
                    effective.AddRange(entry.Value);
                }

                if (status.CancellationPending)
                {
                    _log?.Debug(_logContext, "Cancelled.");
                    return null;
                }
            }

            var mergedEntry = new FileSecurityItem();
            foreach (var item in effective)
            {
                mergedEntry.ParentMerge(_log, item);
                if (item.Identity.Sid == ai.Sid)
                {
                    mergedEntry.IsDirect = true;
                }
            }
            mergedEntry.IsInherited = effective.Any(item => item.Identity.Sid != ai.Sid);

            _log?.Debug(_logContext, "Returning FileSecurityItem " + mergedEntry);
            return mergedEntry;
        }
    }
}
