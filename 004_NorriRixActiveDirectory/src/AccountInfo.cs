using System;
using System.Security.Principal;

namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// An account or group by SID, with its name once known. Two instances are equal when their
    /// SIDs are, so lists of accounts can serve as visited sets.
    /// </summary>
    public class AccountInfo
    {
        private static readonly string _logContext = "AccountInfo";

        public SecurityIdentifier Sid { get; set; }

        public string AccountName { get; set; }

        public bool IsAccountNameKnown => !string.IsNullOrEmpty(AccountName);

        /// <summary>
        /// Translates the SID into a DOMAIN\name account name on this machine and keeps the result
        /// in <see cref="AccountNamesCache"/>; false when the SID can't be mapped.
        /// </summary>
        public bool TrySetAccountName(Logging log)
        {
            try
            {
                AccountName = Sid.Translate(typeof(NTAccount)).ToString();
                AccountNamesCache.Cache.Add(this);
                return true;
            }
            catch (SystemException ex)
            {
                log?.Warning(_logContext, "Failed to translate sid " + Sid + " into NTAccount. " + ex.Message);
                return false;
            }
        }

        public override bool Equals(object obj)
        {
            return obj is AccountInfo other && Equals(Sid, other.Sid);
        }

        public override int GetHashCode()
        {
            return Sid?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return IsAccountNameKnown ? AccountName + " (" + Sid + ")" : Convert.ToString(Sid);
        }
    }
}
