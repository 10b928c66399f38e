using System.Linq;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.MathLib;

namespace QUADATO.Harness.StdProviders.Cloud.Conversion.BinaryConversion
{
    /// <summary>
    /// A simple class describing pin characteristics which are 
    /// extrapolated from the Cloud library
    /// </summary>
    public class CloudPinRepresentation
    {
        public string Name { get; set; }
        public string ConnectionPoint { get; set; }
        public Vector3 Position { get; set; }

        /// <summary>
        /// A pin needs both a name and a connection point; the position is not checked.
        /// </summary>
        public bool IsValid()
        {
            return !Name.IsEmpty() && !ConnectionPoint.IsEmpty();
        }
    }
}
