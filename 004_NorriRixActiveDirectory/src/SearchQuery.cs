namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// What a search value is matched against: a SID string against objectSid, or a name against
    /// displayName and sAMAccountName.
    /// </summary>
    public enum SearchQueryPropertyName
    {
        ObjectSid,
        DisplayOrAccountName
    }

    public enum SearchMatching
    {
        Exact
    }
}
