namespace QUADATO.Harness.StdProviders.Interfaces
{
    /// <summary>
    /// An object identified in a storage by an identifier.
    /// </summary>
    /// <typeparam name="T">The type of the identifier.</typeparam>
    public interface IStorageIdentifiable<T>
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        T Id { get; set; }

        /// <summary>
        /// Determines whether this instance is valid.
        /// </summary>
        /// <returns><c>true</c> if valid, otherwise <c>false</c>.</returns>
        bool IsValid();
    }
}
