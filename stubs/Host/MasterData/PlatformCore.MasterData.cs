// Stand-in for the host's platform core: function-template row kinds and the master-data mapping service interface.
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.PlatformCore.Enums;

namespace QUADATO.Harness.PlatformCore
{
    /// <summary>One function-template row: category, group and id of its function definition.</summary>
    public class FuncTemplateRowDef
    {
        public FuncTemplateRowDef(FuncDefCategory category, FuncDefGroup group, FuncDefId id) { FuncDefCategory = category; FuncDefGroup = group; FuncDefId = id; }
        public FuncDefCategory FuncDefCategory { get; }
        public FuncDefGroup FuncDefGroup { get; }
        public FuncDefId FuncDefId { get; }
    }

    /// <summary>Which function definitions (category → ids) make up each kind of template row.</summary>
    public static class FuncTemplateRowTypes
    {
        public static readonly Dictionary<FuncDefCategory, List<FuncDefId>> FuncTemplatePinBaseEntity = Row(FuncDefCategory.Pin, FuncDefId.ANY_ID);
        public static readonly Dictionary<FuncDefCategory, List<FuncDefId>> FuncTemplateWire = Row(FuncDefCategory.WIRING, FuncDefId.WIRE);
        /// <summary>A cable's rows: its wires and its shields.</summary>
        public static readonly Dictionary<FuncDefCategory, List<FuncDefId>> FuncTemplateWireShield = new Dictionary<FuncDefCategory, List<FuncDefId>> { { FuncDefCategory.WIRING, new List<FuncDefId> { FuncDefId.WIRE } }, { FuncDefCategory.Electrical, new List<FuncDefId> { FuncDefId.ShieldAdvanced } } };
        public static readonly Dictionary<FuncDefCategory, List<FuncDefId>> FuncTemplateConnectorDefinition = Row(FuncDefCategory.Plug, FuncDefId.ConnectorMale, FuncDefId.ConnectorFemale, FuncDefId.ConnectorHermaphrodite);
        public static readonly Dictionary<FuncDefCategory, List<FuncDefId>> FuncTemplateConnector = Row(FuncDefCategory.Connector, FuncDefId.ANY_ID);

        private static Dictionary<FuncDefCategory, List<FuncDefId>> Row(FuncDefCategory c, params FuncDefId[] ids)
        {
            return new Dictionary<FuncDefCategory, List<FuncDefId>> { { c, ids.ToList() } };
        }

        /// <summary>The template rows a part of this category carries.</summary>
        public static Dictionary<FuncDefCategory, List<FuncDefId>> GetCorrespondingFunctionTemplates(CategoryType category)
        {
            switch (category)
            {
                case CategoryType.Connector: return FuncTemplateConnector;
                case CategoryType.SingleWire: return FuncTemplateWire;
                case CategoryType.Fuse: return Row(FuncDefCategory.Fuse, FuncDefId.ANY_ID);
                case CategoryType.Splice: return Row(FuncDefCategory.Splice, FuncDefId.ANY_ID);
                case CategoryType.Terminal: return Row(FuncDefCategory.Terminal, FuncDefId.ANY_ID);
                default: return FuncTemplatePinBaseEntity;
            }
        }
    }
}

namespace QUADATO.Harness.PlatformCore.Interfaces
{
    public interface IGetMeMasterDataMapping
    {
        CategoryType MapMePlease(ProductGroups gr, ProductSubGroups ps, ProductTopGroups tg, PlatformPartType pt);
        PlatformPartType GetPlatformPartTypeFromCategoryType(CategoryType categoryType);
    }
}
