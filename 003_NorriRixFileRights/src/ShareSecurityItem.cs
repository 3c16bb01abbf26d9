/*
 * Holds one share ACE's mask and type, or a merge of several such items, and tells whether it
 * allows access. Each parent merge through the base class also records, per permission name, which
 * parent contributed it and whether that parent allowed it.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;

using NorriRix.ActiveDirectory;

namespace NorriRix.FileRights
{
  public class ShareSecurityItem : SecurityItemBase
  {
    private readonly int _accessMask;
    private readonly AceType _aceType;

    /// <summary>
    /// Starts true and turns false once an ACE is loaded or a parent merge is recorded; a
    /// parameterless instance stays empty until then.
    /// </summary>
    private bool _isEmpty = true;

    private readonly Dictionary<string, List<InheritanceInfo>> _inheritanceInfo = new Dictionary<string, List<InheritanceInfo>>();

    public ShareSecurityItem () { }

    public ShareSecurityItem (KnownAce ace, string path)
    {
        if (ace == null)
        {
            throw new ArgumentNullException("ace");
        }
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentNullException("path");
        }

        Path = path;
        Identity = new AccountInfo { Sid = ace.SecurityIdentifier };
        _accessMask = ace.AccessMask;
        _aceType = ace.AceType;

        // Only the four access-allowed ACE types count as allowing; any other type, such as a
        // deny, sets up deny permissions.
        if (IsAllowed)
        {
            InitializeAllowPermissions(_accessMask);
        }
        else
        {
            InitializeDenyPermissions(_accessMask);
        }

        _isEmpty = false;
    }

    public SimpleSharingPermissions SimplePermissions => (SimpleSharingPermissions)_accessMask;

    public bool IsEmpty
    {
        get
        {
            return _isEmpty;
        }
    }

    public bool IsAllowed
    {
      get
      {
        return (_aceType == AceType.AccessAllowed || _aceType == AceType.AccessAllowedCallback ||
                _aceType == AceType.AccessAllowedCallbackObject || _aceType == AceType.AccessAllowedObject);
      }
    }

    private bool HasPermissions(FileSystemRights permissions)
    {
      // True only when the item allows and every requested bit is in the mask: with mask 0b0111, a
      // request of 0b0110 passes and 0b1000 fails.
      return IsAllowed && (_accessMask & (int)permissions) == (int)permissions;
    }

    public InheritanceInfo[] GetInheritanceInfo(string permissionName)
    {
        // Returns an empty array when the item is not marked inherited or nothing was recorded
        // under that name; otherwise returns a new array of the recorded entries.
        if (!IsInherited)
        {
            return new InheritanceInfo[0];
        }

        return !_inheritanceInfo.ContainsKey(permissionName) ? new InheritanceInfo[0] : _inheritanceInfo[permissionName].ToArray();
    }

    protected override void RecordParentPermissionMerge(string permissionName, AccountInfo parent, bool allow)
    {
        _isEmpty = false;
        if (!_inheritanceInfo.ContainsKey(permissionName))
        {
            _inheritanceInfo.Add(permissionName, new List<InheritanceInfo>());
        }

        _inheritanceInfo[permissionName].Add(new InheritanceInfo(parent, allow, InheritanceInfo.InheritanceType.SharePermissions));
        base.RecordParentPermissionMerge(permissionName, parent, allow);
      }
   }
}
