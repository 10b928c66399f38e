/*
 * Describes two database schemas as table catalogs and creates their tables. TableList holds the
 * prefix that each catalog hands to its table objects, so every table name and column key carries
 * the prefixed name. It also keeps three shared static catalogs: HpdCpm ("hpd_"), HpdSql (no
 * prefix) and Cpm ("tbl"). Hpd drops and recreates twelve part-library tables and their indexes
 * through one transaction, creates a mapping table separately, and looks up part ids by GUID and
 * version. Cpm creates its schema by running a SQL script embedded in the assembly.
 */
using System.Collections.Generic;
using System.Data;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.StdProviders.Constants.Tables;
using QUADATO.Harness.StdProviders.MasterData;
using QUADATO.Harness.StdProviders.SqlCommon;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.Constants
{
    public static class MasterDataConstants
    {
        public static readonly char CpmConnPointSeparator = '\n';
    }

    public abstract partial class TableList
    {
        /// <summary>
        /// Prefix put in front of every table name; derived constructors pass it to each table
        /// object, so with "hpd_" the category table becomes "hpd_category" and every column key of
        /// that table uses that name.
        /// </summary>
        protected readonly string _prefix;

        protected TableList(string prefix)
        {
            _prefix = prefix;
        }

        /// <summary>
        /// Shared catalogs built once when TableList is initialized. Because Hpd and Cpm derive
        /// from TableList, code inside them can name these fields unqualified, as CreateHpdTables
        /// does. HpdCpm yields names like "hpd_category"; HpdSql yields plain "category".
        /// </summary>
        public static Hpd HpdCpm = new Hpd("hpd_");
        public static Hpd HpdSql = new Hpd("");
        public static Cpm Cpm = new Cpm();

        /// <summary>
        /// Returns the table objects this catalog describes, in the order of the override's array.
        /// </summary>
        public abstract IEnumerable<Table> Tables();
    }

    public class Hpd : TableList
    {
        /// <summary>
        /// Every table object receives the same prefix, so the whole catalog shares one naming
        /// scheme; the get-only properties are set only here.
        /// </summary>
        public Hpd(string prefix) : base(prefix)
        {
            Category = new Category(_prefix);
            Data = new Data(_prefix);
            DbConfig = new DbConfig(_prefix);
            Link = new Link(_prefix);
            Manufacturer = new Manufacturer(_prefix);
            Mapping = new Mapping(_prefix);
            Material = new Material(_prefix);
            Part = new Part(_prefix);
            PartName = new PartName(_prefix);
            PartTag = new PartTag(_prefix);
            Pattern = new Pattern(_prefix);
            Property = new Property(_prefix);
            Propval = new Propval(_prefix);
            MappingAccessoryList = new MappingAccessoryList(_prefix);
        }

        public Category Category { get; }
        public Data Data { get; }
        public DbConfig DbConfig { get; }
        public Link Link { get; }
        public Manufacturer Manufacturer { get; }
        public Mapping Mapping { get; }
        public Material Material { get; }
        public Part Part { get; }
        public PartName PartName { get; }
        public PartTag PartTag { get; }
        public Pattern Pattern { get; }
        public Property Property { get; }
        public Propval Propval { get; }
        public MappingAccessoryList MappingAccessoryList { get; }


        public const int DefaultVersion = 1000000;
        public const int DatabaseVersion = 9022;

        /// <summary>
        /// Lists fourteen tables, including Mapping and MappingAccessoryList, which CreateHpdTables
        /// neither drops nor creates; MappingAccessoryList is created by
        /// CreateMappingAccessoryListTable instead.
        /// </summary>
        public override IEnumerable<Table> Tables() =>
            new Table[]
        {
                Category,
                Data,
                DbConfig,
                Link,
                Manufacturer,
                Mapping,
                Material,
                Part,
                PartName,
                PartTag,
                Pattern,
                Property,
                Propval,
                MappingAccessoryList,
        };

        #region partslibrarytables.sql

        /// <summary>
        /// Rebuilds the part-library schema inside the caller's transaction: drop, then twelve
        /// CREATE TABLE statements, then eight indexes. The table set comes from the current
        /// provider, not from the instance the method is called on, so calling it on HpdSql can
        /// still create "hpd_" tables. Committing or rolling back is left to the caller.
        /// </summary>
        public void CreateHpdTables(IDbTransaction transaction)
        {
            // A null provider, or one that is not a MasterDataProvider, fails the type test and
            // selects HpdSql, the unprefixed names.
            var hpdTables = LibrarySystem.Provider is MasterDataProvider ? HpdCpm : HpdSql;

            // Dropping first lets the method run again on a database that already holds these
            // tables; without it the CREATE TABLE statements below would hit existing names.
            DropHpdTables(transaction, hpdTables);

            // Tables come before indexes because each CREATE INDEX needs its table. The unique
            // _guidver index on (version, guid) lets GetHpdPartId treat a GUID plus version as
            // identifying at most one part. Index names and the PK_Category and PK_propval
            // constraint names carry no prefix. The other named keys are built as "PK_" plus the
            // prefixed table name, e.g. "PK_hpd_dbconfig".
            var queries = new[]
            {
                "CREATE TABLE " + hpdTables.Part.TableName + " (" +
                hpdTables.Part.Id.Column + " int IDENTITY(1,1) NOT NULL PRIMARY KEY, " +
                hpdTables.Part.Guid.Column + " char(32) NOT NULL, " + 
                hpdTables.Part.Version.Column + " int NOT NULL, " + 
                hpdTables.Part.Category.Column + " int NOT NULL, " + 
                hpdTables.Part.Family.Column + " nvarchar(255), " + 
                hpdTables.Part.Bom.Column + " smallint NOT NULL, " +
                hpdTables.Part.PropsVersion.Column + " INT DEFAULT 0 NOT NULL, " +
                hpdTables.Part.DataVersion.Column + " INT DEFAULT 0 NOT NULL, " +
                hpdTables.Part.LastCheckedModifiedDate.Column + " DATETIME DEFAULT NULL, " +
                hpdTables.Part.Valid.Column + " BIT DEFAULT 0, " +
                hpdTables.Part.Variant.Column + " NVARCHAR(3) DEFAULT NULL)",
                "CREATE TABLE " + hpdTables.DbConfig.TableName + " (" +
                hpdTables.DbConfig.Version.Column + " int NOT NULL, " +
                hpdTables.DbConfig.LastUpdate.Column + " float, " +
                "CONSTRAINT PK_" + hpdTables.DbConfig.TableName + " PRIMARY KEY (" + hpdTables.DbConfig.Version.Column + "))",
                "CREATE TABLE " + hpdTables.Category.TableName + " (" +
                hpdTables.Category.Id.Column + " int IDENTITY(1,1) NOT NULL, " +
                hpdTables.Category.Path.Column + " nvarchar(255) NOT NULL, " +
                hpdTables.Category.Type.Column + " int NOT NULL, " +
                "CONSTRAINT PK_Category PRIMARY KEY (" + hpdTables.Category.Id.Column + "))",
                "CREATE TABLE " + hpdTables.Link.TableName + " (" +
                hpdTables.Link.Id.Column + " int IDENTITY(1,1) NOT NULL PRIMARY KEY, " +
                hpdTables.Link.IdParent.Column + " int NOT NULL, " +
                hpdTables.Link.PartName.Column + " nvarchar(255) NOT NULL, " +
                hpdTables.Link.Variant.Column + " nvarchar(3) NOT NULL, " +
                hpdTables.Link.Version.Column + " int NOT NULL, " +
                hpdTables.Link.Category.Column + " int NOT NULL, " +
                hpdTables.Link.Type.Column + " int NOT NULL, " +
                hpdTables.Link.Count.Column + " float NOT NULL default 1, " +
                hpdTables.Link.Unit.Column + " int NOT NULL default 1, " +
                hpdTables.Link.Placement.Column + " nvarchar(50))",
                "CREATE TABLE " + hpdTables.Property.TableName + " (" +
                hpdTables.Property.Id.Column + " int IDENTITY(1,1) NOT NULL PRIMARY KEY, " +
                hpdTables.Property.Name.Column + " nvarchar(150), " +
                hpdTables.Property.PropType.Column + " int, " +
                hpdTables.Property.UnitClass.Column + " int)",
                "CREATE TABLE " + hpdTables.Propval.TableName + " (" +
                hpdTables.Propval.IdPart.Column + " int NOT NULL, " +
                hpdTables.Propval.IdProp.Column + " int NOT NULL, " +
                hpdTables.Propval.NumVal0.Column + " float DEFAULT 0, " +
                hpdTables.Propval.NumVal1.Column + " float DEFAULT 0, " +
                hpdTables.Propval.StrVal.Column + " nvarchar(255) NOT NULL, " +
                hpdTables.Propval.Unit.Column + " int DEFAULT -1, " +
                hpdTables.Propval.VarType.Column + " int DEFAULT -1, " +
                "CONSTRAINT PK_propval PRIMARY KEY (" + hpdTables.Propval.IdPart.Column + ", " + hpdTables.Propval.IdProp.Column + "))",
                "CREATE TABLE " + hpdTables.PartName.TableName + " (" +
                hpdTables.PartName.IdMan.Column + " int NOT NULL, " +
                hpdTables.PartName.IdPart.Column + " int NOT NULL, " +
                hpdTables.PartName.Name.Column + " nvarchar(255), " +
                hpdTables.PartName.Type.Column + " int NOT NULL, " +
                hpdTables.PartName.Main.Column + " smallint, " +
                "PRIMARY KEY (" + hpdTables.PartName.IdPart.Column + ", " + hpdTables.PartName.IdMan.Column + ", " + hpdTables.PartName.Type.Column + "))",
                "CREATE TABLE " + hpdTables.Manufacturer.TableName + " (" +
                hpdTables.Manufacturer.Id.Column + " int IDENTITY(1,1) NOT NULL, " +
                hpdTables.Manufacturer.Name.Column + " nvarchar(255), " +
                "PRIMARY KEY (" + hpdTables.Manufacturer.Id.Column + "))",
                "CREATE TABLE " + hpdTables.Data.TableName + " (" +
                hpdTables.Data.IdPart.Column + " int NOT NULL, " +
                hpdTables.Data.Name.Column + " nvarchar(255) NOT NULL, " +
                hpdTables.Data.Value.Column + " IMAGE, " +
                "CONSTRAINT PK_" + hpdTables.Data.TableName + " PRIMARY KEY (" + hpdTables.Data.IdPart.Column + ", " + hpdTables.Data.Name.Column + "))",
                "CREATE TABLE " + hpdTables.PartTag.TableName + " (" +
                hpdTables.PartTag.IdPart.Column + " int NOT NULL, " +
                hpdTables.PartTag.Tag.Column + " nvarchar(255) NOT NULL, " +
                "CONSTRAINT PK_" + hpdTables.PartTag.TableName + " PRIMARY KEY (" + hpdTables.PartTag.IdPart.Column + ", " + hpdTables.PartTag.Tag.Column + "))",
                "CREATE TABLE " + hpdTables.Pattern.TableName + " (" +
                hpdTables.Pattern.Id.Column + " int IDENTITY(1,1) NOT NULL, " +
                hpdTables.Pattern.Guid.Column + " nvarchar(100) NOT NULL PRIMARY KEY, " +
                hpdTables.Pattern.Version.Column + " int NOT NULL, " +
                hpdTables.Pattern.Name.Column + " nvarchar(255) NOT NULL)",
                "CREATE TABLE " + hpdTables.Material.TableName + " (" +
                hpdTables.Material.Id.Column + " int IDENTITY(1,1) NOT NULL, " +
                hpdTables.Material.Guid.Column + " nvarchar(100) NOT NULL PRIMARY KEY, " +
                hpdTables.Material.Version.Column + " int NOT NULL, " +
                hpdTables.Material.Name.Column + " nvarchar(255) NOT NULL)",
                "CREATE UNIQUE INDEX _nameid ON " + hpdTables.Data.TableName + " (" + hpdTables.Data.IdPart.Column + ", " + hpdTables.Data.Name.Column + ")",
                "CREATE UNIQUE INDEX _parttagidx ON " + hpdTables.PartTag.TableName + " (" + hpdTables.PartTag.IdPart.Column + ", " + hpdTables.PartTag.Tag.Column + ")",
                "CREATE UNIQUE INDEX _name ON " + hpdTables.Manufacturer.TableName + " (" + hpdTables.Manufacturer.Name.Column + ")",
                "CREATE UNIQUE INDEX _pathtype ON " + hpdTables.Category.TableName + " (" + hpdTables.Category.Type.Column + " ASC, " + hpdTables.Category.Path.Column + " ASC)",
                "CREATE UNIQUE INDEX _guidver ON " + hpdTables.Part.TableName + " (" + hpdTables.Part.Version.Column + " ASC, " + hpdTables.Part.Guid.Column + " ASC)",
                "CREATE UNIQUE INDEX _namepropunit ON " + hpdTables.Property.TableName + " (" +
                hpdTables.Property.PropType.Column + " ASC, " + hpdTables.Property.UnitClass.Column + " ASC, " + hpdTables.Property.Name.Column + " ASC)",
                "CREATE INDEX _uname ON " + hpdTables.Part.TableName + " (" + hpdTables.Part.Guid.Column + " ASC)",
                "CREATE INDEX _parent ON " + hpdTables.Link.TableName + " (" + hpdTables.Link.IdParent.Column + ")",
            };

            // Runs the statements one at a time in array order; the first one that throws stops
            // the rest.
            ExecuteQueries(transaction, queries);
        }

        /// <summary>
        /// Always uses HpdCpm, so the table is "hpd_"-prefixed whatever instance or provider is
        /// current. The primary key lets each GUID map to only one int id. Nothing is dropped
        /// first, so the CREATE fails in the database if the table already exists.
        /// </summary>
        public void CreateMappingAccessoryListTable(IDbTransaction transaction)
        {
            var query = "CREATE TABLE " + HpdCpm.MappingAccessoryList.TableName + " (" +
                        HpdCpm.MappingAccessoryList.Guid.Column + " char(32) NOT NULL, " +
                        HpdCpm.MappingAccessoryList.CpmAccessoryListId.Column + " int NOT NULL, " +
                        "PRIMARY KEY (" + HpdCpm.MappingAccessoryList.Guid.Column + "))";

            SqlHelper.ExecuteNonQuery(transaction, query);
        }

        /// <summary>
        /// Sends each statement as its own command on the shared transaction; an exception
        /// propagates at once and leaves later statements unrun.
        /// </summary>
        private void ExecuteQueries(IDbTransaction transaction, string[] queries)
        {
            foreach (var query in queries)
            {
                SqlHelper.ExecuteNonQuery(transaction, query);
            }
        }

        /// <summary>
        /// Drops the same twelve tables that CreateHpdTables creates; Mapping and
        /// MappingAccessoryList are left in place.
        /// </summary>
        private void DropHpdTables(IDbTransaction transaction, Hpd hpdTables)
        {
            SqlHelper.DropIfExists(transaction, hpdTables.DbConfig.TableName);
            SqlHelper.DropIfExists(transaction, hpdTables.Category.TableName);
            SqlHelper.DropIfExists(transaction, hpdTables.Link.TableName);
            SqlHelper.DropIfExists(transaction, hpdTables.Part.TableName);
            SqlHelper.DropIfExists(transaction, hpdTables.Property.TableName);
            SqlHelper.DropIfExists(transaction, hpdTables.Propval.TableName);
            SqlHelper.DropIfExists(transaction, hpdTables.PartName.TableName);
            SqlHelper.DropIfExists(transaction, hpdTables.Manufacturer.TableName);
            SqlHelper.DropIfExists(transaction, hpdTables.Data.TableName);
            SqlHelper.DropIfExists(transaction, hpdTables.PartTag.TableName);
            SqlHelper.DropIfExists(transaction, hpdTables.Pattern.TableName);
            SqlHelper.DropIfExists(transaction, hpdTables.Material.TableName);
        }

        #endregion

        /// <summary>
        /// Queries this instance's Part table, whose prefix was fixed at construction;
        /// CreateHpdTables instead picks its tables by provider. GUID and version must both match
        /// exactly. The unique (version, guid) index allows at most one such row, so Top = 1 only
        /// caps the result.
        /// </summary>
        public int? GetHpdPartId(IDbTransaction transaction, GUIDVer guidVer)
        {
            var select = new Select(Part.Id)
            {
                Top = 1,
                From = Part.TableName,
                Where = Part.Guid == guidVer.GUID & Part.Version == guidVer.Version
            };

            return select.GetFirstRecord<int>(transaction);
        }

        /// <summary>
        /// Finds the part id by GUID, matching any revision of the given version.
        /// </summary>
        public int? GetHpdPartIdIgnoreRevision(IDbTransaction transaction, GUIDVer guidVer)
        {
            // Widens the exact version into the inclusive revision bounds used in the WHERE clause
            // below.
            var (minval, maxval) = PartVersion.FromInt(guidVer.Version).GetRevisionsRange();

            // No Top and no ORDER BY: if several revisions fall in the range, the database decides
            // which one's id comes back first.
            var select = new Select(Part.Id)
            {
                From = Part.TableName,
                Where = Part.Guid == guidVer.GUID & Part.Version >= minval & Part.Version <= maxval
            };

            return select.GetFirstRecord<int>(transaction);
        }
    }

    /// <summary>
    /// Catalog with the "tbl" prefix. Tables described only by a name use SimpleTable named with
    /// nameof, so AccessoryPlacement becomes "tblAccessoryPlacement", and renaming such a property
    /// also renames its table. A new table must be added in the constructor, as a property and in
    /// Tables().
    /// </summary>
    public class Cpm : TableList
    {
        public Cpm() : base("tbl")
        {
            Address = new Address(_prefix);
            Assembly = new Assembly(_prefix);
            Attribute = new Attribute(_prefix);
            FreeProperty = new FreeProperty(_prefix);
            FunctionTemplate = new FunctionTemplate(_prefix);
            Option = new Option(_prefix);
            Part = new CpmPart(_prefix);
            Grid = new Grid(_prefix);
            Variant = new Variant(_prefix);
            AccessoryList = new AccessoryList(_prefix);
            AccessoryListPosition = new AccessoryListPosition(_prefix);
            AccessoryPosition = new AccessoryPosition(_prefix);
            AccessoryPlacement = new SimpleTable(_prefix, nameof(AccessoryPlacement));
            AccessoryPlacementPosition = new SimpleTable(_prefix, nameof(AccessoryPlacementPosition));
            BlockingSurfacePosition = new SimpleTable(_prefix, nameof(BlockingSurfacePosition));
            Construction = new SimpleTable(_prefix, nameof(Construction));
            DoorPosition = new SimpleTable(_prefix, nameof(DoorPosition));
            DrillingPosition = new SimpleTable(_prefix, nameof(DrillingPosition));
            Lookup = new SimpleTable(_prefix, nameof(Lookup));
            Mechanic = new SimpleTable(_prefix, nameof(Mechanic));
            Module = new SimpleTable(_prefix, nameof(Module));
            MountingPanelPosition = new SimpleTable(_prefix, nameof(MountingPanelPosition));
            PartConstructionPosition = new SimpleTable(_prefix, nameof(PartConstructionPosition));
            QueryPart = new SimpleTable(_prefix, nameof(QueryPart));
            QueryStatus = new SimpleTable(_prefix, nameof(QueryStatus));
            QueryText = new SimpleTable(_prefix, nameof(QueryText));
            SafetyRelatedValuePosition = new SimpleTable(_prefix, nameof(SafetyRelatedValuePosition));
            SupportBarPosition = new SimpleTable(_prefix, nameof(SupportBarPosition));
            Terminal = new Terminal(_prefix);
            TerminalPosition = new TerminalPosition(_prefix);
        }

        public Address Address { get; }
        public Assembly Assembly { get; }
        public Attribute Attribute { get; }
        public FreeProperty FreeProperty { get; }
        public FunctionTemplate FunctionTemplate { get; }
        public Grid Grid { get; }
        public Option Option { get; }
        public CpmPart Part { get; }
        public Terminal Terminal { get; }
        public TerminalPosition TerminalPosition { get; }
        public Variant Variant { get; }
        /// <summary>
        /// Option key strings rather than a table, so it takes no prefix and is left out of
        /// Tables().
        /// </summary>
        public OptionNames OptionsNames { get; } = new OptionNames();
        public AccessoryList AccessoryList { get; }
        public AccessoryListPosition AccessoryListPosition { get; }
        public SimpleTable AccessoryPlacement { get; }
        public SimpleTable AccessoryPlacementPosition { get; }
        public AccessoryPosition AccessoryPosition { get; }
        public SimpleTable BlockingSurfacePosition { get; }
        public SimpleTable Construction { get; }
        public SimpleTable DoorPosition { get; }
        public SimpleTable DrillingPosition { get; }
        public SimpleTable Lookup { get; }
        public SimpleTable Mechanic { get; }
        public SimpleTable Module { get; }
        public SimpleTable MountingPanelPosition { get; }
        public SimpleTable PartConstructionPosition { get; }
        public SimpleTable QueryPart { get; }
        public SimpleTable QueryStatus { get; }
        public SimpleTable QueryText { get; }
        public SimpleTable SafetyRelatedValuePosition { get; }
        public SimpleTable SupportBarPosition { get; }

        public const string MasterDataSignature = "QUADATO.PartsManagement";

        /// <summary>
        /// Lists all thirty tables built in the constructor, in alphabetical order; OptionsNames is
        /// not a Table and is not included.
        /// </summary>
        public override IEnumerable<Table> Tables() =>
            new Table[]
            {
                AccessoryList,
                AccessoryListPosition,
                AccessoryPlacement,
                AccessoryPlacementPosition,
                AccessoryPosition,
                Address,
                Assembly,
                Attribute,
                BlockingSurfacePosition,
                Construction,
                DoorPosition,
                DrillingPosition,
                FreeProperty,
                FunctionTemplate,
                Grid,
                Lookup,
                Mechanic,
                Module,
                MountingPanelPosition,
                Option,
                Part,
                PartConstructionPosition,
                QueryPart,
                QueryStatus,
                QueryText,
                SafetyRelatedValuePosition,
                SupportBarPosition,
                Terminal,
                TerminalPosition,
                Variant,
            };

        #region MasterDataImpl

        /// <summary>
        /// Runs the whole embedded script as a single command in the caller's transaction. The
        /// table names come from the script text, not from the "tbl" prefix objects above, and
        /// nothing is dropped beforehand.
        /// </summary>
        public void CreateCpmTables(IDbTransaction transaction)
        {
            // Manifest resource name made of the root namespace, folder and file name. It must
            // match exactly: a mismatch makes GetManifestResourceStream return null, and the
            // StreamReader constructor then throws ArgumentNullException.
            const string resFile = "QUADATO.Harness.StdProviders.MasterData.MasterData.sql";

            // Fully qualified because inside Cpm the simple name Assembly would bind to the Cpm
            // member of that name.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resFile))
            using (var sr = new System.IO.StreamReader(stream))
            {
                var query = sr.ReadToEnd();
                SqlHelper.ExecuteNonQuery(transaction, query);
            }
        }

        #endregion
    }
}
