namespace QUADATO.Harness.StdProviders.Constants
{
    public abstract partial class TableList
    {
        /// <summary>
        /// Names of the chunks the master-data storage builds from its tables or caches.
        /// </summary>
        public static class MasterDataFieldNames
        {
            public const string FtMap = "FT_map";
            /// <summary>
            /// The example's pins operation reads this chunk by its literal name.
            /// </summary>
            public const string PinList = "pin_list";
            public const string SuperpinInfo = "superpin_info";
            public const string CableStructure = "cable_structure";
            public const string Assembliescompositions = "compositions";
            /// <summary>
            /// Also the prefix of each attached document's chunk, followed by the document's Id.
            /// </summary>
            public const string AttachedDoc = "Attached_Doc";
            public const string MainStruct = "MainStruct";
            public const string MainStructNodes = "MainStructNodes";
            public const string MainStructGeometries = "MainStructGeometries";
            public const string NewSerFlag = "NewSerFlag";
            public const string Imported3DFlag = "Imported3DFlag";
        }
    }
}
