using System;

using NorriRix.ActiveDirectory;

namespace NorriRix.FileRights
{
    /// <summary>
    /// One group's contribution to a right: which account, whether it allows or denies, and
    /// whether it comes from the NTFS or the share permissions.
    /// </summary>
    public class InheritanceInfo
    {
        public InheritanceInfo(AccountInfo identity, bool isAllowed, InheritanceType type)
        {
            Identity = identity;
            IsAllowed = isAllowed;
            InheritanceInfoType = type;
        }

        public AccountInfo Identity { get; }

        public bool IsAllowed { get; }

        public InheritanceType InheritanceInfoType { get; }

        public override string ToString()
        {
            return InheritanceInfoType + " " + (IsAllowed ? "allowed" : "denied") + " by " + Identity;
        }

        /// <summary>
        /// Distinct bits, so one row can carry both kinds.
        /// </summary>
        [Flags]
        public enum InheritanceType
        {
            FileSystemPermissions = 1,
            SharePermissions = 2
        }
    }
}
