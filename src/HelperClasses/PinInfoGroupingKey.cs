using System;

namespace QUADATO.Harness.StdProviders.HelperClasses
{
    /// <summary>
    /// Specialized tuple class that represents the pin grouping key. <br />
    /// Explicitly defines the types of the various pin attributes and provides a 
    /// constructor that conveniently wraps passing the various arguments.
    /// </summary>
    public class PinInfoGroupingKey : Tuple<string, string, string, string, int>
    {
        /// <summary>
        /// Being a Tuple, equality and hashing cover all five values, so pins group together only
        /// when every field matches.
        /// </summary>
        public PinInfoGroupingKey(string name, string plugDesignation, string contactCoilIndex, string level, int fdRowOrder)
            : base(name, plugDesignation, contactCoilIndex, level, fdRowOrder)
        {
        }
    }
}
