/*
 * Wraps a DirectoryEntry as a typed directory object. Create reads objectClass and picks the most
 * specific wrapper. Each property getter reads the entry's property collection again on every
 * call. The wrapper owns its entry and disposes it along with itself. Organizational units
 * enumerate their children lazily, wrapping each one through Create.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// A directory object read through a <see cref="DirectoryEntry"/>, which keeps the credentials
    /// it was bound with.
    /// </summary>
    public class AdObject : IAdObject
    {
        /// <summary>
        /// Owned by this object and released by Dispose.
        /// </summary>
        protected readonly DirectoryEntry Entry;

        public AdObject(DirectoryEntry entry)
        {
            Entry = entry;
        }

        public string Path => GetSingleStringProperty("distinguishedName");

        /// <summary>
        /// Null when objectSid is missing or not held as a byte array.
        /// </summary>
        public SecurityIdentifier SID => Entry.Properties["objectSid"].Value is byte[] sid ? new SecurityIdentifier(sid, 0) : null;

        /// <summary>
        /// Falls back to the name attribute when displayName is empty.
        /// </summary>
        public string DisplayName => GetSingleStringProperty("displayName") ?? GetSingleStringProperty("name");

        public string AccountName => GetSingleStringProperty("sAMAccountName");

        /// <summary>
        /// ToList takes a snapshot when read, so later changes to the entry don't alter an
        /// enumeration already in progress.
        /// </summary>
        public IEnumerable<string> MemberOf => Entry.Properties["memberOf"].Cast<object>().Select(Convert.ToString).ToList();

        public string GetSingleStringProperty(string propertyName)
        {
            var values = Entry.Properties[propertyName];
            // A multi-valued property gives only its first value; no value gives null.
            return values.Count > 0 ? Convert.ToString(values[0]) : null;
        }

        public void Dispose()
        {
            Entry.Dispose();
        }

        /// <summary>
        /// Wraps the entry by its objectClass. A computer's classes include user, so computer is
        /// checked first.
        /// </summary>
        public static AdObject Create(DirectoryEntry entry)
        {
            // Class names are compared case-insensitively.
            var classes = entry.Properties["objectClass"].Cast<object>().Select(Convert.ToString).ToList();
            bool Is(string objectClass) => classes.Contains(objectClass, StringComparer.OrdinalIgnoreCase);

            if (Is("computer"))
            {
                return new AdComputer(entry);
            }
            if (Is("user"))
            {
                return new AdUser(entry);
            }
            if (Is("group"))
            {
                return new AdGroup(entry);
            }
            // A unit is checked after user and group, so an object of several classes is wrapped
            // by the first match.
            if (Is("organizationalUnit"))
            {
                return new AdOrganizationalUnit(entry);
            }
            // An object of any other class gets the plain wrapper, which is not IGroup, so
            // GetParents treats it as unreadable.
            return new AdObject(entry);
        }
    }

    public class AdUser : AdObject, IUser
    {
        public AdUser(DirectoryEntry entry) : base(entry) { }
    }

    public class AdGroup : AdObject, IGroup
    {
        public AdGroup(DirectoryEntry entry) : base(entry) { }
    }

    public class AdComputer : AdObject, IComputer
    {
        public AdComputer(DirectoryEntry entry) : base(entry) { }
    }

    public class AdOrganizationalUnit : AdObject, IOrganizationalUnit
    {
        /// <summary>
        /// Each enumeration of Children binds the child entries again. Every wrapper produced
        /// belongs to the caller to dispose.
        /// </summary>
        public AdOrganizationalUnit(DirectoryEntry entry) : base(entry) { }

        /// <summary>
        /// The objects one level below, bound with this unit's credentials as they are read.
        /// </summary>
        public IEnumerable<IAdObject> Children => Entry.Children.Cast<DirectoryEntry>().Select(Create);
    }
}
