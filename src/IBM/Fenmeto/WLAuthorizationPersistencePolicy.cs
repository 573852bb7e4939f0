namespace IBM.Fenmeto
{
    /// <summary>
    /// hold the policy of an 'obtain' at the client device
    /// </summary>
    public enum WLAuthorizationPersistencePolicy
    {
        /// <summary>
        /// Always persist the authorization.
        /// </summary>
        ALWAYS,
        /// <summary>
        /// Never persist the authorization.
        /// </summary>
        NEVER
    }
}
