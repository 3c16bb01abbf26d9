using System;
using System.Linq;

namespace NorriRix.ActiveDirectory
{
    public static class Domain
    {
        /// <summary>
        /// The lower-cased DNS domain name from the DC= parts of an LDAP path or distinguished
        /// name: "LDAP://dc1/CN=Ann,OU=Staff,DC=Corp,DC=Example" gives "corp.example".
        /// </summary>
        public static string GetDomainName(string path)
        {
            var parts = path.Split(',')
                .Select(part => part.Trim())
                .Where(part => part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(part => part.Substring(3));
            return string.Join(".", parts).ToLowerInvariant();
        }
    }
}
