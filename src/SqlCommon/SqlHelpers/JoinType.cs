namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
    /// <summary>
    /// Enumerator for types of Joins.
    /// </summary>
    public enum JoinType
    {
        /// <summary>
        /// The default value 0 means no join type was chosen.
        /// </summary>
        NotSet = 0,
        Inner,
        Left,
        Right,
        Full
    }
}
