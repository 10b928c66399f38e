/*
 * Shared static defaults for storage logic: a fixed insulation thickness value and a default cable
 * color of blue.
 */
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.MathLib.Styling;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    public static class StorageLogicHelper
    {
        internal static readonly double insulationThinkness = 0.0001;
        internal static readonly FlexColor defaultCableColor = FlexColor.Blue;
    }
}
