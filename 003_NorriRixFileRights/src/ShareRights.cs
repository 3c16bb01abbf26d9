/*
 * Reads one share's permissions from the serving machine's registry and works out what a given
 * account gets from them. GetShareRights normalizes the UNC path, opens the remote LocalMachine
 * hive by name and then by resolved IP, parses the share's binary descriptor and files each
 * SID-bearing ACE into a SID-keyed list. An overload runs the same steps under impersonation.
 * GetSecurityItemForIdentity2 later reads that list, keeps the lists whose SID is the account or
 * one of its parent groups, and merges them into one item.
 */
namespace NorriRix.FileRights
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Net;
   using System.Security;
   using System.Security.AccessControl;
   using System.Security.Authentication;
   using System.Security.Principal;

   using NorriRix.ActiveDirectory;

   using Microsoft.Win32;

   /// <summary>
   /// Share-level rights of one share, built from the DACL stored in the serving machine's
   /// registry. Every ACE is kept, grouped by SID.
   /// </summary>
   public class ShareRights : AccessRightsBase
   {
      /// <summary>
      /// Keyed by the SID's string form; each list holds the items of all ACEs for that SID in DACL
      /// order, so allow and deny entries for one SID sit together.
      /// </summary>
      private readonly Dictionary<string, List<ShareSecurityItem>> _accessControlList = new Dictionary<string, List<ShareSecurityItem>>();

     /// <summary>
     /// Two separator characters, the UNC prefix (a double backslash on Windows), used both to
     /// detect and to add the leading slashes.
     /// </summary>
     private static readonly string _shareSlashes = string.Concat(Path.DirectorySeparatorChar, Path.DirectorySeparatorChar);

     private static readonly string _logContext = "ShareRights";

     private ShareRights()
      {
      }

      public static ShareRights GetShareRights(Logging log, string fullShareName, NetworkCredential credential, IActiveDirectoryHelper adHelper)
      {
        // The impersonation covers the whole registry read and ends with the using block, even
        // when the inner call throws.
        using (new Impersonator(credential)) return GetShareRights(log, fullShareName, adHelper);
      }

      /// <summary>
      /// Returns null when the path has no machine and share part; throws when the registry can't
      /// be opened, the share has no value, or the descriptor has no DACL.
      /// </summary>
      public static ShareRights GetShareRights(Logging log, string fullShareName, IActiveDirectoryHelper adHelper)
      {
        log?.Debug(_logContext, "Creating instance for path '{0}'", fullShareName);

        ShareRights rights = new ShareRights {AdHelper = adHelper};
        RawSecurityDescriptor securityDescriptor;
        RegistryKey hive = null;

        try
        {
           // Example: ' server\share\sub' becomes '\\server\share\sub', whose root
           // '\\server\share' splits into 'server' and 'share'.
           fullShareName = fullShareName.Trim();
           if (!fullShareName.StartsWith(_shareSlashes))
           {
              fullShareName = _shareSlashes + fullShareName;
           }

           string[] pathParts = Path.GetPathRoot(fullShareName)
              .Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
           // A bare machine name yields one part, so there is no share to look up; hive is still
           // null, so the finally block closes nothing.
           if (pathParts.Length < 2) return null;

           string machineName = pathParts[0];
           string fileshareName = pathParts[1];
           rights.MachineName = machineName;
           // MachineName ends as the resolved address text when one is found, else as the name
           // given; a null lookup result counts as unresolved.
           if (!IPAddress.TryParse(machineName, out IPAddress ip))
           {
             ip = DnsHelper.GetIpAddressForMachineName(machineName);
           }
           rights.MachineName = ip != null ? ip.ToString() : machineName;
           try
           {
             log?.Debug(_logContext, "Opening remote registry on machine " + machineName);
              // The first attempt uses the name exactly as written; the IP fallback runs only when
              // this throws and an address is known.
              hive = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machineName);
           }
           catch (Exception e)
           {
             log?.Debug(_logContext, "Opening registry failed, trying with ip address. " + e);
             if (ip != null)
             {
              rights.MachineName = ip.ToString();
              try
              {
                 log?.Debug(_logContext, "Opening remote registry on machine " + ip);
                hive = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ip.ToString());
              }
              catch (Exception ex)
              {
                log?.Error(_logContext, "Opening remote registry failed. " + ex);
              }
           }
           }

           // This is thrown inside the try, so the outer catch logs it a second time before
           // rethrowing, and the finally block still runs.
           if (hive == null)
           {
             log?.Error(_logContext, "Failed to open remote registry key. Returning null.");
              throw new SecurityException("Failed to read remote registry.");
           }

           log?.Debug(_logContext, "Getting security descriptor");
           object securityObject = GetValueForMatchingShare(log, hive, @"System\CurrentControlSet\Services\LanManServer\Shares\Security", fileshareName);
           if (securityObject == null)
           {
              throw new DirectoryNotFoundException();
           }
           securityDescriptor = GetSecurityInfoForShare(securityObject);

           if (securityDescriptor.DiscretionaryAcl == null)
           {
             log?.Warning(_logContext, "Discretionary ACL is not available. User is not authorized to read the DACL");
             throw new AuthenticationException("User is not authorized to read the DACL");
           }

           PermissionDiagnostics.Instance.WriteRawAcl(fullShareName, securityDescriptor.DiscretionaryAcl);

           AceEnumerator aclEnumarator = securityDescriptor.DiscretionaryAcl.GetEnumerator();
           while (aclEnumarator.MoveNext())
           {
              GenericAce ace = aclEnumarator.Current;

              // Only KnownAce types carry a SecurityIdentifier; other ACE types are logged and
              // left out of the list.
              if (ace is KnownAce knownAce)
              {
                string aceSid = knownAce.SecurityIdentifier.ToString();
                if (!rights._accessControlList.ContainsKey(aceSid))
                {
                   rights._accessControlList.Add(aceSid, new List<ShareSecurityItem>());
                }
                // Each item takes the share name rather than the full path as its Path, and is
                // marked direct because it comes straight from the share's DACL.
                rights._accessControlList[aceSid].Add(new ShareSecurityItem(knownAce, fileshareName){ IsDirect = true });
              }
              else
              {
                log?.Warning(_logContext, "An entry in DACL is not of type KnownAce: " + ace.GetType());
              }
           }
         }
      catch (Exception ex)
      {
        log?.Error(_logContext, "Exception: " + ex);
        throw;
      }
        finally
        {
           if (hive != null)
           {
              hive.Close();
           }
        }
        return rights;
      }

      /// <summary>
      /// Returns null when cancellation is seen after the parent search or between ACL entries.
      /// Otherwise it merges every ACE list whose SID is the account or a parent found, or returns
      /// an empty item when none match; lookup errors come back through allSearchErrors.
      /// </summary>
      public ShareSecurityItem GetSecurityItemForIdentity2(
        Logging log,
        string sid,
        ProcessingStatus status,
        out List<SearchError> allSearchErrors)
      {
       log?.Debug(_logContext, "ShareRights.GetSecurityItemForIdentity2 " + sid);

       allSearchErrors = new List<SearchError>();
       List<AccountInfo> idList = new List<AccountInfo>();
       AccountInfo ai = new AccountInfo { Sid = new SecurityIdentifier(sid) };
       ai.TrySetAccountName(log);
       log?.Debug(_logContext, "Getting list of all parents");

       idList = GetAllParents2(log, ai, status, allSearchErrors);
       if (status.CancellationPending){
        log?.Debug(_logContext, "Cancelled.");
        return null;
       }
       PermissionDiagnostics.Instance.WriteParentFlatList(sid, idList);
       log?.Debug(_logContext, "Getting effective entries");

        List<ShareSecurityItem> effective = new List<ShareSecurityItem>();
        foreach (KeyValuePair<string, List<ShareSecurityItem>> entry in _accessControlList)
        {
           SecurityIdentifier entryIdentity = new SecurityIdentifier(entry.Key);
           // Direct entries skip the parent loop, so one SID's list is never added twice.
           if (entryIdentity == ai.Sid)
           {
              effective.AddRange(entry.Value);
            log?.Debug(_logContext, "effective entries: " + string.Join(", ", entry.Value));
            continue;
           }

           // The break stops at the first matching parent, so duplicates in idList don't add the
           // list again.
           foreach (var aidps in idList)
           {
              if (aidps.Sid != entryIdentity)
              {
                 continue;
              }

              effective.AddRange(entry.Value);
            log?.Debug(_logContext, "effective entries: " + string.Join(", ", entry.Value));
            break;
            }

           if (status.CancellationPending)
           {
            log?.Debug(_logContext, "Cancelled.");
            return null;
            }
         }

        ShareSecurityItem mergedEntry = new ShareSecurityItem();
        if (effective.Count == 0)
        {
         log?.Debug(_logContext, "No effective entries found. Returning empty item.");
          return mergedEntry;
        }

       log?.Debug(_logContext, "Merging");

        // Example: account U is in group G, and the DACL has entries for U and G; both lists land
        // in effective, the merge combines them, IsDirect turns true from U's items and
        // IsInherited turns true from G's.
        foreach (ShareSecurityItem ssi in effective)
        {
           mergedEntry.ParentMerge(log, ssi);
         if (ssi.Identity.Sid == ai.Sid)
         {
           mergedEntry.IsDirect = true; // We have to set this for the report to display inheritance correctly
         }
       }

        // Any group contribution makes the result inherited.
        mergedEntry.IsInherited = effective.Exists(ssi => ssi.Identity.Sid != ai.Sid);

        log?.Debug(_logContext, "Returning ShareSecurityItem " + mergedEntry);

        return mergedEntry;
      }

      private static RawSecurityDescriptor GetSecurityInfoForShare(object securityObject)
      {
        return new RawSecurityDescriptor((byte[])(securityObject), 0);
      }

      /// <summary>
      /// Returns the value of the first name under subkeyName that equals shareName ignoring case,
      /// or null when key is null, the subkey is missing or nothing matches; errors are logged and
      /// rethrown, and the subkey is closed on every path.
      /// </summary>
      private static object GetValueForMatchingShare(Logging log, RegistryKey key, string subkeyName, string shareName)
      {
         if (key == null) return null;
         RegistryKey subkey = null;

         try
         {
            subkey = key.OpenSubKey(subkeyName);

            if (subkey == null)
            {
               return null;
            }

            string[] names = subkey.GetValueNames();
            foreach (string entry in names)
            {
               if (entry.Equals(shareName, StringComparison.InvariantCultureIgnoreCase))
               {
                  return subkey.GetValue(entry);
               }
            }
         }

         catch (SecurityException ex)
         {
          log?.Error(_logContext,"User is not allowed to read the registry. " + ex);
          throw;
         }

         catch (Exception ex)
         {
            log?.Error(_logContext, "GetValueForMatchinShare failed: " + ex);
            throw;
         }

         finally
         {
            if (subkey != null)
            {
               subkey.Close();
            }
         }

         return null;
      }
   }
}
