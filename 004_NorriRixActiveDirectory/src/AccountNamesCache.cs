using System.Collections.Concurrent;
using System.Security.Principal;

namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// Account names already translated in this process, by SID, so that a SID is translated once.
    /// </summary>
    public class AccountNamesCache
    {
        private readonly ConcurrentDictionary<SecurityIdentifier, AccountInfo> _accounts = new ConcurrentDictionary<SecurityIdentifier, AccountInfo>();

        public static AccountNamesCache Cache { get; } = new AccountNamesCache();

        /// <summary>
        /// The known account for the SID, or null when its name has not been found yet.
        /// </summary>
        public AccountInfo Get(SecurityIdentifier sid)
        {
            return sid != null && _accounts.TryGetValue(sid, out var account) ? account : null;
        }

        internal void Add(AccountInfo account)
        {
            _accounts[account.Sid] = new AccountInfo { Sid = account.Sid, AccountName = account.AccountName };
        }
    }
}
