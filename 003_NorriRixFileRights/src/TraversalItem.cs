using NorriRix.ActiveDirectory;

namespace NorriRix.FileRights
{
    /// <summary>
    /// A group waiting in AccessRightsBase's work queue, by its distinguished name.
    /// </summary>
    public class TraversalItem
    {
        public string Path { get; set; }

        /// <summary>
        /// The group when it could be read from the domain that queued it, else null.
        /// </summary>
        public IAdObject AdObject { get; set; }

        public bool GotParents { get; set; }

        public bool ParentsReadingFailed { get; set; }
    }
}
