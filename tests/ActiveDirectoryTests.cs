/*
 * Tests directory helpers that need no directory server: domain names taken from distinguished
 * names, SID-based equality of AccountInfo, level filtering and raw output of Logging, SID-to-name
 * translation with its cache, and name-to-address lookup.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using NorriRix.ActiveDirectory;
using Xunit;

namespace NorriRix.Tests
{
    public class ActiveDirectoryTests
    {
        [Theory]
        [InlineData("LDAP://dc1/CN=Ann,OU=Staff,DC=Corp,DC=Example", "corp.example")]
        [InlineData("CN=Domain Users,CN=Users,dc=Sub,dc=Corp,dc=Example", "sub.corp.example")]
        public void DomainNameComesFromTheDcPartsLowerCased(string path, string expected)
        {
            // Both an LDAP URL with a server part and a bare DN with lower-case dc= keys give the
            // dot-joined DC values in lower case, e.g. dc=Sub,dc=Corp,dc=Example gives
            // sub.corp.example.
            Assert.Equal(expected, Domain.GetDomainName(path));
        }

        [Fact]
        public void AccountsWithTheSameSidAreOneEntryOfAVisitedSet()
        {
            var visited = new List<AccountInfo> { new AccountInfo { Sid = new SecurityIdentifier("S-1-5-32-545") } };

            // Found although AccountName differs, so AccountInfo equality goes by SID alone.
            Assert.Contains(new AccountInfo { Sid = new SecurityIdentifier("S-1-5-32-545"), AccountName = @"BUILTIN\Users" }, visited);
            Assert.DoesNotContain(new AccountInfo { Sid = new SecurityIdentifier("S-1-5-32-544") }, visited);
            visited.Add(new AccountInfo { Sid = new SecurityIdentifier("S-1-5-32-545") });
            // Distinct collapses the two equal-SID entries, so GetHashCode must agree with that
            // equality too.
            Assert.Single(visited.Distinct());
        }

        [Fact]
        public void LoggingWritesOnlyMessagesWithinTheLevelAndKeepsTextWithoutArgumentsAsItIs()
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            // Trace.Listeners is process-wide, so the finally block removes the listener and
            // restores the default Info level for later tests.
            Trace.Listeners.Add(listener);
            try
            {
                Logging.SetTraceLevel(TraceLevel.Warning);
                var log = new Logging();
                log.Info("Test", "info line {0}", 1);
                // No arguments, so the text passes through unformatted; string.Format would throw
                // FormatException on {braces}.
                log.Error("Test", "error in {braces}");
                log.Warning("Test", "warning {0}", "formatted");
                // Flushes the listener's writer so the StringWriter holds the lines before they
                // are read.
                listener.Flush();

                var text = output.ToString();
                Assert.DoesNotContain("info line", text);
                Assert.Contains("[Test] error in {braces}", text);
                Assert.Contains("warning formatted", text);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                Logging.SetTraceLevel(TraceLevel.Info);
            }
        }

        [Fact]
        public void AccountNameIsTranslatedAndCachedOrReportedAsUnknown()
        {
            var everyone = new AccountInfo { Sid = new SecurityIdentifier("S-1-1-0") };
            // Everyone is a well-known SID that translates without a logger, and its name is then
            // stored in the shared AccountNamesCache.
            Assert.True(everyone.TrySetAccountName(null));
            Assert.True(everyone.IsAccountNameKnown);
            Assert.Equal(everyone.AccountName, AccountNamesCache.Cache.Get(everyone.Sid).AccountName);

            var unknown = new AccountInfo { Sid = new SecurityIdentifier("S-1-5-21-1-2-3-1105") };
            // A domain SID the test machine is not expected to translate: the result is false and
            // nothing is cached, so a failure is never kept as a name.
            Assert.False(unknown.TrySetAccountName(new Logging()));
            Assert.False(unknown.IsAccountNameKnown);
            Assert.Null(AccountNamesCache.Cache.Get(unknown.Sid));
        }

        [Fact]
        public void MachineNamesResolveToTheirIpv4AddressOrNull()
        {
            // localhost must give the IPv4 loopback, and an unresolvable name null rather than an
            // exception.
            Assert.Equal(IPAddress.Loopback, DnsHelper.GetIpAddressForMachineName("localhost"));
            Assert.Null(DnsHelper.GetIpAddressForMachineName("no-such-host.invalid"));
        }
    }
}
