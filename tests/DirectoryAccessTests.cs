/*
 * Tests that the directory search and the local-group reader turn an unreachable target into an
 * error entry and an empty result instead of an exception.
 */
using System.Collections.Generic;
using System.Security.Principal;
using NorriRix.ActiveDirectory;
using Xunit;

namespace NorriRix.Tests
{
    public class DirectoryAccessTests
    {
        [Fact]
        public void SearchOnAnUnreachableServerGivesASearchExceptionAndNoObjects()
        {
            // A loopback port where no directory is expected to answer; the search must return no
            // objects and exactly one SearchException error.
            using (var helper = new AdHelper(new Logging(), "127.0.0.1:1"))
            {
                var found = helper.Search<IAdObject>("ann", SearchQueryPropertyName.DisplayOrAccountName, SearchMatching.Exact, new List<string>(), out var errors);

                Assert.Empty(found);
                Assert.Equal(SearchErrorType.SearchException, Assert.Single(errors).ErrorType);
            }
        }

        [Fact]
        public void LocalGroupsOfAMachineThatCanNotBeReadGiveAnErrorAndNoGroups()
        {
            var provider = new LocalMembershipProvider(new Logging(), "no-such-host.invalid");

            // The host cannot be resolved, so the test expects no groups and a single error-level
            // entry.
            var groups = provider.GetLocalDirectParents(new SecurityIdentifier("S-1-5-32-545"), new ProcessingStatus(), out var errors);

            Assert.Empty(groups);
            Assert.Equal(SearchErrorLevel.Error, Assert.Single(errors).ErrorLevel);
        }
    }
}
