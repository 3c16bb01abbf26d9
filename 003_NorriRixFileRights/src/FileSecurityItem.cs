/*
 * Builds the rights of one NTFS access rule for a single account. The constructor resolves the
 * rule's identity to a SID, marks the rule as allow or deny, and passes the raw rights bits to the
 * base class's matching initializer. When the base class merges a parent group's permission into
 * this item, the override first records which group contributed and whether it allowed, keyed by
 * permission name. It then passes the call on. GetInheritanceInfo reads those records back, but
 * only while the item counts as inherited.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

using NorriRix.ActiveDirectory;

namespace NorriRix.FileRights
{
    /// <summary>
    /// NTFS permissions of one access rule, or of several rules merged through group membership.
    /// An item made with the parameterless constructor stays empty until a parent merge is
    /// recorded.
    /// </summary>
    public class FileSecurityItem : SecurityItemBase
    {
        /// <summary>
        /// Per permission name, every parent group merged into it, in merge order. A group merged
        /// twice appears twice.
        /// </summary>
        private readonly Dictionary<string, List<InheritanceInfo>> _inheritanceInfo = new Dictionary<string, List<InheritanceInfo>>();

        public FileSecurityItem() { }

        public FileSecurityItem(FileSystemAccessRule rule, string path)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            Path = path;
            // Translating the identity reference to a SID throws IdentityNotMappedException when
            // it can't be mapped, so a rule for an unknown account fails construction here.
            Identity = new AccountInfo { Sid = (SecurityIdentifier)rule.IdentityReference.Translate(typeof(SecurityIdentifier)) };
            IsAllowed = rule.AccessControlType == AccessControlType.Allow;

            if (IsAllowed)
            {
                // The FileSystemRights flags go to the base class as an int bit mask.
                InitializeAllowPermissions((int)rule.FileSystemRights);
            }
            else
            {
                InitializeDenyPermissions((int)rule.FileSystemRights);
            }
        }

        public bool IsAllowed { get; }

        public InheritanceInfo[] GetInheritanceInfo(string permissionName)
        {
            if (!IsInherited)
            {
                // When IsInherited is false, the recorded merges stay hidden and the caller gets
                // an empty array.
                return new InheritanceInfo[0];
            }

            // An unknown permission name gives an empty array rather than an exception. The copy
            // keeps callers from changing the stored list.
            return !_inheritanceInfo.ContainsKey(permissionName) ? new InheritanceInfo[0] : _inheritanceInfo[permissionName].ToArray();
        }

        protected override void RecordParentPermissionMerge(string permissionName, AccountInfo parent, bool allow)
        {
            if (!_inheritanceInfo.ContainsKey(permissionName))
            {
                _inheritanceInfo.Add(permissionName, new List<InheritanceInfo>());
            }

            _inheritanceInfo[permissionName].Add(new InheritanceInfo(parent, allow, InheritanceInfo.InheritanceType.FileSystemPermissions));
            // The base call runs only after the record exists.
            base.RecordParentPermissionMerge(permissionName, parent, allow);
        }
    }
}
