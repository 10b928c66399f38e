namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
    /// <summary>
    /// Permissions on a SQL data source.
    /// </summary>
    public enum SqlPermission
    {
        /// <summary>
        /// Nothing is permitted
        /// </summary>
        None,
        /// <summary>
        /// Only read permission
        /// </summary>
        Read,
        /// <summary>
        /// Read and write permission
        /// </summary>
        ReadWrite
    }
}
