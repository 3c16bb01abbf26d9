using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// An object read from the directory.
    /// </summary>
    public interface IAdObject : IDisposable
    {
        /// <summary>
        /// The distinguished name, in the same form as memberOf values.
        /// </summary>
        string Path { get; }

        SecurityIdentifier SID { get; }

        string DisplayName { get; }

        string AccountName { get; }

        /// <summary>
        /// Distinguished names of the groups this object is a direct member of.
        /// </summary>
        IEnumerable<string> MemberOf { get; }

        /// <summary>
        /// The first value of the property as text, or null when it has none.
        /// </summary>
        string GetSingleStringProperty(string propertyName);
    }

    public interface IUser : IAdObject
    {
    }

    public interface IGroup : IAdObject
    {
    }

    public interface IComputer : IAdObject
    {
    }

    public interface IOrganizationalUnit : IAdObject
    {
        IEnumerable<IAdObject> Children { get; }
    }
}
