/*
 * Tests the permission items built from NTFS rules and share ACEs: reading rights from one entry,
 * merging entries of several groups with deny taking precedence, recording which group grants or
 * denies each right, intersecting NTFS and share rights, display names of rights, and the
 * diagnostics writer. Rule and Ace wrap one direct entry for a fixed folder or share, so each test
 * starts from known rights.
 */
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using NorriRix.FileRights;
using Xunit;

namespace NorriRix.Tests
{
    public class FileRightsTests
    {
        private static readonly SecurityIdentifier User = new SecurityIdentifier("S-1-5-21-1-2-3-1105");
        private static readonly SecurityIdentifier Users = new SecurityIdentifier("S-1-5-32-545");
        private const string Folder = @"\\srv\share\folder";

        private static FileSecurityItem Rule(SecurityIdentifier sid, FileSystemRights rights, AccessControlType type)
        {
            // Marks the entry as direct on the fixed folder path.
            return new FileSecurityItem(new FileSystemAccessRule(sid, rights, type), Folder) { IsDirect = true };
        }

        private static ShareSecurityItem Ace(SecurityIdentifier sid, SimpleSharingPermissions permissions, AceQualifier qualifier)
        {
            // CommonAce takes the permission bits as an int access mask; false means not a
            // callback ACE and null means no opaque data.
            return new ShareSecurityItem(new CommonAce(AceFlags.None, qualifier, (int)permissions, sid, false, null), "share") { IsDirect = true };
        }

        [Fact]
        public void AnEntryAllowsOrDeniesItsRightsAndDenyWinsInAMerge()
        {
            var allow = Rule(User, FileSystemRights.Read, AccessControlType.Allow);
            var deny = Rule(User, FileSystemRights.ReadData, AccessControlType.Deny);
            var shareDeny = Ace(User, SimpleSharingPermissions.Read, AceQualifier.AccessDenied);

            Assert.True(allow.CanRead());
            // A right the rule does not mention is null (not specified), not false; Read covers no
            // write rights.
            Assert.Null(allow.CanWrite());
            // A deny of ReadData gives false for that right.
            Assert.False(deny.CanReadData());
            Assert.False(shareDeny.IsAllowed);
            Assert.False(shareDeny.CanRead());

            var merged = new FileSecurityItem();
            merged.ParentMerge(null, allow);
            merged.ParentMerge(null, deny);
            // Read allowed and ReadData denied leave ReadData false, while ReadAttributes, part of
            // Read and not denied, stays true.
            Assert.False(merged.CanReadData());
            Assert.True(merged.CanReadAttributes());
        }

        [Fact]
        public void ParentMergeRecordsWhichGroupGrantsOrDeniesEachRight()
        {
            var merged = new FileSecurityItem();
            merged.ParentMerge(null, Rule(User, FileSystemRights.Modify, AccessControlType.Allow));
            merged.ParentMerge(null, Rule(Users, FileSystemRights.Write, AccessControlType.Deny));

            // Nothing is returned until IsInherited is set, even though two rules were merged.
            Assert.Empty(merged.GetInheritanceInfo("Write"));
            merged.IsInherited = true;
            var write = merged.GetInheritanceInfo("Write");
            // Write is allowed through the user's Modify and denied by Users, listed in merge
            // order.
            Assert.Equal(new[] { true, false }, write.Select(info => info.IsAllowed));
            Assert.Equal(Users, write[1].Identity.Sid);
            // Users is a built-in SID, so its name resolves.
            Assert.True(write[1].Identity.IsAccountNameKnown);
            Assert.All(write, info => Assert.Equal(InheritanceInfo.InheritanceType.FileSystemPermissions, info.InheritanceInfoType));
            // Of the two rules only Modify contains ExecuteFile, so the user's rule is its single
            // source.
            Assert.Equal(User, Assert.Single(merged.GetInheritanceInfo("ExecuteFile")).Identity.Sid);
            // The deny from Users outweighs the user's allow, so the merged item cannot write.
            Assert.False(merged.CanWrite());

            var share = new ShareSecurityItem();
            share.ParentMerge(null, Ace(Users, SimpleSharingPermissions.Read, AceQualifier.AccessAllowed));
            share.IsInherited = true;
            Assert.False(share.IsEmpty);
            // Share entries are tagged as share permissions, not file system ones.
            Assert.Equal(InheritanceInfo.InheritanceType.SharePermissions, Assert.Single(share.GetInheritanceInfo("Read")).InheritanceInfoType);
        }

        [Fact]
        public void EffectiveRightsAreThoseThatNtfsAndTheShareBothGrant()
        {
            var ntfs = Rule(User, FileSystemRights.Modify, AccessControlType.Allow);
            var share = Ace(Users, SimpleSharingPermissions.Read, AceQualifier.AccessAllowed);

            // Calculate keeps a right only where both items grant it: Modify on NTFS and Read on
            // the share give read but neither write nor full control.
            var calculated = SecurityItemBase.Calculate(ntfs, share);

            Assert.True(calculated.CanRead());
            Assert.False(calculated.CanWrite());
            Assert.False(calculated.CanFullControl());
            // The NTFS input keeps Write, so Calculate leaves its inputs unchanged.
            Assert.True(ntfs.CanWrite());
            // With no NTFS item the share item itself is returned, not a copy.
            Assert.Same(share, SecurityItemBase.Calculate(null, share));
        }

        [Theory]
        [InlineData(" readdata ", "Read Data")]
        [InlineData("DeleteSubdirectoriesAndFiles", "Delete Subdirectories And Files")]
        [InlineData(null, "Unknown")]
        [InlineData("Execute", "Unknown")]
        public void RightsHaveDisplayNames(string name, string expected)
        {
            // Names are trimmed and matched without regard to case, and known rights get spaces
            // between words; null and names outside the known set give Unknown.
            Assert.Equal(expected, SecurityItemBase.GetPermissionDisplayName(name));
        }

        [Fact]
        public void DiagnosticsWriteTheResultsOnlyWhenEnabled()
        {
            // Enabled is switched on only around the write and turned off in finally, whatever
            // fails.
            var diagnostics = PermissionDiagnostics.Instance;
            var ntfs = Rule(User, FileSystemRights.Read, AccessControlType.Allow);
            try
            {
                diagnostics.Enabled = false;
                diagnostics.WriteCustomMessage("not written");
                diagnostics.Enabled = true;
                diagnostics.WriteSecurityItems(ntfs, null, null);
            }
            finally
            {
                diagnostics.Enabled = false;
            }

            // The file is read after diagnostics are off; lines end in CRLF, rights the item
            // leaves unset print as "not specified", and a null share prints as <null>.
            var text = File.ReadAllText(diagnostics.TargetFile);
            Assert.DoesNotContain("not written", text);
            Assert.Contains("Ntfs:\r\nPath:" + Folder + "\r\nIdentity:" + User, text);
            Assert.Contains("  Read True\r\n", text);
            Assert.Contains("  Write not specified\r\n", text);
            Assert.Contains("Share:\r\n<null>", text);
        }

        [Fact]
        public void ShareRightsOfAPathWithoutAShareNameAreNull()
        {
            // Without a share name the result is null.
            Assert.Null(ShareRights.GetShareRights(null, "server", null));
        }

        [Fact]
        public void NtfsRightsOfAPathThatDoesNotExistAreRefused()
        {
            // A file under a folder that does not exist makes the constructor throw
            // DirectoryNotFoundException rather than give empty rights.
            Assert.Throws<DirectoryNotFoundException>(() => new FileOrFolderRights(null, Path.Combine(Path.GetTempPath(), "no-such-folder", "file"), null));
        }
    }
}
