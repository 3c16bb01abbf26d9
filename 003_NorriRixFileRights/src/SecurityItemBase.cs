/*
 * Models one identity's file-system rights on one path as a pair of Allow and Deny flags for each
 * right, and reduces each pair to a tri-state answer through its Can method. Derived types fill
 * the flags from an access-rule mask with InitializeAllowPermissions and
 * InitializeDenyPermissions. Items are then combined in two ways: Merge and ParentMerge OR the
 * flags together, so a deny from either side wins, while Calculate builds a copy that allows only
 * what both inputs allow and denies the rest. The combining code finds the Allow and Deny
 * properties by building names from each Can method, so every right must use one name across its
 * Allow, Deny and Can members. Parent merges report each decided right to an overridable hook, and
 * ToString and GetPermissions expose the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using NorriRix.ActiveDirectory;

namespace NorriRix.FileRights {
    /// <summary>
    /// Abstract base for one security entry. The setters of the flag properties are protected, so a
    /// derived type decides which mask feeds which set.
    /// </summary>
    public abstract class SecurityItemBase {
        #region Permission flags
        /// <summary>
        /// Deny flags, one per right, set by InitializeDenyPermissions and ORed in by the merge
        /// methods. Their names must stay "Deny" plus the name used by the matching Can method,
        /// because reflection finds them by that name.
        /// </summary>
        protected bool DenyAppendData { get; set; }
        protected bool DenyChangePermissions { get; set; }
        protected bool DenyCreateDirectories { get; set; }
        protected bool DenyCreateFiles { get; set; }
        protected bool DenyDelete { get; set; }
        protected bool DenyDeleteSubdirectoriesAndFiles { get; set; }
        protected bool DenyExecuteFile { get; set; }
        protected bool DenyFullControl { get; set; }
        protected bool DenyListDirectory { get; set; }
        protected bool DenyModify { get; set; }
        protected bool DenyRead { get; set; }
        protected bool DenyReadAndExecute { get; set; }
        protected bool DenyReadAttributes { get; set; }
        protected bool DenyReadData { get; set; }
        protected bool DenyReadExtendedAttributes { get; set; }
        protected bool DenyReadPermissions { get; set; }
        protected bool DenySynchronize { get; set; }
        protected bool DenyTakeOwnership { get; set; }
        protected bool DenyTraverse { get; set; }
        protected bool DenyWrite { get; set; }
        protected bool DenyWriteAttributes { get; set; }
        protected bool DenyWriteData { get; set; }
        protected bool DenyWriteExtendedAttributes { get; set; }

        /// <summary>
        /// Allow flags, the counterpart of the Deny flags above. They follow the same naming rule:
        /// "Allow" plus the Can suffix.
        /// </summary>
        protected bool AllowAppendData { get; set; }
        protected bool AllowChangePermissions { get; set; }
        protected bool AllowCreateDirectories { get; set; }
        protected bool AllowCreateFiles { get; set; }
        protected bool AllowDelete { get; set; }
        protected bool AllowDeleteSubdirectoriesAndFiles { get; set; }
        protected bool AllowExecuteFile { get; set; }
        protected bool AllowFullControl { get; set; }
        protected bool AllowListDirectory { get; set; }
        protected bool AllowModify { get; set; }
        protected bool AllowRead { get; set; }
        protected bool AllowReadAndExecute { get; set; }
        protected bool AllowReadAttributes { get; set; }
        protected bool AllowReadData { get; set; }
        protected bool AllowReadExtendedAttributes { get; set; }
        protected bool AllowReadPermissions { get; set; }
        protected bool AllowSynchronize { get; set; }
        protected bool AllowTakeOwnership { get; set; }
        protected bool AllowTraverse { get; set; }
        protected bool AllowWrite { get; set; }
        protected bool AllowWriteAttributes { get; set; }
        protected bool AllowWriteData { get; set; }
        protected bool AllowWriteExtendedAttributes { get; set; }

        public bool IsInherited { get; set; }
        public bool IsDirect { get; set; }

        /// <summary>
        /// Each Can method returns null when neither flag is set, which means the entry says
        /// nothing about that right. It returns false when Deny is set, whatever Allow says, and
        /// true only when Allow is set and Deny is not. For example, Allow=true and Deny=true gives
        /// false.
        /// </summary>
        public bool? CanAppendData() { return DenyAppendData || AllowAppendData ? !DenyAppendData && AllowAppendData : (bool?) null; }
        public bool? CanChangePermissions() { return DenyChangePermissions || AllowChangePermissions ? !DenyChangePermissions && AllowChangePermissions : (bool?) null; }
        public bool? CanCreateDirectories() { return DenyCreateDirectories || AllowCreateDirectories ? !DenyCreateDirectories && AllowCreateDirectories : (bool?) null; }
        public bool? CanCreateFiles() { return DenyCreateFiles || AllowCreateFiles ? !DenyCreateFiles && AllowCreateFiles : (bool?) null; }
        public bool? CanDelete() { return DenyDelete || AllowDelete ? !DenyDelete && AllowDelete : (bool?) null; }
        public bool? CanDeleteSubdirectoriesAndFiles() { return DenyDeleteSubdirectoriesAndFiles || AllowDeleteSubdirectoriesAndFiles ? !DenyDeleteSubdirectoriesAndFiles && AllowDeleteSubdirectoriesAndFiles : (bool?) null; }
        public bool? CanExecuteFile() { return DenyExecuteFile || AllowExecuteFile ? !DenyExecuteFile && AllowExecuteFile : (bool?) null; }
        public bool? CanFullControl() { return DenyFullControl || AllowFullControl ? !DenyFullControl && AllowFullControl : (bool?) null; }
        public bool? CanListDirectory() { return DenyListDirectory || AllowListDirectory ? !DenyListDirectory && AllowListDirectory : (bool?) null; }
        public bool? CanModify() { return DenyModify || AllowModify ? !DenyModify && AllowModify : (bool?) null; }
        public bool? CanRead() { return DenyRead || AllowRead ? !DenyRead && AllowRead : (bool?) null; }
        public bool? CanReadAndExecute() { return DenyReadAndExecute || AllowReadAndExecute ? !DenyReadAndExecute && AllowReadAndExecute : (bool?) null; }
        public bool? CanReadAttributes() { return DenyReadAttributes || AllowReadAttributes ? !DenyReadAttributes && AllowReadAttributes : (bool?) null; }
        public bool? CanReadData() { return DenyReadData || AllowReadData ? !DenyReadData && AllowReadData : (bool?) null; }
        public bool? CanReadExtendedAttributes() { return DenyReadExtendedAttributes || AllowReadExtendedAttributes ? !DenyReadExtendedAttributes && AllowReadExtendedAttributes : (bool?) null; }
        public bool? CanReadPermissions() { return DenyReadPermissions || AllowReadPermissions ? !DenyReadPermissions && AllowReadPermissions : (bool?) null; }
        public bool? CanSynchronize() { return DenySynchronize || AllowSynchronize ? !DenySynchronize && AllowSynchronize : (bool?) null; }
        public bool? CanTakeOwnership() { return DenyTakeOwnership || AllowTakeOwnership ? !DenyTakeOwnership && AllowTakeOwnership : (bool?) null; }
        public bool? CanTraverse(){ return DenyTraverse || AllowTraverse ? !DenyTraverse && AllowTraverse : (bool?) null; }
        public bool? CanWrite() { return DenyWrite || AllowWrite ? !DenyWrite && AllowWrite : (bool?) null; }
        public bool? CanWriteAttributes() { return DenyWriteAttributes || AllowWriteAttributes ? !DenyWriteAttributes && AllowWriteAttributes : (bool?) null; }
        public bool? CanWriteData() { return DenyWriteData || AllowWriteData ? !DenyWriteData && AllowWriteData : (bool?) null; }
        public bool? CanWriteExtendedAttributes() { return DenyWriteExtendedAttributes || AllowWriteExtendedAttributes ? !DenyWriteExtendedAttributes && AllowWriteExtendedAttributes : (bool?) null; }
        #endregion
        #region Properties
        /// <summary>
        /// The setter is protected, so outside this class only derived types set it. The merge
        /// methods also adopt the other item's path when this one is empty.
        /// </summary>
        public string Path { get; protected set; }
        /// <summary>
        /// ParentMerge reads this on the other item whenever the other item has a decided right, so
        /// it must be non-null there.
        /// </summary>
        public AccountInfo Identity { get; set; }
        #endregion

        /// <summary>
        /// Each value is a delegate bound to this instance, so it evaluates the flags when invoked
        /// rather than when the dictionary is built. A later merge is therefore visible through a
        /// dictionary obtained earlier. The keys are the same names GetPermissionDisplayName
        /// recognises.
        /// </summary>
        public Dictionary<string, Func<bool?>> GetPermissions() {
            return new Dictionary<string, Func<bool?>> {
                {"AppendData", CanAppendData},
                {"ChangePermissions", CanChangePermissions},
                {"CreateDirectories", CanCreateDirectories},
                {"CreateFiles", CanCreateFiles},
                {"Delete", CanDelete},
                {"DeleteSubdirectoriesAndFiles", CanDeleteSubdirectoriesAndFiles},
                {"ExecuteFile", CanExecuteFile},
                {"FullControl", CanFullControl},
                {"ListDirectory", CanListDirectory},
                {"Modify", CanModify},
                {"Read", CanRead},
                {"ReadAndExecute", CanReadAndExecute},
                {"ReadAttributes", CanReadAttributes},
                {"ReadData", CanReadData},
                {"ReadExtendedAttributes", CanReadExtendedAttributes},
                {"ReadPermissions", CanReadPermissions},
                {"Synchronize", CanSynchronize},
                {"TakeOwnership", CanTakeOwnership},
                {"Traverse", CanTraverse},
                {"Write", CanWrite},
                {"WriteAttributes", CanWriteAttributes},
                {"WriteData", CanWriteData},
                {"WriteExtendedAttributes", CanWriteExtendedAttributes}
            };
        }

        /// <summary>
        /// Gets a friendly name for display for an internal name.
        /// </summary>
        public static string GetPermissionDisplayName(string permissionName) {
            // Null input and any name not in the list below both give "Unknown"; no exception is
            // thrown.
            if(permissionName == null)
                return "Unknown";
            // Surrounding whitespace is removed and the comparisons ignore case, so " readdata "
            // maps to "Read Data".
            var name = permissionName.Trim();
 
            if(name.Equals("AppendData", StringComparison.InvariantCultureIgnoreCase))
                return "Append Data";
            if(name.Equals("ChangePermissions", StringComparison.InvariantCultureIgnoreCase))
                return "Change Permissions";
            if(name.Equals("CreateDirectories", StringComparison.InvariantCultureIgnoreCase))
                return "Create Directories";
            if(name.Equals("CreateFiles", StringComparison.InvariantCultureIgnoreCase))
                return "Create Files";
            if(name.Equals("Delete", StringComparison.InvariantCultureIgnoreCase))
                return "Delete";
            if(name.Equals("DeleteSubdirectoriesAndFiles", StringComparison.InvariantCultureIgnoreCase))
                return "Delete Subdirectories And Files";
            if(name.Equals("ExecuteFile", StringComparison.InvariantCultureIgnoreCase))
                return "Execute File";
            if(name.Equals("FullControl", StringComparison.InvariantCultureIgnoreCase))
                return "Full Control";
            if(name.Equals("ListDirectory", StringComparison.InvariantCultureIgnoreCase))
                return "List Directory";
            if(name.Equals("Modify", StringComparison.InvariantCultureIgnoreCase))
                return "Modify";
            if(name.Equals("Read", StringComparison.InvariantCultureIgnoreCase))
                return "Read";
            if(name.Equals("ReadAndExecute", StringComparison.InvariantCultureIgnoreCase))
                return "Read And Execute";
            if(name.Equals("ReadAttributes", StringComparison.InvariantCultureIgnoreCase))
                return "Read Attributes";
            if(name.Equals("ReadData", StringComparison.InvariantCultureIgnoreCase))
                return "Read Data";
            if(name.Equals("ReadExtendedAttributes", StringComparison.InvariantCultureIgnoreCase))
                return "Read Extended Attributes";
            if(name.Equals("ReadPermissions", StringComparison.InvariantCultureIgnoreCase))
                return "Read Permissions";
            if(name.Equals("Synchronize", StringComparison.InvariantCultureIgnoreCase))
                return "Synchronize";
            if(name.Equals("TakeOwnership", StringComparison.InvariantCultureIgnoreCase))
                return "Take Ownership";
            if(name.Equals("Traverse", StringComparison.InvariantCultureIgnoreCase))
                return "Traverse";
            if(name.Equals("Write", StringComparison.InvariantCultureIgnoreCase))
                return "Write";
            if(name.Equals("WriteAttributes", StringComparison.InvariantCultureIgnoreCase))
                return "Write Attributes";
            if(name.Equals("WriteData", StringComparison.InvariantCultureIgnoreCase))
                return "Write Data";
            if(name.Equals("WriteExtendedAttributes", StringComparison.InvariantCultureIgnoreCase))
                return "Write Extended Attributes";
            // An empty or whitespace-only name also ends here, because after trimming it matches
            // none of the names above.
            return "Unknown";
        }

        /// <summary>
        /// Sets every Allow flag from one rule's access mask, using Contains, so a flag is set only
        /// when all the bits of its FileSystemRights value are in the mask.
        /// </summary>
        protected void InitializeAllowPermissions(int accessMask) {
            AllowAppendData = Contains(FileSystemRights.AppendData, accessMask);
            AllowChangePermissions = Contains(FileSystemRights.ChangePermissions, accessMask);
            // CreateDirectories and AppendData share the same FileSystemRights bit value, so both
            // flags always come out equal. CreateFiles and WriteData, ListDirectory and ReadData,
            // and Traverse and ExecuteFile pair up the same way.
            AllowCreateDirectories = Contains(FileSystemRights.AppendData, accessMask);
            AllowCreateFiles = Contains(FileSystemRights.WriteData, accessMask);
            AllowDelete = Contains(FileSystemRights.Delete, accessMask);
            AllowDeleteSubdirectoriesAndFiles = Contains(FileSystemRights.DeleteSubdirectoriesAndFiles, accessMask);
            AllowExecuteFile = Contains(FileSystemRights.ExecuteFile, accessMask);
            AllowFullControl = Contains(FileSystemRights.FullControl, accessMask);
            AllowListDirectory = Contains(FileSystemRights.ReadData, accessMask);
            AllowModify = Contains(FileSystemRights.Modify, accessMask);
            // Read is a composite of ReadData, ReadExtendedAttributes, ReadAttributes and
            // ReadPermissions. A mask granting only some of those leaves AllowRead false even
            // though AllowReadData may be true.
            AllowRead = Contains(FileSystemRights.Read, accessMask);
            AllowReadAndExecute = Contains(FileSystemRights.ReadAndExecute, accessMask);
            AllowReadAttributes = Contains(FileSystemRights.ReadAttributes, accessMask);
            AllowReadData = Contains(FileSystemRights.ReadData, accessMask);
            AllowReadExtendedAttributes = Contains(FileSystemRights.ReadExtendedAttributes, accessMask);
            AllowReadPermissions = Contains(FileSystemRights.ReadPermissions, accessMask);
            AllowSynchronize = Contains(FileSystemRights.Synchronize, accessMask);
            AllowTakeOwnership = Contains(FileSystemRights.TakeOwnership, accessMask);
            AllowTraverse = Contains(FileSystemRights.ExecuteFile, accessMask);
            AllowWrite = Contains(FileSystemRights.Write, accessMask);
            AllowWriteAttributes = Contains(FileSystemRights.WriteAttributes, accessMask);
            AllowWriteData = Contains(FileSystemRights.WriteData, accessMask);
            AllowWriteExtendedAttributes = Contains(FileSystemRights.WriteExtendedAttributes, accessMask);
        }

        /// <summary>
        /// Mirror of InitializeAllowPermissions for a deny rule's mask. The mapping must stay
        /// identical between the two methods, or a right's Allow and Deny flags would come from
        /// different bits.
        /// </summary>
        protected void InitializeDenyPermissions(int accessMask) {
            DenyAppendData = Contains(FileSystemRights.AppendData, accessMask);
            DenyChangePermissions = Contains(FileSystemRights.ChangePermissions, accessMask);
            DenyCreateDirectories = Contains(FileSystemRights.AppendData, accessMask);
            DenyCreateFiles = Contains(FileSystemRights.WriteData, accessMask);
            DenyDelete = Contains(FileSystemRights.Delete, accessMask);
            DenyDeleteSubdirectoriesAndFiles = Contains(FileSystemRights.DeleteSubdirectoriesAndFiles, accessMask);
            DenyExecuteFile = Contains(FileSystemRights.ExecuteFile, accessMask);
            DenyFullControl = Contains(FileSystemRights.FullControl, accessMask);
            DenyListDirectory = Contains(FileSystemRights.ReadData, accessMask);
            DenyModify = Contains(FileSystemRights.Modify, accessMask);
            DenyRead = Contains(FileSystemRights.Read, accessMask);
            DenyReadAndExecute = Contains(FileSystemRights.ReadAndExecute, accessMask);
            DenyReadAttributes = Contains(FileSystemRights.ReadAttributes, accessMask);
            DenyReadData = Contains(FileSystemRights.ReadData, accessMask);
            DenyReadExtendedAttributes = Contains(FileSystemRights.ReadExtendedAttributes, accessMask);
            DenyReadPermissions = Contains(FileSystemRights.ReadPermissions, accessMask);
            DenySynchronize = Contains(FileSystemRights.Synchronize, accessMask);
            DenyTakeOwnership = Contains(FileSystemRights.TakeOwnership, accessMask);
            DenyTraverse = Contains(FileSystemRights.ExecuteFile, accessMask);
            DenyWrite = Contains(FileSystemRights.Write, accessMask);
            DenyWriteAttributes = Contains(FileSystemRights.WriteAttributes, accessMask);
            DenyWriteData = Contains(FileSystemRights.WriteData, accessMask);
            DenyWriteExtendedAttributes = Contains(FileSystemRights.WriteExtendedAttributes, accessMask);
        }

        /// <summary>
        /// Tests that every bit of right is present in the mask, not just any bit. For example,
        /// Read (0x20089) against a mask of 0x1 gives 0x1, which is not equal to 0x20089, so the
        /// result is false. Against 0x20089 or any superset of those bits the result is true.
        /// </summary>
        protected static bool Contains(FileSystemRights right, int ruleAccessMask){
            return (right & (FileSystemRights) ruleAccessMask) == right;
        }

        /// <summary>
        /// Combines two items so that a right is allowed only when both inputs allow it. Every
        /// other case, including when either side has no entry for the right, becomes an explicit
        /// deny. The result is a new object; neither input is changed.
        /// </summary>
        public static SecurityItemBase Calculate(SecurityItemBase item1, SecurityItemBase item2) {
            // If only one item is given it is returned as is, not copied; if both are null the
            // result is null.
            if(item1 == null || item2 == null)
                return item1 ?? item2;
            // MemberwiseClone is a shallow copy, so the result shares item1's Identity reference
            // and keeps item1's Path and runtime type. Only its flags are rewritten below.
            var second = (SecurityItemBase) item1.MemberwiseClone();
            // Scans the public instance methods of the base type only, so the set of rights is the
            // Can methods declared here. Stripping "Can" from each name gives the suffix used to
            // find the matching Allow and Deny properties.
            foreach(var method in typeof(SecurityItemBase).GetMethods(BindingFlags.Public | BindingFlags.Instance).Cast<MethodInfo>().Where(method => method.Name.StartsWith("Can")))
                second.CalculatePermission(method.Name.Replace("Can", string.Empty), method, item2);
            return second;
        }

        /// <summary>
        /// Overwrites both flags of one right on this item, so the right never ends up null.
        /// </summary>
        private void CalculatePermission(string permissionsName, MethodInfo canMethod, SecurityItemBase other) {
            var allowName = "Allow" + permissionsName;
            var denyName = "Deny" + permissionsName;
            var type = GetType();
            // The property is looked up on the runtime type. Because the flags are protected
            // rather than private, the non-public search still finds them when this is a derived
            // instance.
            var allowProperty = type.GetProperty(allowName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty);
            var denyProperty = type.GetProperty(denyName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty);

            // Reads this item's Can value before anything is written. On the clone this is still
            // item1's value.
            var can1 = (bool?) canMethod.Invoke(this, null);
            var can2 = (bool?) canMethod.Invoke(other, null);
            // Only true on both sides counts. For example, true and null gives false, and then
            // Allow=false and Deny=true, so Can becomes false rather than null.
            var canResult = can1 != null && can1 == true && can2 != null && can2 == true;
            allowProperty.SetValue(this, canResult,null);
            denyProperty.SetValue(this, !canResult, null);
        }

        /// <summary>
        /// Folds a parent entry into this one, ORing each right's flags so a parent deny sticks. It
        /// also reports every right the parent decides through RecordParentPermissionMerge. The log
        /// is passed on for account-name lookups of the parent's identity.
        /// </summary>
        public void ParentMerge(Logging log, SecurityItemBase other) {
            // Takes the parent's path only when this path is empty and the parent's is not. Two
            // non-empty paths keep this one, and two empty ones leave it unchanged.
            if(string.IsNullOrEmpty(Path) || string.IsNullOrEmpty(other.Path))
                Path = string.IsNullOrEmpty(other.Path) ? Path : other.Path;
            // Unlike Calculate, this uses the runtime type, so a public method starting with "Can"
            // on a derived type is also treated as a right. Such a method needs matching Allow and
            // Deny properties.
            foreach(var method in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Cast<MethodInfo>().Where(method => method.Name.StartsWith("Can")))
                MergeParentPermission(log, method.Name.Replace("Can", string.Empty), method, other);
        }

        /// <summary>
        /// Separate get and set lookups are made for each property. The result is the same
        /// PropertyInfo, since both accessors are declared on it.
        /// </summary>
        private void MergeParentPermission(Logging log, string permissionsName, MethodInfo canMethod, SecurityItemBase other) {
            var allowName = "Allow" + permissionsName;
            var denyName = "Deny" + permissionsName;
            var type = GetType();
            var allowGetProperty = type.GetProperty(allowName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty);
            var denyGetProperty = type.GetProperty(denyName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty);
            var allowSetProperty = type.GetProperty(allowName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty);
            var denySetProperty = type.GetProperty(denyName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty);

            // All four flags are read before either is written back, so the other item's values
            // are read unchanged even if other is this.
            var allow1 = (bool) allowGetProperty.GetValue(this,null);
            var deny1 = (bool) denyGetProperty.GetValue(this, null);
            var allow2 = (bool) allowGetProperty.GetValue(other, null);
            var deny2 = (bool) denyGetProperty.GetValue(other, null);
            // The parent's own Can value, not the merged one, is what gets reported below.
            var can2 = (bool?) canMethod.Invoke(other, null);
            // ORing both flags means a deny from either side makes the merged Can false. For
            // example, this Allow=true and parent Deny=true gives Allow=true and Deny=true, so Can
            // is false.
            deny1 |= deny2;
            allow1 |= allow2;
            // Rights the parent says nothing about (null) are merged silently without resolving
            // any name.
            if(can2.HasValue){
                // Before reporting, the parent's identity should carry an account name. A cached
                // AccountInfo for the same Sid replaces the parent's Identity object; otherwise a
                // lookup is attempted on the existing one, with its outcome logged through log.
                if(!other.Identity.IsAccountNameKnown){
                    var otherAccount = AccountNamesCache.Cache.Get(other.Identity.Sid);
                    if(otherAccount != null)
                        other.Identity = otherAccount;
                    else
                        other.Identity.TrySetAccountName(log);
                }
                // Called after the name step, so the hook receives the possibly replaced identity
                // object.
                RecordParentPermissionMerge(permissionsName, other.Identity, can2.Value);
            }
            
            // The flags are written back only after reporting, so an override of the hook that
            // reads this item sees its pre-merge flags.
            allowSetProperty.SetValue(this, allow1, null);
            denySetProperty.SetValue(this, deny1, null);
        }

        /// <summary>
        /// Merges a peer or parent entry into this one. Only rights whose Can results differ are
        /// processed. A right whose results are equal would keep the same Can value after ORing, so
        /// skipping it changes no Can result, though the underlying Allow flag may stay unset.
        /// </summary>
        public void Merge(SecurityItemBase other, bool isParent) {
            if(string.IsNullOrEmpty(Path) || string.IsNullOrEmpty(other.Path))
                Path = string.IsNullOrEmpty(other.Path) ? Path : other.Path;
            // Collects the names of the rights to merge. The comparisons are on bool? values, so
            // null against false counts as a difference and that right is merged.
            var methods = new List<string>();
            if(CanAppendData() != other.CanAppendData())
                methods.Add("AppendData");
            if(CanChangePermissions() != other.CanChangePermissions())
                methods.Add("ChangePermissions");
            if(CanCreateDirectories() != other.CanCreateDirectories())
                methods.Add("CreateDirectories");
            if(CanCreateFiles() != other.CanCreateFiles())
                methods.Add("CreateFiles");
            if(CanDelete() != other.CanDelete())
                methods.Add("Delete");
            if(CanDeleteSubdirectoriesAndFiles() != other.CanDeleteSubdirectoriesAndFiles())
                methods.Add("DeleteSubdirectoriesAndFiles");
            if(CanExecuteFile() != other.CanExecuteFile())
                methods.Add("ExecuteFile");
            if(CanFullControl() != other.CanFullControl())
                methods.Add("FullControl");
            if(CanListDirectory() != other.CanListDirectory())
                methods.Add("ListDirectory");
            if(CanModify() != other.CanModify())
                methods.Add("Modify");
            if(CanRead() != other.CanRead())
                methods.Add("Read");
            if(CanReadAndExecute() != other.CanReadAndExecute())
                methods.Add("ReadAndExecute");
            if(CanReadAttributes() != other.CanReadAttributes())
                methods.Add("ReadAttributes");
            if(CanReadData() != other.CanReadData())
                methods.Add("ReadData");
            if(CanReadExtendedAttributes() != other.CanReadExtendedAttributes())
                methods.Add("ReadExtendedAttributes");
            if(CanReadPermissions() != other.CanReadPermissions())
                methods.Add("ReadPermissions");
            if(CanSynchronize() != other.CanSynchronize())
                methods.Add("Synchronize");
            if(CanTakeOwnership() != other.CanTakeOwnership())
                methods.Add("TakeOwnership");
            if(CanTraverse() != other.CanTraverse())
                methods.Add("Traverse");
            if(CanWrite() != other.CanWrite())
                methods.Add("Write");
            if(CanWriteAttributes() != other.CanWriteAttributes())
                methods.Add("WriteAttributes");
            if(CanWriteData() != other.CanWriteData())
                methods.Add("WriteData");
            if(CanWriteExtendedAttributes() != other.CanWriteExtendedAttributes())
                methods.Add("WriteExtendedAttributes");

            // With isParent set, each merged right the parent decides is reported to the hook.
            // Rights skipped above are not reported, even when the parent decides them.
            foreach(var method in methods)
                MergePermissions(method, other, isParent);
            
            // This is only to try to complete an account name if the group list were built differently
            if(!isParent){
                // A non-parent merge fills in a missing Identity from the other item; when both
                // are set this item's Identity is kept.
                if(Identity == null || other.Identity == null)
                    Identity = other.Identity ?? Identity;
            }
        }

        /// <summary>
        /// Empty hook called once for each parent-decided right, with the parent's identity and
        /// whether that parent allows it. Overriding it lets a derived type track where a right
        /// came from without changing the merge.
        /// </summary>
        protected virtual void RecordParentPermissionMerge(string permissionName, AccountInfo parent, bool allow){
             
        }

        /// <summary>
        /// Same flag ORing as MergeParentPermission, but it finds the Can method by name and does
        /// no account-name resolution before reporting.
        /// </summary>
        private void MergePermissions(string permissionsName, SecurityItemBase other, bool isParent) {
            var allowName = "Allow" + permissionsName;
            var denyName = "Deny" + permissionsName;
            var canName = "Can" + permissionsName;
            var type = GetType();
            var allowGetProperty = type.GetProperty(allowName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty);
            var denyGetProperty = type.GetProperty(denyName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty);
            var allowSetProperty = type.GetProperty(allowName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty);
            var denySetProperty = type.GetProperty(denyName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty);
            // Found on the runtime type by "Can" plus the name from Merge's list, so each name in
            // that list must match a public Can method.
            var canMethod = type.GetMethod(canName, BindingFlags.Public | BindingFlags.Instance);

            var allow1 = (bool) allowGetProperty.GetValue(this, null);
            var deny1 = (bool) denyGetProperty.GetValue(this, null);
            var allow2 = (bool) allowGetProperty.GetValue(other, null);
            var deny2 = (bool) denyGetProperty.GetValue(other, null);
            var can2 = (bool?) canMethod.Invoke(other,null);
            // A deny on either side stays after the merge. For example, this null (no flags) and
            // other true gives Allow=true and Deny=false, so the result is true.
            deny1 |= deny2;
            allow1 |= allow2;
            // The identity passed on may be null here, since Merge does not check it.
            if(isParent && can2.HasValue)
                RecordParentPermissionMerge(permissionsName,other.Identity,can2.Value);
            allowSetProperty.SetValue(this, allow1, null);
            denySetProperty.SetValue(this, deny1, null);
            
        }

        /// <summary>
        /// Produces "&lt;name&gt;: Right1, Right2" listing only the rights whose Can result is
        /// true, or "&lt;name&gt;: None" when there are none. Rights that are false or null are
        /// left out.
        /// </summary>
        public override string ToString() {
            var txt = string.Empty;
            // Shown when there is no Identity.
            var prefix = "<empty>";
            if(Identity != null){
                try{
                    // Translating the SID to an NT account name can throw, for example when it
                    // cannot be mapped. Any exception falls back to Identity.ToString().
                    prefix = Identity.Sid.Translate(typeof(System.Security.Principal.NTAccount))?.ToString();
                }catch(Exception){
                    prefix = Identity.ToString();
                }
            }
            txt += prefix + ": ";
            // Each right adds its name followed by ", ". The trailing separator is removed at the
            // end.
            if(CanAppendData() != null && (bool) CanAppendData())
                txt += "AppendData, ";
            if(CanChangePermissions() != null && (bool) CanChangePermissions())
                txt += "ChangePermissions, ";
            if(CanCreateDirectories() != null && (bool) CanCreateDirectories())
                txt += "CreateDirectories, ";
            if(CanCreateFiles() != null && (bool) CanCreateFiles())
                txt += "CreateFiles, ";
            if(CanDelete() != null && (bool) CanDelete())
                txt += "Delete, ";
            if(CanDeleteSubdirectoriesAndFiles() != null && (bool) CanDeleteSubdirectoriesAndFiles())
                txt += "DeleteSubdirectoriesAndFiles, ";
            if(CanExecuteFile() != null && (bool) CanExecuteFile())
                txt += "ExecuteFile, ";
            if(CanFullControl() != null && (bool) CanFullControl())
                txt += "FullControl, ";
            if(CanListDirectory() != null && (bool) CanListDirectory())
                txt += "ListDirectory, ";
            if(CanModify() != null && (bool) CanModify())
                txt += "Modify, ";
            if(CanRead() != null && (bool) CanRead())
                txt += "Read, ";
            if(CanReadAndExecute() != null && (bool) CanReadAndExecute())
                txt += "ReadAndExecute, ";
            if(CanReadAttributes() != null && (bool) CanReadAttributes())
                txt += "ReadAttributes, ";
            if(CanReadData() != null && (bool) CanReadData())
                txt += "ReadData, ";
            if(CanReadExtendedAttributes() != null && (bool) CanReadExtendedAttributes())
                txt += "ReadExtendedAttributes, ";
            if(CanReadPermissions() != null && (bool) CanReadPermissions())
                txt += "ReadPermissions, ";
            if(CanSynchronize() != null && (bool) CanSynchronize())
                txt += "Synchronize, ";
            if(CanTakeOwnership() != null && (bool) CanTakeOwnership())
                txt += "TakeOwnership, ";
            if(CanTraverse() != null && (bool) CanTraverse())
                txt += "Traverse, ";
            if(CanWrite() != null && (bool) CanWrite())
                txt += "Write, ";
            if(CanWriteAttributes() != null && (bool) CanWriteAttributes())
                txt += "WriteAttributes, ";
            if(CanWriteData() != null && (bool) CanWriteData())
                txt += "WriteData, ";
            if(CanWriteExtendedAttributes() != null && (bool) CanWriteExtendedAttributes())
                txt += "WriteExtendedAttributes, ";
            // Nothing was appended after the prefix, so no right evaluated to true.
            if(txt == prefix + ": ")
                txt += "None";
            
            // Trimming spaces first leaves the final comma at the end, so the next Trim can remove
            // it. For example, "<name>: Read, ReadData, " becomes "<name>: Read, ReadData,".
            txt = txt.Trim();
            // Removes the trailing comma, giving "<name>: Read, ReadData".
            txt = txt.Trim(',');
            return txt;
        }
    }
}
