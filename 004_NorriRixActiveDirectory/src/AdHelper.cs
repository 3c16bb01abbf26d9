/*
 * Wraps LDAP access to one server. Every entry is bound through CreateEntry on that server, either
 * as the process identity or with the stored user name and password. The naming context and the
 * domain root entry are read lazily on first use, and the root is kept until Dispose. Search
 * builds an LDAP filter from a SID or a name and searches this domain. When enabled and nothing
 * was found, it creates a short-lived helper for each trusted domain to repeat the search.
 * GetParents resolves memberOf distinguished names one at a time through FindObject(path).
 * Failures are gathered as SearchError values rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// Active Directory access over LDAP (ADSI) on one domain controller, bound as the current
    /// identity or with the given credentials.
    /// </summary>
    public class AdHelper : IActiveDirectoryHelper, IDisposable
    {
        private static readonly string _logContext = "AdHelper";

        /// <summary>
        /// HRESULT of an LDAP bind to a distinguished name that does not exist.
        /// </summary>
        private const int NoSuchObject = unchecked((int)0x80072030);

        private readonly Logging _log;
        private readonly string _server;
        private readonly string _userName;
        private readonly SecureString _password;
        /// <summary>
        /// Read from RootDSE once, then reused for the life of the helper, even after Dispose.
        /// </summary>
        private string _defaultNamingContext;
        /// <summary>
        /// Owned by this helper. Every search uses it as its base, and Dispose releases it.
        /// </summary>
        private DirectoryEntry _domainRoot;

        /// <param name="server">A domain controller's name or IP address, or a domain name.</param>
        public AdHelper(Logging log, string server) : this(log, server, null, null)
        {
        }

        public AdHelper(Logging log, string server, string userName, SecureString password)
        {
            _log = log;
            _server = server;
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Reading this may bind RootDSE on first use. A naming context of "DC=corp,DC=example"
        /// gives "corp.example".
        /// </summary>
        public string DomainName => Domain.GetDomainName(DefaultNamingContext);

        public bool TrustedDomainSearchEnabled { get; set; }

        /// <summary>
        /// Looked up by trust target name in SearchTrustedDomains, and nowhere else in this class.
        /// </summary>
        public Func<string, ServerEntry> GetCredentialsForServerDelegate { get; set; }

        /// <summary>
        /// Fallback credentials for a trusted domain that has no stored entry.
        /// </summary>
        public Func<ServerEntry> GetActiveCredentialsDelegate { get; set; }

        private string DefaultNamingContext
        {
            get
            {
                if (_defaultNamingContext == null)
                {
                    // The RootDSE entry is disposed right after its one property is read; only the
                    // string is kept.
                    using (var rootDse = CreateEntry("RootDSE"))
                    {
                        _defaultNamingContext = (string)rootDse.Properties["defaultNamingContext"].Value;
                    }
                }
                return _defaultNamingContext;
            }
        }

        /// <summary>
        /// Created once on first access. After Dispose sets it to null, the next access binds a new
        /// entry.
        /// </summary>
        private DirectoryEntry DomainRoot => _domainRoot ?? (_domainRoot = CreateEntry(DefaultNamingContext));

        /// <summary>
        /// Finds objects by SID or by display or account name. Directory errors give a
        /// SearchException error and an empty list. With TrustedDomainSearchEnabled, a search that
        /// finds nothing here goes on in each domain this one trusts.
        /// </summary>
        public IList<T> Search<T>(string value, SearchQueryPropertyName property, SearchMatching matching, List<string> propertiesToLoad, out IList<SearchError> errors) where T : class, IAdObject
        {
            errors = new List<SearchError>();
            // A SID is matched in binary form. A name matches when it equals either displayName or
            // sAMAccountName. An invalid SID string throws from the SecurityIdentifier constructor
            // before any search starts.
            var filter = property == SearchQueryPropertyName.ObjectSid
                ? "(objectSid=" + EscapeFilterBytes(new SecurityIdentifier(value)) + ")"
                : "(|(displayName=" + EscapeFilterValue(value) + ")(sAMAccountName=" + EscapeFilterValue(value) + "))";
            _log?.Debug(_logContext, "Searching {0} for {1}", _server, filter);

            var result = SearchDomain<T>(filter, propertiesToLoad, errors);
            // Errors from the local search stay in the list even when trusted domains are searched
            // next.
            if (result.Count == 0 && TrustedDomainSearchEnabled)
            {
                result = SearchTrustedDomains<T>(filter, propertiesToLoad, errors);
            }
            return result;
        }

        public IAdObject FindObject(string path)
        {
            // An LDAP path is bound on this helper's server, whichever server it names.
            var distinguishedName = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase)
                ? path.Substring(path.IndexOf('/', "LDAP://".Length) + 1)
                : path;
            // In an ADsPath, '/' separates the server from the name, so a name such as "CN=A/B"
            // must become "CN=A\/B".
            var entry = CreateEntry(distinguishedName.Replace("/", @"\/"));
            // The bind happens only when AdObject.Create reads objectClass, so a missing object
            // surfaces inside this try. Only the no-such-object HRESULT becomes null; other errors
            // reach the caller.
            try
            {
                return AdObject.Create(entry);
            }
            catch (DirectoryServicesCOMException ex) when (ex.ErrorCode == NoSuchObject)
            {
                entry.Dispose();
                return null;
            }
        }

        public bool FindObject(SecurityIdentifier sid, List<string> propertiesToLoad, out IAdObject adObject, out SearchError searchError)
        {
            var found = Search<IAdObject>(sid.ToString(), SearchQueryPropertyName.ObjectSid, SearchMatching.Exact, propertiesToLoad, out var errors);
            adObject = found.FirstOrDefault();
            // Only the first match is handed back, and the caller owns it; further matches are
            // released here.
            foreach (var other in found.Skip(1))
            {
                other.Dispose();
            }

            // When nothing is found, the first collected search error is reported, else a new
            // ObjectNotFound error. Either way it is stamped with the SID.
            searchError = adObject != null ? null : errors.FirstOrDefault() ?? new SearchError
            {
                ErrorLevel = SearchErrorLevel.Error,
                ErrorMessage = "Object not found.",
                ErrorType = SearchErrorType.ObjectNotFound
            };
            if (searchError != null)
            {
                searchError.Sid = sid;
            }
            return adObject != null;
        }

        public bool GetParents(IAdObject adObject, out List<IGroup> parents, out List<SearchError> searchErrors)
        {
            parents = new List<IGroup>();
            searchErrors = new List<SearchError>();
            List<string> memberOf;
            try
            {
                // ToList forces memberOf to be read inside the try. If that read fails, the method
                // returns false with no parents.
                memberOf = adObject.MemberOf.ToList();
            }
            catch (Exception ex)
            {
                _log?.Error(_logContext, "Failed to read memberOf of " + adObject.Path + ": " + ex);
                searchErrors.Add(new SearchError
                {
                    ErrorLevel = SearchErrorLevel.Error,
                    ErrorMessage = "Failed to read the groups of " + adObject.Path + ". " + ex.Message,
                    ErrorType = SearchErrorType.SearchException,
                    InnerException = ex
                });
                return false;
            }

            // Each distinguished name is resolved on its own. A name that is missing, throws, or
            // is not a group adds a Warning and the loop goes on. The method still returns true
            // even if every name failed.
            foreach (var path in memberOf)
            {
                IAdObject parent = null;
                Exception error = null;
                try
                {
                    parent = FindObject(path);
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                if (parent is IGroup group)
                {
                    parents.Add(group);
                    continue;
                }
                // A non-group object is released here because it is not handed to the caller.
                parent?.Dispose();
                searchErrors.Add(new SearchError
                {
                    ErrorLevel = SearchErrorLevel.Warning,
                    ErrorMessage = "Group " + path + " could not be read.",
                    ErrorType = SearchErrorType.ObjectNotFound,
                    InnerException = error
                });
            }
            return true;
        }

        public IEnumerable<IOrganizationalUnit> GetTopmostOrganizationalUnits()
        {
            // OneLevel limits the search to units directly under the domain root.
            using (var searcher = new DirectorySearcher(DomainRoot, "(objectClass=organizationalUnit)") { SearchScope = SearchScope.OneLevel })
            using (var found = searcher.FindAll())
            {
                // ToList builds the wrappers before the result collection is disposed. The entries
                // from GetDirectoryEntry then belong to the returned units.
                return found.Cast<SearchResult>().Select(result => (IOrganizationalUnit)AdObject.Create(result.GetDirectoryEntry())).ToList();
            }
        }

        public void Dispose()
        {
            // Releases only the root entry. The cached naming context string survives.
            _domainRoot?.Dispose();
            _domainRoot = null;
        }

        private DirectoryEntry CreateEntry(string distinguishedName)
        {
            var path = "LDAP://" + _server + "/" + distinguishedName;
            // A null user name binds as the current identity. Otherwise NetworkCredential turns
            // the SecureString into a plain string for the Secure bind.
            return _userName == null
                ? new DirectoryEntry(path)
                : new DirectoryEntry(path, _userName, new NetworkCredential(string.Empty, _password).Password, AuthenticationTypes.Secure);
        }

        private List<T> SearchDomain<T>(string filter, List<string> propertiesToLoad, IList<SearchError> errors) where T : class, IAdObject
        {
            var result = new List<T>();
            try
            {
                using (var searcher = new DirectorySearcher(DomainRoot, filter))
                {
                    // Only the listed attributes are fetched in the search results.
                    searcher.PropertiesToLoad.AddRange(propertiesToLoad.ToArray());
                    using (var found = searcher.FindAll())
                    {
                        foreach (SearchResult searchResult in found)
                        {
                            var adObject = AdObject.Create(searchResult.GetDirectoryEntry());
                            // A result that is not of type T is disposed and skipped.
                            if (adObject is T match)
                            {
                                result.Add(match);
                            }
                            else
                            {
                                adObject.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Error(_logContext, "Search on " + _server + " failed: " + ex);
                // On any failure, results found so far are disposed and dropped. A domain
                // therefore contributes either its full result or nothing.
                result.ForEach(adObject => adObject.Dispose());
                result.Clear();
                errors.Add(new SearchError
                {
                    ErrorLevel = SearchErrorLevel.Error,
                    ErrorMessage = ex.Message,
                    ErrorType = SearchErrorType.SearchException,
                    InnerException = ex
                });
            }
            return result;
        }

        /// <summary>
        /// Searches each domain that this domain trusts, with the stored credentials for that
        /// domain, else the active ones. A domain that can't be reached gives an UntrustedDomain
        /// warning.
        /// </summary>
        private List<T> SearchTrustedDomains<T>(string filter, List<string> propertiesToLoad, IList<SearchError> errors) where T : class, IAdObject
        {
            var result = new List<T>();
            TrustRelationshipInformationCollection trusts;
            try
            {
                // The trust list is read with the same credentials as this helper's own binds.
                var context = _userName == null
                    ? new DirectoryContext(DirectoryContextType.Domain, DomainName)
                    : new DirectoryContext(DirectoryContextType.Domain, DomainName, _userName, new NetworkCredential(string.Empty, _password).Password);
                // The Domain object is disposed once its trusts have been read; only the
                // collection is kept.
                using (var domain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(context))
                {
                    trusts = domain.GetAllTrustRelationships();
                }
            }
            catch (Exception ex)
            {
                _log?.Error(_logContext, "Failed to read the trusts of " + _server + ": " + ex);
                errors.Add(new SearchError
                {
                    ErrorLevel = SearchErrorLevel.Warning,
                    ErrorMessage = "trusted domains of " + _server + " could not be read. " + ex.Message,
                    ErrorType = SearchErrorType.UntrustedDomain,
                    InnerException = ex
                });
                return result;
            }

            foreach (TrustRelationshipInformation trust in trusts)
            {
                // Only Outbound and Bidirectional trusts are searched.
                if (trust.TrustDirection == TrustDirection.Inbound)
                {
                    continue;
                }

                var domainEntry = GetCredentialsForServerDelegate?.Invoke(trust.TargetName);
                var credentials = domainEntry ?? GetActiveCredentialsDelegate?.Invoke();
                // A stored entry's Server takes the place of the trust's target name as the host
                // to bind.
                var server = domainEntry?.Server ?? trust.TargetName;
                var trustedErrors = new List<SearchError>();
                // The helper lives for one search. It keeps TrustedDomainSearchEnabled false, so
                // the search does not chain into domains trusted by the trusted domain.
                using (var trusted = credentials == null
                    ? new AdHelper(_log, server)
                    : new AdHelper(_log, server, credentials.Credential.UserName, credentials.Credential.SecurePassword))
                {
                    result.AddRange(trusted.SearchDomain<T>(filter, propertiesToLoad, trustedErrors));
                }
                // Each error from a trusted domain is re-raised as an UntrustedDomain warning,
                // prefixed with that domain's name, so it does not count as an error of this
                // domain.
                foreach (var error in trustedErrors)
                {
                    errors.Add(new SearchError
                    {
                        ErrorLevel = SearchErrorLevel.Warning,
                        ErrorMessage = trust.TargetName + ". " + error.ErrorMessage,
                        ErrorType = SearchErrorType.UntrustedDomain,
                        InnerException = error.InnerException
                    });
                }
            }
            return result;
        }

        private static string EscapeFilterBytes(SecurityIdentifier sid)
        {
            var bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);
            // Each byte becomes a backslash and two hex digits: a first byte of 1 gives "\01".
            return string.Concat(bytes.Select(b => @"\" + b.ToString("x2")));
        }

        private static string EscapeFilterValue(string value)
        {
            var escaped = new StringBuilder();
            foreach (var c in value)
            {
                // The characters special in LDAP filters become hex escapes: "a*b" gives "a\2ab",
                // and "(" gives "\28". Every other character passes through unchanged.
                escaped.Append(c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0' ? @"\" + ((int)c).ToString("x2") : c.ToString());
            }
            return escaped.ToString();
        }
    }
}
