namespace QUADATO.Harness.StdProviders.SqlCommon.Queries
{
    /// <summary>
    /// The type of the query. Used to define how to look for the concerning data.
    /// </summary>
    public enum QueryType
    {
        /// <summary>
        /// The default value is Part.
        /// </summary>
        Part,
        AccessoryList
    }
}
