using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.StdProviders.MasterData
{
    /// <summary>
    /// Converts a source value to a value holder.
    /// </summary>
    public delegate bool SimpleConvertor(object input, out ValueHolder output);

    /// <summary>
    /// Converts a value holder back to a source value.
    /// </summary>
    public delegate bool SimpleRevConvertor(ValueHolder input, out object output);

    /// <summary>
    /// Converts a source value with a unit to a value holder.
    /// </summary>
    public delegate bool ValueWithUnitConvertor(object input, UNIT unit, UNIT_CLASS unitClass, out ValueHolder output);

    /// <summary>
    /// Converts a value holder with a unit back to a source value.
    /// </summary>
    public delegate bool ValueWithUnitRevConvertor(ValueHolder input, UNIT unit, UNIT_CLASS unitClass, int? DBStrLen, out object output);
}
