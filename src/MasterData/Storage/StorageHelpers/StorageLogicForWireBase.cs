using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.MathLib.Styling;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    /// <summary>
    /// Base storage logic for wire function templates; each instance has its own wire unit
    /// settings.
    /// </summary>
    public abstract class StorageLogicForWireBase<T> : StorageLogicFuncTemplate<T>
    {
        /// <summary>
        /// The wire unit settings
        /// </summary>
        protected CpmWireUnitSettings _wireUnitSettings;

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageLogicForWireBase{T}"/> class.
        /// </summary>
        protected StorageLogicForWireBase()
        {
            // Settings are created once per instance in the constructor.
            _wireUnitSettings = new CpmWireUnitSettings();
        }
    }
}
