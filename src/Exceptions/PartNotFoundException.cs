using System;

namespace QUADATO.Harness.StdProviders.Exceptions
{
    /// <summary>
    /// An exception that is raised if a part resource is not found.
    /// </summary>
    internal class PartNotFoundException : StdProviderException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PartNotFoundException" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public PartNotFoundException(String message) : base(message)
        {
        }
    }
}
