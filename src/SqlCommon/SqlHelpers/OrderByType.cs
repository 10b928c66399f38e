namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
    /// <summary>
    /// Describes the direction of a order condition.
    /// </summary>
    public enum OrderByType
    {
        /// <summary>
        /// The default value is Ascending.
        /// </summary>
        Ascending, Descending
    }
}
