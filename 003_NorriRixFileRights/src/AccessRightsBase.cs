/*
 * Works out every group an account belongs to by combining Active Directory membership with the
 * machine's local groups and the Everyone group. GetAllParents2 gets the full directory closure
 * from GetAdParents, which walks a work queue keyed first by domain and then by object path: it
 * reads memberOf on each queued object and switches to stored credentials, under impersonation,
 * for each domain. GetAllParents instead recurses through GetDirectParents, which reads one
 * directory level plus local and default groups into a list the caller owns. Both routes cache
 * their lists per SID in static dictionaries behind one lock. The queue is replaced at the start
 * of every GetAdParents call.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using NorriRix.ActiveDirectory;

namespace NorriRix.FileRights
{
    /// <summary>
    /// MachineName and AdHelper are protected and are not assigned here, so both must be set before
    /// any lookup: every lookup path dereferences AdHelper and passes MachineName to
    /// LocalMembershipProvider.
    /// </summary>
    public class AccessRightsBase
    {
        /// <summary>
        /// S-1-1-0 is the well-known World SID. It is added as a default group to every result, and
        /// GetAllParents does not expand it.
        /// </summary>
        private const string EveryoneStringSid = "S-1-1-0";
        /// <summary>
        /// Machine whose local groups are read. It also prefixes the Everyone account name built in
        /// AddDefaultGroups.
        /// </summary>
        protected string MachineName;
        /// <summary>
        /// Starting directory helper. GetAdParents uses it for the first SID search and for every
        /// per-domain credential lookup, and searches each domain through its own helper built from
        /// those credentials.
        /// </summary>
        protected IActiveDirectoryHelper AdHelper;
        /// <summary>
        /// Shared by every instance and keyed by SID; GetAllParents2 stores in _parentsCache the
        /// full parent list with local and default groups, and GetDirectParents stores in
        /// _directParentsCache the direct parents with local and default groups, so neither is
        /// taken for the other. All access goes through _cacheLock.
        /// </summary>
        private static readonly Dictionary<SecurityIdentifier, List<AccountInfo>> _parentsCache = new Dictionary<SecurityIdentifier, List<AccountInfo>>();
        private static readonly Dictionary<SecurityIdentifier, List<AccountInfo>> _directParentsCache = new Dictionary<SecurityIdentifier, List<AccountInfo>>();
        /// <summary>
        /// One lock guards both dictionaries. It is held only for lookups and adds, never during
        /// directory queries, so two threads can compute the same SID at once; the ContainsKey
        /// check before Add keeps whichever list was stored first.
        /// </summary>
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Turning this off skips both the cache reads and the cache writes. Entries already stored
        /// stay until CleanupMembershipCache runs.
        /// </summary>
        public static bool IsCachingEnabled = true;

        /// <summary>
        /// Empties both caches under the lock, so the next lookup of any SID queries the directory
        /// and local groups again.
        /// </summary>
        public static void CleanupMembershipCache()
        {
            lock (_cacheLock)
            {
                _parentsCache?.Clear();
                _directParentsCache.Clear();
            }
        }

        /// <summary>
        /// On a cache hit the stored list instance itself is returned, so a caller that changes it
        /// also changes what later callers get. On a miss the list holds the directory closure,
        /// then the account's local groups, then Everyone.
        /// </summary>
        public List<AccountInfo> GetAllParents2(Logging log, AccountInfo accountInfo, ProcessingStatus status, List<SearchError> searchErrors)
        {
            if (IsCachingEnabled)
            {
                lock (_cacheLock)
                {
                    if (_parentsCache.ContainsKey(accountInfo.Sid))
                    {
                        return _parentsCache[accountInfo.Sid];
                    }
                }
            }

            // GetAdParents returns a list on every path, possibly empty, and reports its failures
            // through searchErrors.
            var allParents = GetAdParents(log, accountInfo, status, searchErrors);

            // A cancelled walk returns only the directory part, and it is not cached.
            if (status.CancellationPending)
                return allParents;

            log?.Debug(_logContext, "Searching for direct parents in machine's local groups.");
            status.ReportProgress("Reading local groups membership information");
            var local = new LocalMembershipProvider(log, MachineName);
            // Local groups are looked up for the account's own SID only; the directory groups
            // found above are not passed to the local provider.
            allParents.AddRange(local.GetLocalDirectParents(accountInfo.Sid, status, out var searchErrs));
            searchErrors.AddRange(searchErrs);
            AddDefaultGroups(allParents, accountInfo.Sid);
            PermissionDiagnostics.Instance.RecordRelationships(accountInfo.Sid, allParents);

            // Unlike GetDirectParents, this list is stored even when the directory walk added
            // entries to searchErrors.
            if (IsCachingEnabled)
            {
                lock (_cacheLock)
                {
                    if (!_parentsCache.ContainsKey(accountInfo.Sid))
                    {
                        _parentsCache.Add(accountInfo.Sid, allParents);
                    }
                }
            }

            return allParents;
        }

        /// <summary>
        /// Finds the object by SID, then searches again in the object's own domain with that
        /// domain's stored credentials. It reads the primary group and memberOf, drains that
        /// domain's queue, and then takes pending items from other domains one domain at a time.
        /// Failures go into searchErrors, and the parents gathered so far are returned.
        /// </summary>
        public List<AccountInfo> GetAdParents(Logging log, AccountInfo accountInfo, ProcessingStatus status, List<SearchError> searchErrors)
        {
            log.Debug(_logContext, "GetAdParents " + accountInfo);

            // dictionary - domain name - traversal items by path
            _workQueue = new Dictionary<string, Dictionary<string, TraversalItem>>();
            // Each resolved group appears once, matched by SID. The primary group is added before
            // the memberOf entries are read.
            var parents = new List<AccountInfo>();

            // Starts as the shared helper and is replaced by a helper bound to the server of
            // whichever domain is being searched.
            var activeAdHelper = AdHelper;
            var startupDomain = AdHelper.DomainName;

            IList<SearchError> errors;
            Impersonator impersonator = null;
            log.Debug(_logContext, "Find first object");
            try
            {
                // Exact match on the SID string with an empty property list. Only the object's
                // path and its memberOf are used afterwards.
                var result = activeAdHelper.Search<IAdObject>(accountInfo.Sid.ToString(), SearchQueryPropertyName.ObjectSid, SearchMatching.Exact, new List<string>(), out errors);
                if (result != null && result.Count > 0)
                {
                    log.Debug(_logContext, "Object found");
                    var current = result[0];
                    var domain = Domain.GetDomainName(current.Path);
                    var processingTrustedDomain = true;
                    var trustedDomain = domain;
                    // Only the domain of the first hit is kept. Every hit is disposed here, and
                    // current is replaced by the result of the search in the object's own domain.
                    foreach (var adObject in result)
                    {
                        adObject.Dispose();
                    }

                    try
                    {
                        // Credentials are required for the object's own domain even when it is the
                        // starting domain. Without them the walk stops, with an error and an empty
                        // list.
                        var srvs = activeAdHelper.GetCredentialsForServerDelegate(trustedDomain);
                        if (srvs != null)
                        {
                            log.Debug(_logContext, @"AccessRightsBase.GetAdParents Impersonating '{0}\{1}'", trustedDomain,
                                srvs.Credential.UserName);
                            // Impersonation for the object's domain lasts until the root domain
                            // traversal finishes below.
                            impersonator = new Impersonator(srvs.Credential);
                            activeAdHelper = new AdHelper(log, srvs.Server, srvs.Credential.UserName,
                                srvs.Credential.SecurePassword);
                            activeAdHelper.TrustedDomainSearchEnabled = false;
                            log.Debug(_logContext, "Searching for object in its domain");
                            result = activeAdHelper.Search<IAdObject>(accountInfo.Sid.ToString(), SearchQueryPropertyName.ObjectSid, SearchMatching.Exact, new List<string>(), out errors);
                            // The name reported by the domain helper becomes the queue key that
                            // TraverseCurrentDomain drains. It must match what
                            // Domain.GetDomainName returns for paths in that domain, or those
                            // queued items wait for the outer loop instead.
                            startupDomain = activeAdHelper.DomainName;
                            if (result != null && result.Count > 0)
                            {
                                log.Debug(_logContext, "object found");
                                current = result[0];
                            }
                            else
                            {
                                log.Error(_logContext, "Could not find account " + accountInfo + " in its domain " + trustedDomain + ".");
                                searchErrors.Add(new SearchError
                                {
                                    ErrorLevel = SearchErrorLevel.Error,
                                    ErrorMessage = "Credentials for domain " + trustedDomain + " are not available",
                                    ErrorType = SearchErrorType.Other,
                                    Sid = accountInfo.Sid
                                });
                                return parents;
                            }
                        }
                        else
                        {
                            log.Error(_logContext, "Credentials for domain " + trustedDomain + " are not available");
                            searchErrors.Add(new SearchError
                            {
                                ErrorLevel = SearchErrorLevel.Error,
                                ErrorMessage = "Credentials for domain " + trustedDomain + " are not available",
                                ErrorType = SearchErrorType.Other,
                                Sid = accountInfo.Sid
                            });
                            return parents;
                        }


                        if (status.CancellationPending)
                            return parents;
                        activeAdHelper.TrustedDomainSearchEnabled = false; // do not search outside root domain

                        // read primary group from current (root domain)

                        var primaryGroup = GetPrimaryGroup(current, log);
                        if (primaryGroup != null)
                        {
                            parents.Add(primaryGroup);
                            // The primary group is not listed in memberOf, so it is queued here to
                            // have its own parents read.
                            if (activeAdHelper.FindObject(primaryGroup.Sid, new List<string>(), out var primaryGroupObject, out _))
                            {
                                var primaryGroupPath = primaryGroupObject.Path;
                                primaryGroupObject.Dispose();
                                // The queue is empty at this point, so this creates the first
                                // domain entry. For example, a primary group path in domain D
                                // gives the queue {D: {path: item}}.
                                _workQueue[Domain.GetDomainName(primaryGroupPath)] = new Dictionary<string, TraversalItem>
                                {
                                    { primaryGroupPath, new TraversalItem { Path = primaryGroupPath } }
                                };
                            }
                        }


                        // Each memberOf entry of the account is queued under the domain taken from
                        // its path, and each one that resolves is added to parents.
                        ReadAndEnqueMemberOfItems(log, startupDomain, current, activeAdHelper, parents);

                        // process root domain
                        TraverseCurrentDomain(log, parents, startupDomain, activeAdHelper, status);
                        // Impersonation for the object's domain ends before any other domain is
                        // visited.
                        if (processingTrustedDomain)
                        {
                            impersonator.Dispose();
                            impersonator = null;
                        }

                        // process the rest
                        TraversalItem item;
                        // GetAnyItemFromQueue picks the first pending item in any domain, and
                        // TraverseCurrentDomain then drains that whole domain, possibly queueing
                        // items in yet other domains. The loop ends when no item lacks GotParents.
                        do
                        {
                            if (status.CancellationPending)
                                return parents;
                            item = GetAnyItemFromQueue(out var queueDomain);
                            if (item != null)
                            {
                                try
                                {
                                    log.Debug(_logContext, "Traversing new domain " + queueDomain);

                                    // Credentials are looked up through the shared helper, not the
                                    // one bound to the previous domain.
                                    srvs = AdHelper.GetCredentialsForServerDelegate(queueDomain);
                                    if (srvs != null)
                                    {
                                        log.Debug(_logContext, @"AccessRightsBase.GetAdParents Impersonating '{0}\{1}'", queueDomain,
                                            srvs.Credential.UserName);
                                        impersonator = new Impersonator(srvs.Credential);
                                        activeAdHelper = new AdHelper(log, srvs.Server, srvs.Credential.UserName,
                                            srvs.Credential.SecurePassword);
                                        activeAdHelper.TrustedDomainSearchEnabled = false;
                                        TraverseCurrentDomain(log, parents, queueDomain, activeAdHelper, status);
                                    }
                                    else
                                    {
                                        log.Error(_logContext, "Credentials for domain " + queueDomain + " are not available");
                                        searchErrors.Add(new SearchError
                                        {
                                            ErrorLevel = SearchErrorLevel.Error,
                                            ErrorMessage = "Credentials for domain " + queueDomain + " are not available",
                                            ErrorType = SearchErrorType.Other,
                                            Sid = accountInfo.Sid
                                        });
                                        // Only the picked item is marked, so the next pass takes
                                        // the next pending item of the same domain and looks up
                                        // its credentials again.
                                        item.GotParents = true;
                                        item.ParentsReadingFailed = true;
                                    }

                                }
                                catch (Exception ex)
                                {
                                    log.Error(_logContext, "Failed to search in domain " + queueDomain + ". Error: " + ex);
                                    searchErrors.Add(new SearchError
                                    {
                                        ErrorLevel = SearchErrorLevel.Error,
                                        ErrorMessage = "Failed to search in domain " + queueDomain + ".",
                                        ErrorType = SearchErrorType.Other,
                                        Sid = accountInfo.Sid,
                                        InnerException = ex
                                    });
                                    // the domain is either bad, or we do not have access to trusted domain
                                    // prevent reading from it in the future as we already know it is bad
                                    item.GotParents = true;
                                    item.ParentsReadingFailed = true;
                                }
                                finally
                                {
                                    // Each domain's impersonation ends after its traversal,
                                    // whether it succeeded or threw.
                                    if (impersonator != null)
                                    {
                                        impersonator.Dispose();
                                    }
                                }
                            }
                        } while (item != null);
                    }
                    catch (Exception ex)
                    {
                        log.Error(_logContext, ex);
                        // Any exception that escapes the walk ends it. The parents collected
                        // before it are still returned.
                        searchErrors.Add(new SearchError
                        {
                            ErrorLevel = SearchErrorLevel.Error,
                            ErrorMessage = "Failed to search in domain " + (processingTrustedDomain ? trustedDomain : startupDomain) + ".",
                            ErrorType = SearchErrorType.Other,
                            Sid = accountInfo.Sid,
                            InnerException = ex
                        });
                    }
                    finally
                    {
                        if (impersonator != null)
                        {
                            impersonator.Dispose();
                        }
                        current.Dispose();
                    }
                }
                else
                {
                    // An unknown SID is only a warning, and the caller gets an empty list.
                    searchErrors.Add(new SearchError
                    {
                        ErrorLevel = SearchErrorLevel.Warning,
                        ErrorMessage = "Sid not found in Active Directory.",
                        ErrorType = SearchErrorType.ObjectNotFound,
                        Sid = accountInfo.Sid,
                    });
                }
            }
            catch (Exception ex)
            {
                log.Error(_logContext, ex);
                // Exceptions from the first search end up here, recorded as ObjectNotFound at
                // Error level.
                searchErrors.Add(new SearchError
                {
                    ErrorLevel = SearchErrorLevel.Error,
                    ErrorMessage = "Search failed. " + ex.Message,
                    ErrorType = SearchErrorType.ObjectNotFound,
                    Sid = accountInfo.Sid,
                    InnerException = ex
                });
            }

            return parents;
        }

        /// <summary>
        /// Builds the primary group SID by replacing the last sub-authority of the entry's SID with
        /// primaryGroupId. For example, S-1-5-21-1-2-3-1104 with primaryGroupId 600 gives
        /// S-1-5-21-1-2-3-600. A missing property, or any exception, which is logged, yields null.
        /// </summary>
        private AccountInfo GetPrimaryGroup(IAdObject entry, Logging log)
        {
            try
            {
                if (entry != null)
                {
                    var primaryGroupIdRelative = entry.GetSingleStringProperty(@"primaryGroupId");

                    if (!string.IsNullOrEmpty(primaryGroupIdRelative))
                    {
                        var groupSid = entry.SID.ToString();
                        var primaryGroupSid =
                            new SecurityIdentifier(
                                groupSid.Substring(0, groupSid.LastIndexOf('-')) + "-" + primaryGroupIdRelative);
                        var primaryGroup = new AccountInfo { Sid = primaryGroupSid };
                        primaryGroup.TrySetAccountName(log);
                        return primaryGroup;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(_logContext, "Failed to read primary group SID: " + ex);
            }

            return null;
        }

        /// <summary>
        /// Drains the queue of one domain: each item is found by path, its memberOf entries are
        /// queued, it is marked done, and its SID is added to parents if it is new. Items in other
        /// domains are left for the caller's loop.
        /// </summary>
        private void TraverseCurrentDomain(Logging log, List<AccountInfo> parents, string currentDomain, IActiveDirectoryHelper activeAdHelper, ProcessingStatus status)
        {
            log.Debug(_logContext, "TraverseCurrentDomain " + currentDomain);
            TraversalItem item;
            do
            {
                if (status.CancellationPending)
                    return;
                // Returns the first item in this domain that is not yet done, or null when the
                // domain is drained or has no entry.
                item = GetItemFromQueue(currentDomain);

                if (item != null)
                {
                    var tiObject = activeAdHelper.FindObject(item.Path);
                    if (tiObject != null)
                    {
                        status.ReportProgress("Reading membership information for " + tiObject.AccountName);
                        ReadAndEnqueMemberOfItems(log, currentDomain, tiObject, activeAdHelper, parents);
                        // Marking the item done after its memberOf entries are queued is what ends
                        // the loop. An item that is already done is never returned again.
                        item.GotParents = true;
                        // The item's own SID is added too. This covers queued objects that were
                        // not resolved when they were first seen, such as the primary group.
                        if (!parents.Exists(acc => acc.Sid == tiObject.SID))
                        {
                            var accInfo = new AccountInfo { Sid = tiObject.SID };
                            accInfo.TrySetAccountName(log);
                            parents.Add(accInfo);
                        }
                        tiObject.Dispose();
                    }
                    else
                    {
                        // An unresolvable path is marked as failed and done, so the loop moves on
                        // instead of retrying it forever.
                        item.ParentsReadingFailed = true;
                        item.GotParents = true;
                    }
                }
            } while (item != null);
        }

        /// <summary>
        /// Queues every memberOf path of the entry. A DirectoryServicesCOMException while resolving
        /// a path is treated like an unresolved path, and the path is queued anyway so a later
        /// traversal tries to find it.
        /// </summary>
        private void ReadAndEnqueMemberOfItems(Logging log, string currentDomain, IAdObject entry, IActiveDirectoryHelper activeAdHelper, List<AccountInfo> parents)
        {
            log.Debug(_logContext, "ReadAndEnqueueMemberOfItems for " + entry.DisplayName);

            // enqueueing memberOf items if they are not already there
            foreach (var parentPath in entry.MemberOf)
            {
                IAdObject resolved = null;
                try
                {
                    resolved = activeAdHelper.FindObject(parentPath);
                }
                catch (System.DirectoryServices.DirectoryServicesCOMException)
                {
                }

                TraversalItem traversalItem = null;
                if (resolved != null)
                {
                    traversalItem = new TraversalItem
                    {
                        AdObject = resolved,
                        Path = parentPath
                    };
                }
                else
                {
                    traversalItem = new TraversalItem
                    {
                        Path = parentPath
                    };
                }

                // The domain comes from the distinguished name, so a memberOf entry in another
                // domain is queued under that domain and waits for the outer loop in GetAdParents.
                var domainName = Domain.GetDomainName(parentPath);
                if (!_workQueue.ContainsKey(domainName))
                {
                    _workQueue.Add(domainName, new Dictionary<string, TraversalItem>());
                }

                // An existing item is kept, even a finished one. A group reached again through a
                // cycle or a second path is therefore not queued or read twice.
                if (!_workQueue[domainName].ContainsKey(traversalItem.Path))
                {
                    _workQueue[domainName].Add(traversalItem.Path, traversalItem);
                }

                // Only resolved groups are added here, each once, as a group can be reached
                // through several membership paths.
                if (resolved != null && !parents.Exists(acc => acc.Sid == resolved.SID))
                {
                    var parentAccInfo = new AccountInfo { Sid = resolved.SID };
                    parentAccInfo.TrySetAccountName(log);
                    parents.Add(parentAccInfo);
                }
            }
        }

        // returns first unprocessed item of the domain or null if there is none
        public TraversalItem GetItemFromQueue(string domain)
        {
            // Items are never removed from the queue. Finished ones are skipped by their
            // GotParents flag, and keeping them is what lets the path check in
            // ReadAndEnqueMemberOfItems act as a visited set.
            if (_workQueue.ContainsKey(domain))
            {
                foreach (var item in _workQueue[domain])
                {
                    if (!item.Value.GotParents)
                    {
                        return item.Value;
                    }
                }
            }
            return null;
        }

        // gets item from top domain in the queue
        public TraversalItem GetAnyItemFromQueue(out string domain)
        {
            // Scans domains and then items in enumeration order. When every item is done it
            // returns null and sets domain to null. _workQueue is set only by GetAdParents, so
            // this and GetItemFromQueue need a prior call.
            foreach (var key in _workQueue)
            {
                foreach (var item in _workQueue[key.Key])
                {
                    if (!item.Value.GotParents)
                    {
                        domain = key.Key;
                        return item.Value;
                    }
                }
            }

            domain = null;
            return null;
        }

        /// <summary>
        /// Maps a domain name to a dictionary of traversal items keyed by path. It belongs to the
        /// instance and is replaced by each GetAdParents call.
        /// </summary>
        private Dictionary<string, Dictionary<string, TraversalItem>> _workQueue;


        /// <summary>
        /// Depth-first walk that uses allParents as both the output and the visited set. A
        /// cancelled GetDirectParents returns null, which stops this level without adding anything.
        /// </summary>
        public void GetAllParents(Logging log, AccountInfo accountInfo, List<AccountInfo> allParents, ProcessingStatus status, List<SearchError> searchErrors)
        {
            status.ReportProgress("Reading membership information for " + accountInfo.AccountName);
            // Each level brings back the directory parents, the local groups and Everyone for that
            // account. Later lookups of the same SID may come from the cache.
            var directParents = GetDirectParents(log, accountInfo, status, searchErrors);
            if (directParents == null)
            {
                return;
            }

            // we need to iterate twice not to expose partially closed parents

            // Only parents not visited before are followed, which ends membership cycles and
            // reads a group shared by several parents once.
            var newParents = new List<AccountInfo>();
            foreach (var parent in directParents)
            {
                if (!allParents.Contains(parent))
                {
                    allParents.Add(parent);
                    newParents.Add(parent);
                }
            }

            // The recursion goes as deep as the group nesting. Only parents first seen at this
            // level are expanded here.
            foreach (var parent in newParents)
            {
                if (parent.Sid.ToString() != EveryoneStringSid) // Test to limit the query
                {
                    GetAllParents(log, parent, allParents, status, searchErrors);
                }

                // Cancellation is checked after each child's subtree, so the current branch
                // finishes its own check before the walk stops.
                if (status.CancellationPending)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the direct parents of one SID: the directory groups from AdHelper.GetParents,
        /// the machine's local groups and Everyone. It returns null only when cancellation is
        /// pending after the directory read. When the directory read fails, the list still gets the
        /// local and default groups.
        /// </summary>
        private List<AccountInfo> GetDirectParents(Logging log, AccountInfo childAccountInfo, ProcessingStatus status, List<SearchError> allSearchErrors)
        {
            // try to find result in cache
            if (IsCachingEnabled)
            {
                lock (_cacheLock)
                {
                    if (_directParentsCache.ContainsKey(childAccountInfo.Sid))
                    {
                        return _directParentsCache[childAccountInfo.Sid];
                    }
                }
            }

            // Cache miss: the directory is queried next.
            log?.Debug(_logContext, "Searching for Sid {0} to determine its direct parents", childAccountInfo);

            List<AccountInfo> result;
            // Stays false when the object is not found or GetParents fails, and only true allows
            // the result to be cached.
            var readFromDirectory = false;

            IAdObject adObject = null;
            try
            {
                SearchError searchError;
                if (AdHelper.FindObject(childAccountInfo.Sid, new List<string>(), out adObject, out searchError))
                {
                    log?.Debug(_logContext, "Sid found, reading direct parents");

                    List<IGroup> parents = null;
                    try
                    {
                        List<SearchError> searchErrors;
                        if (AdHelper.GetParents(adObject, out parents, out searchErrors))
                        {
                            // The groups become new AccountInfo objects here, before the finally
                            // block disposes the groups.
                            result = parents.ConvertAll(group =>
                            {
                                var parent = new AccountInfo { Sid = group.SID };
                                try
                                {
                                    // Translate throws IdentityNotMappedException for a SID with
                                    // no account name. In that case, and for the other caught
                                    // exceptions, AccountName stays unset while the SID is still
                                    // returned.
                                    parent.AccountName = group.SID.Translate(typeof(NTAccount)).ToString();
                                }
                                catch (IdentityNotMappedException) { } // AccountName may be in group.Path, LDAP DN format
                                catch (SystemException ex)
                                {
                                    log?.Warning(_logContext, "Failed to translate sid " + group.SID + " into NTAccount. System Error: " + ex.Message);
                                }
                                catch (Exception ex)
                                {
                                    // log as serious error
                                    log?.Error(_logContext, "Failed to translate sid " + group.SID + " into NTAccount. Unexpected Error: " + ex.Message);
                                }
                                return parent;
                            });

                            readFromDirectory = true;
                        }
                        else
                        {
                            // An empty list, so the local and default groups can still be appended
                            // below.
                            result = new List<AccountInfo>(1);
                            allSearchErrors.AddRange(searchErrors);

                            if (searchErrors.Count > 0)
                            {
                                log?.Warning(_logContext, "Search for direct parents failed. Errors: ");
                                foreach (var error in searchErrors)
                                    log?.Warning(_logContext, error);
                            }
                        }
                    }
                    finally
                    {
                        // Disposal runs after the conversion and also when it throws.
                        parents?.ForEach(parent => { parent.Dispose(); });
                    }
                }
                else
                {
                    result = new List<AccountInfo>(1);
                    allSearchErrors.Add(searchError);

                    // A missing object is reported as a warning, with a message naming the
                    // account, rather than as an error.
                    if (searchError.ErrorType == SearchErrorType.ObjectNotFound)
                    {
                        searchError.ErrorLevel = SearchErrorLevel.Warning;
                        searchError.ErrorMessage = childAccountInfo + " was not found in AD.";
                    }

                    log?.Warning(_logContext, "Object not found in AD, cannot get its direct parents from AD. " + (searchError?.ToString()));
                }
            }
            finally
            {
                adObject?.Dispose();
            }

            // A cancelled lookup returns null before the local groups are read, and nothing is
            // cached.
            if (status.CancellationPending)
            {
                return null;
            }

            log?.Debug(_logContext, "Searching for direct parents in machine's local groups.");
            var local = new LocalMembershipProvider(log, MachineName);
            // Local groups are read for this SID on every cache miss, including when the directory
            // read failed.
            result.AddRange(local.GetLocalDirectParents(childAccountInfo.Sid, status, out var searchErrs));
            allSearchErrors.AddRange(searchErrs);
            AddDefaultGroups(result, childAccountInfo.Sid);
            PermissionDiagnostics.Instance.RecordRelationships(childAccountInfo.Sid, result);

            // Only a successful directory read is cached, and only once the local and default
            // groups are in the list; failures and cancelled lookups are retried on the next
            // lookup of the same SID.
            if (IsCachingEnabled && readFromDirectory)
            {
                lock (_cacheLock)
                {
                    if (!_directParentsCache.ContainsKey(childAccountInfo.Sid))
                    {
                        // store in cache
                        _directParentsCache.Add(childAccountInfo.Sid, result);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds an Everyone entry named "&lt;MachineName&gt;\Everyone" unless currentSid is itself
        /// Everyone, which stops Everyone from being listed as its own parent. It does not check
        /// whether groups already contains Everyone.
        /// </summary>
        private void AddDefaultGroups(ICollection<AccountInfo> groups, SecurityIdentifier currentSid)
        {
            AccountInfo everyoneGroup = new AccountInfo();
            everyoneGroup.AccountName = MachineName + @"\Everyone";
            everyoneGroup.Sid = new SecurityIdentifier(EveryoneStringSid);
            // SecurityIdentifier overloads != to compare SID values, so this is not a reference
            // comparison.
            if (currentSid != everyoneGroup.Sid)
            {
                groups.Add(everyoneGroup);
            }
        }

        /// <summary>
        /// Context tag passed with every log message in this class.
        /// </summary>
        private static readonly string _logContext = "AccessRightsBase";
    }
}
