/*
 * Tests how AccessRightsBase collects an account's parent groups, against an in-memory directory.
 * The stub Directory answers Search with its one configured account, finds any SID, serves
 * GetParents from a SID-to-parents table and runs ReadingParents just before each table read, so a
 * test can set cancellation in the middle of a lookup. Rights points the base class at the stub
 * and at a machine name that cannot resolve. The third test calls twice on one Rights instance and
 * expects the second result not to come from the cancelled first one.
 */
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
        /// <summary>
        /// Stands in for both account and group; its names echo Path, it lists no MemberOf entries
        /// and reads no properties.
        /// </summary>
        private class Account : IGroup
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
        /// A directory that holds one account, the direct parents of some SIDs, and no stored
        /// credentials for any domain.
        /// </summary>
        private class Directory : IActiveDirectoryHelper
        {
            public Account Account;
            /// <summary>
            /// Direct parents per SID; GetParents uses the indexer, so a SID missing from the table
            /// throws KeyNotFoundException.
            /// </summary>
            public Dictionary<SecurityIdentifier, SecurityIdentifier[]> Parents = new Dictionary<SecurityIdentifier, SecurityIdentifier[]>();
            /// <summary>
            /// Runs at the start of every GetParents call, before the table is read.
            /// </summary>
            public Action ReadingParents = () => { };
            public string DomainName => "corp.example";
            public bool TrustedDomainSearchEnabled { get; set; }
            /// <summary>
            /// Gives null for every domain, the case in which the tests expect the "Credentials ...
            /// are not available" error.
            /// </summary>
            public Func<string, ServerEntry> GetCredentialsForServerDelegate { get; set; } = domain => null;
            public Func<ServerEntry> GetActiveCredentialsDelegate { get; set; }

            public IList<T> Search<T>(string value, SearchQueryPropertyName property, SearchMatching matching, List<string> propertiesToLoad, out IList<SearchError> errors) where T : class, IAdObject
            {
                errors = new List<SearchError>();
                // Ignores property and matching; the result is the one account when its SID string
                // equals value, otherwise an empty list.
                return new[] { Account }.Where(account => account.SID.Value == value).OfType<T>().ToList();
            }

            public IAdObject FindObject(string path) => throw new NotSupportedException();
            public bool FindObject(SecurityIdentifier sid, List<string> propertiesToLoad, out IAdObject adObject, out SearchError searchError)
            {
                // Every SID is found, as a bare Account carrying only that SID.
                adObject = new Account { SID = sid };
                searchError = null;
                return true;
            }

            public bool GetParents(IAdObject adObject, out List<IGroup> parents, out List<SearchError> searchErrors)
            {
                ReadingParents();
                parents = Parents[adObject.SID].Select(sid => (IGroup)new Account { SID = sid }).ToList();
                searchErrors = new List<SearchError>();
                return true;
            }
            public IEnumerable<IOrganizationalUnit> GetTopmostOrganizationalUnits() => throw new NotSupportedException();
        }

        private class Rights : AccessRightsBase
        {
            public Rights(IActiveDirectoryHelper directory)
            {
                AdHelper = directory;
                // A host name under the reserved .invalid domain, so any name resolution for this
                // machine fails.
                MachineName = "no-such-host.invalid";
            }
        }

        [Fact]
        public void WithoutCredentialsForTheAccountsDomainOnlyEveryoneIsAParentAndTheGapIsReported()
        {
            var sid = new SecurityIdentifier("S-1-5-21-7-8-9-1106");
            var directory = new Directory { Account = new Account { Path = "CN=Ann,OU=Staff,DC=Corp,DC=Example", SID = sid } };
            var errors = new List<SearchError>();

            // With no credential for the account's domain, the test expects just Everyone
            // (S-1-1-0) back and an error naming the domain instead of an exception.
            var parents = new Rights(directory).GetAllParents2(new Logging(), new AccountInfo { Sid = sid }, new ProcessingStatus(), errors);

            Assert.Equal(new SecurityIdentifier("S-1-1-0"), Assert.Single(parents).Sid);
            Assert.Contains(errors, error => error.ErrorMessage == "Credentials for domain corp.example are not available");
        }

        [Fact]
        public void ACycleOfGroupsEndsWithEachGroupOnce()
        {
            var group1 = new SecurityIdentifier("S-1-5-21-7-8-9-2101");
            var group2 = new SecurityIdentifier("S-1-5-21-7-8-9-2102");
            var directory = new Directory();
            directory.Parents[group1] = new[] { group2 };
            directory.Parents[group2] = new[] { group1 };
            var allParents = new List<AccountInfo>();

            new Rights(directory).GetAllParents(new Logging(), new AccountInfo { Sid = group1 }, allParents, new ProcessingStatus(), new List<SearchError>());

            // Expected: group2, then Everyone, then group1 reached back through group2; each SID
            // appears once, so the walk must stop at SIDs it already holds instead of going round
            // the cycle.
            Assert.Equal(new[] { group2, new SecurityIdentifier("S-1-1-0"), group1 }, allParents.Select(parent => parent.Sid));
        }

        [Fact]
        public void OnlyCompleteListsOfTheirOwnKindAreServedFromTheMembershipCache()
        {
            var sid = new SecurityIdentifier("S-1-5-21-7-8-9-1107");
            var directory = new Directory { Account = new Account { Path = "CN=Bob,OU=Staff,DC=Corp,DC=Example", SID = sid } };
            directory.Parents[sid] = new SecurityIdentifier[0];
            var rights = new Rights(directory);
            var cancelled = new ProcessingStatus();
            // Cancellation is set from inside the first parents read, so that lookup is cancelled
            // only after the directory has answered.
            directory.ReadingParents = () => cancelled.CancellationPending = true;

            // A lookup cancelled after the directory read leaves no list without Everyone behind.
            rights.GetAllParents(new Logging(), new AccountInfo { Sid = sid }, new List<AccountInfo>(), cancelled, new List<SearchError>());
            var directParents = new List<AccountInfo>();
            // Same Rights instance with a fresh status; the table gives no direct parents, so only
            // Everyone is expected.
            rights.GetAllParents(new Logging(), new AccountInfo { Sid = sid }, directParents, new ProcessingStatus(), new List<SearchError>());
            Assert.Equal(new SecurityIdentifier("S-1-1-0"), Assert.Single(directParents).Sid);

            // The direct parents cached above are not taken for the account's whole membership.
            var errors = new List<SearchError>();
            // GetAllParents2 on the same instance still asks for the domain's credentials and
            // reports them missing.
            rights.GetAllParents2(new Logging(), new AccountInfo { Sid = sid }, new ProcessingStatus(), errors);
            Assert.Contains(errors, error => error.ErrorMessage == "Credentials for domain corp.example are not available");
        }
    }
}
