using System.Collections.Generic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.FunctionRows
{
    /// <summary>
    /// Row model for a cable, adding cross-section, diameter, shield and function definition data
    /// to the function template row.
    /// </summary>
    public class CableRow: MasterDataFuncTemplateRow
    {
        public CableRow(List<string> guids) : base(guids)
        {
        }

        /// <summary>
        /// Kept as a raw string beside the Crosssection and Diameter value holders, so it is not
        /// kept in sync with them here.
        /// </summary>
        public string CpmCrosssectionDiameter { get; set; }

        /// <summary>
        /// Gets or sets the crosssection.
        /// </summary>
        /// <value>The crosssection.</value>
        public ValueHolder Crosssection { get; set; }

        /// <summary>
        /// Gets or sets the diameter.
        /// </summary>
        /// <value>The diameter.</value>
        public ValueHolder Diameter { get; set; }

        /// <summary>
        /// Gets or sets the shield.
        /// </summary>
        /// <value>The shield.</value>
        public string Shield { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is shield.
        /// </summary>
        /// <value><c>true</c> if this instance is shield; otherwise, <c>false</c>.</value>
        public bool IsShield { get; set; }

        /// <summary>
        /// Gets or sets the type of the function definition.
        /// </summary>
        /// <value>The type of the function definition.</value>
        public FuncDefCategory FunctionDefinition { get; set; }

        /// <summary>
        /// Gets or sets the function characteristics.
        /// </summary>
        /// <value>The function characteristics.</value>
        public FuncDefCharacteristics FunctionCharacteristics { get; set; }

        /// <summary>
        /// Which wire dimension the solver uses for this cable.
        /// </summary>
        public FuncTemplateWireDimensionSolver.TypeOfWireDimension TypeOfWireDimension { get; set; }
    }
}
