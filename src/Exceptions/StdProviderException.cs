/*
 * Base class of PartNotFoundException; carries only a message.
 */
using System;

namespace QUADATO.Harness.StdProviders.Exceptions
{
    internal class StdProviderException : Exception
    {
        public StdProviderException(string message) : base(message)
        {
        }
    }
}
