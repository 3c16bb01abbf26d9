using System;
using System.Security.Principal;

namespace NorriRix.ActiveDirectory
{
    public enum SearchErrorLevel
    {
        Warning,
        Error
    }

    public enum SearchErrorType
    {
        ObjectNotFound,
        ObjectSidNotFound,
        SearchException,
        UntrustedDomain,
        Other
    }

    /// <summary>
    /// A problem met while searching the directory; the analysis goes on and lists it in the
    /// progress log.
    /// </summary>
    public class SearchError
    {
        public SearchErrorLevel ErrorLevel { get; set; }

        public string ErrorMessage { get; set; }

        public SearchErrorType ErrorType { get; set; }

        public SecurityIdentifier Sid { get; set; }

        public Exception InnerException { get; set; }

        public override string ToString()
        {
            return ErrorLevel + ": " + ErrorMessage
                + (Sid != null ? " (SID " + Sid + ")" : string.Empty)
                + (InnerException != null ? " " + InnerException.Message : string.Empty);
        }
    }
}
