/*
 * Finds which local groups of one machine directly contain a SID. On first use it lists every
 * group through the WinNT provider and reads each member's SID into a set. With caching on, the
 * resulting list is kept in a process-wide cache by machine name, and later calls for that machine
 * from any instance use it. Membership is direct only; nested local groups are not walked.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// Reads the local groups of a machine (the file server) through the ADSI WinNT provider.
    /// </summary>
    public class LocalMembershipProvider
    {
        private static readonly string _logContext = "LocalMembershipProvider";

        /// <summary>
        /// Local groups with their member SIDs, by machine, kept while the program runs.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<LocalGroup>> _cache = new ConcurrentDictionary<string, List<LocalGroup>>(StringComparer.OrdinalIgnoreCase);

        private readonly Logging _log;
        private readonly string _machineName;

        /// <summary>
        /// Static, so it applies to every instance. Turning it off skips the cache but does not
        /// clear it.
        /// </summary>
        public static bool IsCacheEnabled { get; set; } = true;

        public LocalMembershipProvider(Logging log, string machineName)
        {
            _log = log;
            _machineName = machineName;
        }

        /// <summary>
        /// The local groups of the machine that hold the SID as a direct member. A machine that
        /// can't be read gives an error and no groups.
        /// </summary>
        public List<AccountInfo> GetLocalDirectParents(SecurityIdentifier sid, ProcessingStatus status, out List<SearchError> searchErrors)
        {
            searchErrors = new List<SearchError>();
            // A failed read gives no groups, so the SID simply appears in none.
            return GetLocalGroups(status, searchErrors)
                .Where(group => group.Members.Contains(sid))
                .Select(group => group.Account)
                .ToList();
        }

        private List<LocalGroup> GetLocalGroups(ProcessingStatus status, List<SearchError> searchErrors)
        {
            // A cached list is returned without checking for cancellation.
            if (IsCacheEnabled && _cache.TryGetValue(_machineName, out var cached))
            {
                return cached;
            }

            var groups = new List<LocalGroup>();
            try
            {
                using (var machine = new DirectoryEntry("WinNT://" + _machineName + ",computer"))
                {
                    // Restricts the enumeration to group objects, skipping users and services.
                    machine.Children.SchemaFilter.Add("group");
                    foreach (DirectoryEntry groupEntry in machine.Children)
                    {
                        using (groupEntry)
                        {
                            // Cancellation returns the groups read so far. This return leaves
                            // before the caching step, so a partial list is never cached.
                            if (status.CancellationPending)
                            {
                                return groups;
                            }

                            var group = new LocalGroup
                            {
                                Account = new AccountInfo { Sid = ReadSid(groupEntry), AccountName = _machineName + @"\" + groupEntry.Name }
                            };
                            // ADSI's Members method returns COM objects. Each one is wrapped in
                            // its own DirectoryEntry so its SID can be read and the entry
                            // released.
                            foreach (var member in (IEnumerable)groupEntry.Invoke("Members"))
                            {
                                using (var memberEntry = new DirectoryEntry(member))
                                {
                                    group.Members.Add(ReadSid(memberEntry));
                                }
                            }
                            groups.Add(group);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Error(_logContext, "Failed to read local groups of " + _machineName + ": " + ex);
                searchErrors.Add(new SearchError
                {
                    ErrorLevel = SearchErrorLevel.Error,
                    ErrorMessage = "Failed to read local groups of " + _machineName + ". " + ex.Message,
                    ErrorType = SearchErrorType.Other,
                    InnerException = ex
                });
                // Nothing is cached on failure, so the next call reads the machine again.
                return new List<LocalGroup>();
            }

            if (IsCacheEnabled)
            {
                _cache[_machineName] = groups;
            }
            return groups;
        }

        private static SecurityIdentifier ReadSid(DirectoryEntry entry)
        {
            // Casting a missing objectSid gives null, which makes the SecurityIdentifier
            // constructor throw. Inside GetLocalGroups, that fails the whole machine read.
            return new SecurityIdentifier((byte[])entry.Properties["objectSid"].Value, 0);
        }

        private class LocalGroup
        {
            /// <summary>
            /// Holds the machine-qualified name, so callers need no translation for it.
            /// </summary>
            public AccountInfo Account;
            public readonly HashSet<SecurityIdentifier> Members = new HashSet<SecurityIdentifier>();
        }
    }
}
