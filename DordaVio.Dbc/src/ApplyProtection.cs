namespace DordaVio.Dbc
{
    /// <summary>
    /// Enum determining if the element should be protected
    /// </summary>
    public enum ApplyProtection
    {
        /// <summary>
        /// Yes, apply protection
        /// </summary>
        Yes,
        /// <summary>
        /// Don't apply protection
        /// </summary>
        No
    }
}
