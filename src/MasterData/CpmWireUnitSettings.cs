/*
 * Holds the unit settings read for one part variant's wire dimension: whether its stored unit
 * counts as a cross-section unit, the stored value and unit text, and that unit as a platform unit
 * number.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Logging;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData;
using QUADATO.Harness.StdProviders.SqlCommon;

namespace QUADATO.Harness.StdProviders.MasterData
{
    public class CpmWireUnitSettings
    {
        public bool IsCrosssection { get; set; }

        public string ValueForCrosssection { get; set; }

        public string UnitFromCpm { get; set; }

        public int UnitFromCpmMappedToHpdUnit { get; set; }

        /// <summary>
        /// Defaults describe a millimetre unit that is not a cross-section unit, with empty strings
        /// rather than null so that callers can test for emptiness directly.
        /// </summary>
        public  CpmWireUnitSettings()
        {
            IsCrosssection = false;
            UnitFromCpmMappedToHpdUnit = (int)UNIT.MM;
            UnitFromCpm = "";
            ValueForCrosssection = "";
        }
    }
}
