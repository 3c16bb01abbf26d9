using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using NorriRix.ActiveDirectory;
using NorriRix.FileRights;
using Xunit;

namespace NorriRix.Tests
{
    public class AccessRightsTests
    {
        private class Account : IAdObject
        {
            public string Path { get; set; }
            public SecurityIdentifier SID { get; set; }
            public string DisplayName => Path;
            public string AccountName => Path;
            public IEnumerable<string> MemberOf => new string[0];
            public string GetSingleStringProperty(string propertyName) => null;
            public void Dispose() { }
        }

        /// <summary>
        /// A directory that holds one account and has no stored credentials for any domain.
        /// </summary>
        private class Directory : IActiveDirectoryHelper
        {
            public Account Account;
            public string DomainName => "corp.example";
            public bool TrustedDomainSearchEnabled { get; set; }
            public Func<string, ServerEntry> GetCredentialsForServerDelegate { get; set; } = domain => null;
            public Func<ServerEntry> GetActiveCredentialsDelegate { get; set; }

            public IList<T> Search<T>(string value, SearchQueryPropertyName property, SearchMatching matching, List<string> propertiesToLoad, out IList<SearchError> errors) where T : class, IAdObject
            {
                errors = new List<SearchError>();
                return new[] { Account }.Where(account => account.SID.Value == value).OfType<T>().ToList();
            }

            public IAdObject FindObject(string path) => throw new NotSupportedException();
            public bool FindObject(SecurityIdentifier sid, List<string> propertiesToLoad, out IAdObject adObject, out SearchError searchError) => throw new NotSupportedException();
            public bool GetParents(IAdObject adObject, out List<IGroup> parents, out List<SearchError> searchErrors) => throw new NotSupportedException();
            public IEnumerable<IOrganizationalUnit> GetTopmostOrganizationalUnits() => throw new NotSupportedException();
        }

        private class Rights : AccessRightsBase
        {
            public Rights(IActiveDirectoryHelper directory)
            {
                AdHelper = directory;
                MachineName = "no-such-host.invalid";
            }
        }

        [Fact]
        public void WithoutCredentialsForTheAccountsDomainOnlyEveryoneIsAParentAndTheGapIsReported()
        {
            var sid = new SecurityIdentifier("S-1-5-21-7-8-9-1106");
            var directory = new Directory { Account = new Account { Path = "CN=Ann,OU=Staff,DC=Corp,DC=Example", SID = sid } };
            var errors = new List<SearchError>();

            var parents = new Rights(directory).GetAllParents2(new Logging(), new AccountInfo { Sid = sid }, new ProcessingStatus(), errors);

            Assert.Equal(new SecurityIdentifier("S-1-1-0"), Assert.Single(parents).Sid);
            Assert.Contains(errors, error => error.ErrorMessage == "Credentials for domain corp.example are not available");
        }
    }
}
