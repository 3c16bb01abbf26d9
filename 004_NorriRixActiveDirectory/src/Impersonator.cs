using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// Acts as the given credentials until disposed. The logon is a new-credentials one: this
    /// process keeps its own identity on this machine and uses the credentials on the network
    /// only, so an administrator of another domain works from here. Uses may be nested.
    /// </summary>
    public class Impersonator : IDisposable
    {
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        private IntPtr _token;
        private WindowsImpersonationContext _context;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <exception cref="Win32Exception">The logon failed.</exception>
        public Impersonator(NetworkCredential credential)
        {
            if (!LogonUser(credential.UserName, credential.Domain, credential.Password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out _token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            _context = WindowsIdentity.Impersonate(_token);
        }

        public void Dispose()
        {
            _context?.Undo();
            _context = null;
            if (_token != IntPtr.Zero)
            {
                CloseHandle(_token);
                _token = IntPtr.Zero;
            }
        }
    }
}
