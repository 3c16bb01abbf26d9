using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// Directory access bound to one domain controller.
    /// </summary>
    public interface IActiveDirectoryHelper
    {
        /// <summary>
        /// The DNS name of the domain the server serves, as <see cref="Domain.GetDomainName"/>
        /// gives it.
        /// </summary>
        string DomainName { get; }

        /// <summary>
        /// When set, a search that finds nothing in this domain goes on in the trusted domains.
        /// </summary>
        bool TrustedDomainSearchEnabled { get; set; }

        /// <summary>
        /// The stored credentials for a domain name, or null.
        /// </summary>
        Func<string, ServerEntry> GetCredentialsForServerDelegate { get; set; }

        /// <summary>
        /// The credentials of the active domain controller, or null.
        /// </summary>
        Func<ServerEntry> GetActiveCredentialsDelegate { get; set; }

        IList<T> Search<T>(string value, SearchQueryPropertyName property, SearchMatching matching, List<string> propertiesToLoad, out IList<SearchError> errors) where T : class, IAdObject;

        /// <summary>
        /// The object at a distinguished name or LDAP path, or null when there is none.
        /// </summary>
        IAdObject FindObject(string path);

        bool FindObject(SecurityIdentifier sid, List<string> propertiesToLoad, out IAdObject adObject, out SearchError searchError);

        /// <summary>
        /// The groups that the object is a direct member of; false only when they can't be read.
        /// </summary>
        bool GetParents(IAdObject adObject, out List<IGroup> parents, out List<SearchError> searchErrors);

        IEnumerable<IOrganizationalUnit> GetTopmostOrganizationalUnits();
    }
}
