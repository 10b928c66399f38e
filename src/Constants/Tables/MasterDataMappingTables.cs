/*
 * Describes the column layout of a set of database tables as typed keys, one class per table. Each
 * class passes the caller's prefix and a fixed table name to the Table base constructor. It then
 * builds one TableColumnKey per column from the inherited TableName, so every key of an instance
 * carries the same table name the base produced. Callers create a table object with a prefix and
 * read its key properties to name columns, instead of writing column strings themselves. The
 * instances hold only names, never row data.
 */
using System;

using QUADATO.Harness.Primitives;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    /// <summary>
    /// Keys for the "mapping" table. Its three product group columns use the same column strings as
    /// the matching CpmPart keys.
    /// </summary>
    public class Mapping : Table
    {
        /// <summary>
        /// The base constructor runs before this body, so TableName is already set when each key
        /// below is built from it; the same holds in every class here.
        /// </summary>
        public Mapping(string prefix)
            : base(prefix, "mapping")
        {
            // Inside these classes the simple name Guid binds to the property, not to System.Guid,
            // so code added here that needs the system type must qualify it.
            Guid = new TableColumnKey(TableName, "guid");
            CpmPartId = new TableColumnKey(TableName, "cpmpartid");
            CpmVariantId = new TableColumnKey(TableName, "cpmvariantid");
            ProductTopGroup = new TableColumnKey(TableName, "producttopgroup");
            ProductGroup = new TableColumnKey(TableName, "productgroup");
            ProductSubGroup = new TableColumnKey(TableName, "productsubgroup");
            CategoryType = new TableColumnKey(TableName, "categorytype");
        }

        public TableColumnKey Guid { get; }
        public TableColumnKey CpmPartId { get; }
        public TableColumnKey CpmVariantId { get; }
        public TableColumnKey ProductTopGroup { get; }
        public TableColumnKey ProductGroup { get; }
        public TableColumnKey ProductSubGroup { get; }
        public TableColumnKey CategoryType { get; }
    }

    /// <summary>
    /// Keys for the "mappingAccessoryList" table. Unlike most table names here it is camel-cased,
    /// and the string is passed to the base exactly as written.
    /// </summary>
    public class MappingAccessoryList : Table
    {
        public MappingAccessoryList(string prefix)
            : base(prefix, "mappingAccessoryList")
        {
            // This table, like Mapping, names its identifier column "guid", whereas StyleTable and
            // Part use "uname" for their Guid key.
            Guid = new TableColumnKey(TableName, "guid");
            CpmAccessoryListId = new TableColumnKey(TableName, "cpmaccessorylistid");
        }

        public TableColumnKey Guid { get; }
        public TableColumnKey CpmAccessoryListId { get; }
    }

    /// <summary>
    /// Shared base for tables that have id, uname, version and name columns. Derived classes supply
    /// only the table name, so Material and Pattern expose identical key sets that differ in
    /// TableName alone.
    /// </summary>
    public abstract class StyleTable : Table
    {
        protected StyleTable(string prefix, string tableName) : base(prefix, tableName)
        {
            Id = new TableColumnKey(TableName, "id");
            // The Guid property maps to the column "uname", not to a column called guid, so
            // searching by property name will not find the column string.
            Guid = new TableColumnKey(TableName, "uname");
            Version = new TableColumnKey(TableName, "version");
            Name = new TableColumnKey(TableName, "name");
        }

        public TableColumnKey Id { get; }
        public TableColumnKey Guid { get; }
        public TableColumnKey Version { get; }
        public TableColumnKey Name { get; }
    }

    /// <summary>
    /// Adds no keys of its own and takes all four from StyleTable, with the table name "material".
    /// </summary>
    public class Material : StyleTable
    {
        public Material(string prefix)
            : base(prefix, "material")
        {
        }
    }

    /// <summary>
    /// Keys for the lower-case "part" table. It repeats StyleTable's id, uname and version columns
    /// instead of deriving from it, because it has no name column and adds many others.
    /// </summary>
    public class Part : Table
    {
        public Part(string prefix) : base(prefix, "part")
        {
            Id = new TableColumnKey(TableName, "id");
            Guid = new TableColumnKey(TableName, "uname");
            Version = new TableColumnKey(TableName, "version");
            Category = new TableColumnKey(TableName, "category");
            Family = new TableColumnKey(TableName, "family");
            Bom = new TableColumnKey(TableName, "bom");
            // Underscored column names such as "props_version" differ from the PascalCase
            // properties that expose them.
            PropsVersion = new TableColumnKey(TableName, "props_version");
            DataVersion = new TableColumnKey(TableName, "data_version");
            LastCheckedModifiedDate = new TableColumnKey(TableName, "last_checked_modified_date");
            Valid = new TableColumnKey(TableName, "valid");
            Variant = new TableColumnKey(TableName, "variant");

        }

        public TableColumnKey Id { get; }
        public TableColumnKey Guid { get; }
        public TableColumnKey Version { get; }
        public TableColumnKey Category { get; }
        public TableColumnKey Family { get; }
        public TableColumnKey Bom { get; }
        public TableColumnKey PropsVersion { get; }
        public TableColumnKey DataVersion { get; }
        public TableColumnKey LastCheckedModifiedDate { get; }
        public TableColumnKey Valid { get; }
        public TableColumnKey Variant { get; }

    }

    /// <summary>
    /// Keys for the "partname" table, which is linked to other tables through id columns named
    /// id_man and id_part.
    /// </summary>
    public class PartName : Table
    {
        public PartName(string prefix) : base(prefix, "partname")
        {
            IdMan = new TableColumnKey(TableName, "id_man");
            IdPart = new TableColumnKey(TableName, "id_part");
            // The Name key maps to the column "partname", which is the same string as this table's
            // name.
            Name = new TableColumnKey(TableName, "partname");
            Type = new TableColumnKey(TableName, "type");
            Main = new TableColumnKey(TableName, "main");
        }

        public TableColumnKey IdMan { get; }
        public TableColumnKey IdPart { get; }
        public TableColumnKey Name { get; }
        public TableColumnKey Type { get; }
        public TableColumnKey Main { get; }
    }

    /// <summary>
    /// Keys for a two-column table that pairs an id_part value with a tag.
    /// </summary>
    public class PartTag : Table
    {
        public PartTag(string prefix) : base(prefix, "parttag")
        {
            // "id_part" is the same column string used by PartName and Propval.
            IdPart = new TableColumnKey(TableName, "id_part");
            Tag = new TableColumnKey(TableName, "tag");
        }

        public TableColumnKey IdPart { get; }
        public TableColumnKey Tag { get; }
    }

    /// <summary>
    /// Like Material, all keys come from StyleTable, and only the table name "pattern" differs.
    /// </summary>
    public class Pattern : StyleTable
    {
        public Pattern(string prefix)
            : base(prefix, "pattern")
        {
        }
    }

    /// <summary>
    /// Keys for the "property" table; Propval's "id_prop" column is named after it.
    /// </summary>
    public class Property : Table
    {
        public Property(string prefix) : base(prefix, "property")
        {
            Id = new TableColumnKey(TableName, "id");
            Name = new TableColumnKey(TableName, "name");
            PropType = new TableColumnKey(TableName, "proptype");
            UnitClass = new TableColumnKey(TableName, "unitclass");
        }

        public TableColumnKey Id { get; }
        public TableColumnKey Name { get; }
        public TableColumnKey PropType { get; }
        public TableColumnKey UnitClass { get; }
    }

    /// <summary>
    /// Keys for the "propval" table, which stores each value across two numeric columns and one
    /// string column, together with unit and vartype columns.
    /// </summary>
    public class Propval : Table
    {
        public Propval(string prefix) : base(prefix, "propval")
        {
            IdPart = new TableColumnKey(TableName, "id_part");
            IdProp = new TableColumnKey(TableName, "id_prop");
            // The digits in "numval0" and "numval1" are part of the column names; changing them
            // renames the columns these keys point at.
            NumVal0 = new TableColumnKey(TableName, "numval0");
            NumVal1 = new TableColumnKey(TableName, "numval1");
            StrVal = new TableColumnKey(TableName, "strval");
            Unit = new TableColumnKey(TableName, "unit");
            VarType = new TableColumnKey(TableName, "vartype");
        }

        public TableColumnKey IdPart { get; }
        public TableColumnKey IdProp { get; }
        public TableColumnKey NumVal0 { get; }
        public TableColumnKey NumVal1 { get; }
        public TableColumnKey StrVal { get; }
        public TableColumnKey Unit { get; }
        public TableColumnKey VarType { get; }
    }

    /// <summary>
    /// Uses the table name "Part", which differs from the Part class's "part" only in letter case.
    /// Both strings reach the base constructor exactly as written.
    /// </summary>
    public class CpmPart : Table
    {
        public CpmPart(string prefix) : base(prefix, "Part")
        {
            Id = new TableColumnKey(TableName, "id");
            ProductTopGroup = new TableColumnKey(TableName, "producttopgroup");
            ProductGroup = new TableColumnKey(TableName, "productgroup");
            ProductSubGroup = new TableColumnKey(TableName, "productsubgroup");
            // Several properties are not spelled like their columns: PartNumber is "partnr",
            // ErpNumber is "erpnr" and Created is "create". Match columns by the string, not by
            // the property name.
            PartNumber = new TableColumnKey(TableName, "partnr");
            Manufacturer = new TableColumnKey(TableName, "manufacturer");
            TypeNr = new TableColumnKey(TableName, "typenr");
            Supplier = new TableColumnKey(TableName, "supplier");
            OrderNr = new TableColumnKey(TableName, "ordernr");
            Note = new TableColumnKey(TableName, "note");
            Class = new TableColumnKey(TableName, "class");
            ErpNumber = new TableColumnKey(TableName, "erpnr");
            Created = new TableColumnKey(TableName, "create");
            CreatedUser = new TableColumnKey(TableName, "createuser");
            CreatedDate = new TableColumnKey(TableName, "createdate");
            LastChange = new TableColumnKey(TableName, "lastchange");
            LastChangeUser = new TableColumnKey(TableName, "lastchangeuser");
            LastChangeDate = new TableColumnKey(TableName, "lastchangedate");
            PackagingQuantity = new TableColumnKey(TableName, "packagingquantity");
            PurchasePrice1 = new TableColumnKey(TableName, "purchaseprice1");
            Weight = new TableColumnKey(TableName, "weight");
            Terminal = new TableColumnKey(TableName, "terminal");
            TerminalOffsetX = new TableColumnKey(TableName, "terminaloffsetx");
            TerminalOffsetY = new TableColumnKey(TableName, "terminaloffsety");
            Discontinued = new TableColumnKey(TableName, "discontinued");
            CraftElectro = new TableColumnKey(TableName, "craftelectro");
            Depth = new TableColumnKey(TableName, "depth");
            Height = new TableColumnKey(TableName, "height");
            Width = new TableColumnKey(TableName, "width");
            GraphicMacro = new TableColumnKey(TableName, "graphicmacro");
            // The three external document columns keep a capital D, unlike the all-lower-case
            // columns elsewhere in this class.
            ExternalDocument1 = new TableColumnKey(TableName, "externalDocument1");
            ExternalDocument2 = new TableColumnKey(TableName, "externalDocument2");
            ExternalDocument3 = new TableColumnKey(TableName, "externalDocument3");
        }

        public TableColumnKey Id { get; }
        public TableColumnKey ProductTopGroup { get; }
        public TableColumnKey ProductGroup { get; }
        public TableColumnKey ProductSubGroup { get; }
        public TableColumnKey PartNumber { get; }
        public TableColumnKey Manufacturer { get; }
        public TableColumnKey TypeNr { get; }
        public TableColumnKey Supplier { get; }
        public TableColumnKey OrderNr { get; }
        public TableColumnKey Note { get; }
        public TableColumnKey Class { get; }
        public TableColumnKey ErpNumber { get; }
        public TableColumnKey Created { get; }
        public TableColumnKey CreatedUser { get; }
        public TableColumnKey CreatedDate { get; }
        public TableColumnKey LastChange { get; }
        public TableColumnKey LastChangeUser { get; }
        public TableColumnKey LastChangeDate { get; }
        public TableColumnKey PackagingQuantity { get; }
        public TableColumnKey PurchasePrice1 { get; }
        public TableColumnKey Weight { get; }
        public TableColumnKey Terminal { get; }
        public TableColumnKey TerminalOffsetX { get; }
        public TableColumnKey TerminalOffsetY { get; }
        public TableColumnKey Discontinued { get; }
        public TableColumnKey CraftElectro { get; }
        public TableColumnKey Depth { get; }
        public TableColumnKey Height { get; }
        public TableColumnKey Width { get; }
        public TableColumnKey GraphicMacro { get; }
        public TableColumnKey ExternalDocument1 { get; }
        public TableColumnKey ExternalDocument2 { get; }
        public TableColumnKey ExternalDocument3 { get; }
    }

    /// <summary>
    /// Keys for the "Variant" table, which holds cable-related columns such as weight, bending
    /// radius, diameter, voltage and wire cross-section with its unit.
    /// </summary>
    public class Variant : Table
    {
        public Variant(string prefix) : base(prefix, "Variant")
        {
            Id = new TableColumnKey(TableName, "id");
            // VariantId maps to the column "variant", which is separate from the "id" column
            // behind Id.
            VariantId = new TableColumnKey(TableName, "variant");
            CableWeight = new TableColumnKey(TableName, "cableweight");
            BendingRadius = new TableColumnKey(TableName, "bendingradius");
            OuterDiameter = new TableColumnKey(TableName, "outerdiameter");
            Voltage = new TableColumnKey(TableName, "voltage");
            WireCrossSection = new TableColumnKey(TableName, "wirecrosssection");
            WireCrossSectionUnit = new TableColumnKey(TableName, "wirecrosssectionunit");
        }

        public TableColumnKey Id { get; }
        public TableColumnKey VariantId { get; }
        public TableColumnKey CableWeight { get; }
        public TableColumnKey BendingRadius { get; }
        public TableColumnKey OuterDiameter { get; }
        public TableColumnKey Voltage { get; }
        public TableColumnKey WireCrossSection { get; }
        public TableColumnKey WireCrossSectionUnit { get; }
    }

    /// <summary>
    /// Keys for the "AccessoryList" table. Its create and lastchange column strings match those in
    /// CpmPart.
    /// </summary>
    public class AccessoryList : Table
    {
        public AccessoryList(string prefix) : base(prefix, "AccessoryList")
        {
            // Keys are assigned in a different order from the property declarations. Each
            // assignment stands alone, so the order has no effect.
            Class = new TableColumnKey(TableName, "class");
            Created = new TableColumnKey(TableName, "create");
            CreatedUser = new TableColumnKey(TableName, "createuser");
            CreatedDate = new TableColumnKey(TableName, "createdate");
            Description = new TableColumnKey(TableName, "description");
            Id = new TableColumnKey(TableName, "id");
            LastChangeDate = new TableColumnKey(TableName, "lastchangedate");
            LastChange = new TableColumnKey(TableName, "lastchange");
            LastChangeUser = new TableColumnKey(TableName, "lastchangeuser");
            Name = new TableColumnKey(TableName, "name");
        }

        public TableColumnKey Class { get; }
        public TableColumnKey Name { get; }
        public TableColumnKey LastChangeDate { get; }
        public TableColumnKey LastChange { get; }
        public TableColumnKey LastChangeUser { get; }
        public TableColumnKey Description { get; }
        public TableColumnKey CreatedUser { get; }
        public TableColumnKey Created { get; }
        public TableColumnKey CreatedDate { get; }
        public TableColumnKey Id { get; }
    }

    /// <summary>
    /// Keys for the "AccessoryListPosition" table. Id is get-only, while the other keys have public
    /// setters, so callers can replace them after construction but cannot replace Id.
    /// </summary>
    public class AccessoryListPosition : Table
    {
        public AccessoryListPosition(string prefix) : base(prefix, "AccessoryListPosition")
        {
            Id = new TableColumnKey(TableName, "id");
            PartNr = new TableColumnKey(TableName, "partnr");
            Variant = new TableColumnKey(TableName, "variant");
            // Position maps to the short column "pos".
            Position = new TableColumnKey(TableName, "pos");
            Placement = new TableColumnKey(TableName, "placement");
            // The column string keeps its leading underscore: "_uniqueid".
            UniqueId = new TableColumnKey(TableName, "_uniqueid");
        }

        public TableColumnKey Id { get; }
        public TableColumnKey PartNr { get; set; }
        public TableColumnKey Variant { get; set; }
        public TableColumnKey Position { get; set; }
        public TableColumnKey Placement { get; set; }
        public TableColumnKey UniqueId { get; set; }
    }

    /// <summary>
    /// Keys for the "AccessoryPosition" table. It shares the partnr, pos, variant and placement
    /// column strings with AccessoryListPosition, and adds necessary and parttype.
    /// </summary>
    public class AccessoryPosition : Table
    {
        public AccessoryPosition(string prefix) : base(prefix, "AccessoryPosition")
        {
            Id = new TableColumnKey(TableName, "id");
            PartNr = new TableColumnKey(TableName, "partnr");
            Position = new TableColumnKey(TableName, "pos");
            Variant = new TableColumnKey(TableName, "variant");
            Necessary = new TableColumnKey(TableName, "necessary");
            PartType = new TableColumnKey(TableName, "parttype");
            Placement = new TableColumnKey(TableName, "placement");
        }

        public TableColumnKey Id { get; }
        /// <summary>
        /// As in AccessoryListPosition, every key except Id can be reassigned after the constructor
        /// has set it.
        /// </summary>
        public TableColumnKey PartNr { get; set; }
        public TableColumnKey Position { get; set; }
        public TableColumnKey Variant { get; set; }
        public TableColumnKey Necessary { get; set; }
        public TableColumnKey PartType { get; set; }
        public TableColumnKey Placement { get; set; }
    }
}
