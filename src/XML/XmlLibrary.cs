using System;
using System.Data;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.StdProviders.XML
{
    /// <summary>
    /// The XML library's tables (typed DataSet). Saved as the DATASET chunk with WriteXml and read
    /// back with ReadXml(IgnoreSchema). Deleting a category deletes its parts; deleting a part
    /// deletes its names, values, links and tags.
    /// </summary>
    public partial class XmlLibrary : DataSet
    {
        public XmlLibrary()
        {
            DataSetName = "XmlLibrary";
            // The fields are assigned inside the array so the relations below can reach their
            // columns; every table must exist before Relate runs.
            foreach (DataTable t in new DataTable[] { category = new categoryDataTable(), part = new partDataTable(), manufacturer = new manufacturerDataTable(),
                partname = new partnameDataTable(), property = new propertyDataTable(), propval = new propvalDataTable(), link = new linkDataTable(),
                tags = new tagsDataTable(), material = new materialDataTable(), pattern = new patternDataTable(), dbconfig = new dbconfigDataTable() })
                Tables.Add(t);
            // Relations.Add also creates a foreign key, so with constraints on, adding a child row
            // whose parent id is missing throws. Deleting a manufacturer or a property also
            // cascades, to its part names or values.
            Relate("category_part", category.Columns["id"], part.Columns["category"]);
            Relate("part_partname", part.Columns["id"], partname.Columns["id_part"]);
            Relate("manufacturer_partname", manufacturer.Columns["id"], partname.Columns["id_man"]);
            Relate("part_propval", part.Columns["id"], propval.Columns["id_part"]);
            Relate("property_propval", property.Columns["id"], propval.Columns["id_prop"]);
            Relate("parent_Link", part.Columns["id"], link.Columns["id_part"]);
            Relate("part_tags", part.Columns["id"], tags.Columns["id_part"]);
        }

        private void Relate(string name, DataColumn parent, DataColumn child)
        {
            // Deleting a parent row deletes its child rows in the same step. Changing a parent id
            // also changes the children, by the default update rule.
            Relations.Add(name, parent, child).ChildKeyConstraint.DeleteRule = Rule.Cascade;
        }

        public categoryDataTable category { get; }
        public partDataTable part { get; }
        public manufacturerDataTable manufacturer { get; }
        public partnameDataTable partname { get; }
        public propertyDataTable property { get; }
        public propvalDataTable propval { get; }
        public linkDataTable link { get; }
        public tagsDataTable tags { get; }
        public materialDataTable material { get; }
        public patternDataTable pattern { get; }
        public dbconfigDataTable dbconfig { get; }

        /// <summary>A table of typed rows; LINQ-enumerable, Select() gives TRow[].</summary>
        public abstract class Table<TRow> : TypedTableBase<TRow> where TRow : Row
        {
            private readonly Func<DataRowBuilder, TRow> _create;

            /// <summary>
            /// columns holds name and type pairs, e.g. "id", typeof(int), "path", typeof(string)
            /// gives two columns; an odd count throws. key names the primary key columns; null
            /// gives none, and Find then throws.
            /// </summary>
            protected Table(string name, Func<DataRowBuilder, TRow> create, string[] key, params object[] columns)
            {
                TableName = name;
                _create = create;
                for (int i = 0; i < columns.Length; i += 2)
                {
                    var c = Columns.Add((string)columns[i], (Type)columns[i + 1]);
                    // Only an int column named id is numbered; the string ids of material and
                    // pattern must be given by the caller.
                    if (c.ColumnName == "id" && c.DataType == typeof(int))
                    {
                        c.AutoIncrement = true;
                        // Numbering starts at 0 with step 1, so the first three rows get 0, 1 and
                        // 2; id 0 is a real row.
                        c.AutoIncrementSeed = 0;
                        c.Unique = true;
                    }
                }
                // For part the key is (uname, version), not id; id is still unique.
                if (key != null)
                    PrimaryKey = Array.ConvertAll(key, k => Columns[k]);
            }

            public TRow this[int index] { get { return (TRow)Rows[index]; } }
            public int Count { get { return Rows.Count; } }
            /// <summary>
            /// GetChildRows and Select build arrays of this type, so the casts to TRow[] and T[]
            /// hold.
            /// </summary>
            protected override Type GetRowType() { return typeof(TRow); }
            /// <summary>
            /// NewRow goes through here, so it returns a TRow and the cast in AddRow holds.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return _create(builder); }
            /// <summary>
            /// Key values go in PrimaryKey order; no match gives null.
            /// </summary>
            protected TRow Find(params object[] key) { return (TRow)Rows.Find(key); }

            /// <summary>Adds a row; a null id is numbered automatically.</summary>
            protected TRow AddRow(params object[] values)
            {
                var row = (TRow)NewRow();
                // Values go in column order; a null in an auto-increment column gets the next
                // number. More values than columns throws.
                row.ItemArray = values;
                // Throws on a duplicate primary key or on a parent id that is not in its table.
                Rows.Add(row);
                return row;
            }
        }

        public abstract class Row : DataRow
        {
            protected Row(DataRowBuilder builder) : base(builder) { }

            protected T Get<T>(string column)
            {
                // A DBNull value throws StrongTypingException, so check IsNull first for a column
                // that may be empty, as the Property conversion does for strval.
                if (IsNull(column))
                    throw new StrongTypingException("The value for column '" + column + "' in table '" + Table.TableName + "' is DBNull.", null);
                return (T)this[column];
            }

            protected void Set(string column, object value) { this[column] = value ?? DBNull.Value; }
            /// <summary>
            /// Null when the row has no parent.
            /// </summary>
            protected T Parent<T>(string relation) where T : DataRow { return (T)GetParentRow(relation); }
            protected T[] Children<T>(string relation) where T : DataRow { return (T[])GetChildRows(relation); }
        }

        public class categoryDataTable : Table<categoryRow>
        {
            public categoryDataTable() : base("category", b => new categoryRow(b), new[] { "id" }, "id", typeof(int), "path", typeof(string), "type", typeof(int)) { }
            /// <summary>
            /// The id is passed as null so the table numbers it.
            /// </summary>
            public categoryRow AddcategoryRow(string path, int type) { return AddRow(null, path, type); }
            public void RemovecategoryRow(categoryRow row) { row.Delete(); }
            public categoryRow FindByid(int id) { return Find(id); }
        }

        public class categoryRow : Row
        {
            internal categoryRow(DataRowBuilder b) : base(b) { }
            public int id { get { return Get<int>("id"); } set { Set("id", value); } }
            public string path { get { return Get<string>("path"); } set { Set("path", value); } }
            public int type { get { return Get<int>("type"); } set { Set("type", value); } }
            public partRow[] GetpartRows() { return Children<partRow>("category_part"); }
            /// <summary>
            /// A null row converts to null; type is cast to CategoryType without a range check.
            /// </summary>
            public static implicit operator Category(categoryRow r) { return r == null ? null : new Category(r.path, (CategoryType)r.type); }
        }

        public class partDataTable : Table<partRow>
        {
            public partDataTable() : base("part", b => new partRow(b), new[] { "uname", "version" }, "id", typeof(int), "uname", typeof(string), "version", typeof(int),
                "category", typeof(int), "bom", typeof(bool), "family", typeof(string), "props_version", typeof(int), "data_version", typeof(int),
                "variant", typeof(string), "valid", typeof(int)) { }

            public partRow AddpartRow(string uname, int version, categoryRow category, bool bom, string family, int props_version, int data_version, string variant, int valid)
            {
                // category must be a row of this data set: its id goes into the category column,
                // and a null category throws.
                return AddRow(null, uname, version, category.id, bom, family, props_version, data_version, variant, valid);
            }

            public void RemovepartRow(partRow row) { row.Delete(); }
            public partRow FindByunameversion(string uname, int version) { return Find(uname, version); }
        }

        public class partRow : Row
        {
            internal partRow(DataRowBuilder b) : base(b) { }
            public int id { get { return Get<int>("id"); } set { Set("id", value); } }
            public string uname { get { return Get<string>("uname"); } set { Set("uname", value); } }
            public int version { get { return Get<int>("version"); } set { Set("version", value); } }
            public int category { get { return Get<int>("category"); } set { Set("category", value); } }
            public bool bom { get { return Get<bool>("bom"); } set { Set("bom", value); } }
            public string family { get { return Get<string>("family"); } set { Set("family", value); } }
            public int props_version { get { return Get<int>("props_version"); } set { Set("props_version", value); } }
            public int data_version { get { return Get<int>("data_version"); } set { Set("data_version", value); } }
            public string variant { get { return Get<string>("variant"); } set { Set("variant", value); } }
            public int valid { get { return Get<int>("valid"); } set { Set("valid", value); } }
            public categoryRow categoryRow { get { return Parent<categoryRow>("category_part"); } }
            public partnameRow[] GetpartnameRows() { return Children<partnameRow>("part_partname"); }
            public propvalRow[] GetpropvalRows() { return Children<propvalRow>("part_propval"); }
            public linkRow[] GetlinkRowsByparent_Link() { return Children<linkRow>("parent_Link"); }
            public tagsRow[] GettagsRows() { return Children<tagsRow>("part_tags"); }
        }

        public class manufacturerDataTable : Table<manufacturerRow>
        {
            public manufacturerDataTable() : base("manufacturer", b => new manufacturerRow(b), new[] { "id" }, "id", typeof(int), "name", typeof(string)) { }
            public manufacturerRow AddmanufacturerRow(string name) { return AddRow(null, name); }
        }

        public class manufacturerRow : Row
        {
            internal manufacturerRow(DataRowBuilder b) : base(b) { }
            public int id { get { return Get<int>("id"); } set { Set("id", value); } }
            public string name { get { return Get<string>("name"); } set { Set("name", value); } }
        }

        public class partnameDataTable : Table<partnameRow>
        {
            /// <summary>
            /// No primary key, so the same manufacturer and part may be paired more than once.
            /// </summary>
            public partnameDataTable() : base("partname", b => new partnameRow(b), null, "id_man", typeof(int), "id_part", typeof(int), "partname", typeof(string), "type", typeof(int), "main", typeof(bool)) { }
            public partnameRow AddpartnameRow(manufacturerRow man, partRow part, string partname, int type, bool main) { return AddRow(man.id, part.id, partname, type, main); }
        }

        public class partnameRow : Row
        {
            internal partnameRow(DataRowBuilder b) : base(b) { }
            public int id_man { get { return Get<int>("id_man"); } set { Set("id_man", value); } }
            public int id_part { get { return Get<int>("id_part"); } set { Set("id_part", value); } }
            public string partname { get { return Get<string>("partname"); } set { Set("partname", value); } }
            public int type { get { return Get<int>("type"); } set { Set("type", value); } }
            public bool main { get { return Get<bool>("main"); } set { Set("main", value); } }
            public partRow partRow { get { return Parent<partRow>("part_partname"); } }
            public manufacturerRow manufacturerRow { get { return Parent<manufacturerRow>("manufacturer_partname"); } }
        }

        public class propertyDataTable : Table<propertyRow>
        {
            public propertyDataTable() : base("property", b => new propertyRow(b), new[] { "id" }, "id", typeof(int), "name", typeof(string), "proptype", typeof(int), "unitclass", typeof(int)) { }
            public propertyRow AddpropertyRow(string name, int proptype, int unitclass) { return AddRow(null, name, proptype, unitclass); }
            public void RemovepropertyRow(propertyRow row) { row.Delete(); }
        }

        public class propertyRow : Row
        {
            internal propertyRow(DataRowBuilder b) : base(b) { }
            public int id { get { return Get<int>("id"); } set { Set("id", value); } }
            public string name { get { return Get<string>("name"); } set { Set("name", value); } }
            public int proptype { get { return Get<int>("proptype"); } set { Set("proptype", value); } }
            public int unitclass { get { return Get<int>("unitclass"); } set { Set("unitclass", value); } }
            /// <summary>
            /// Explicit, unlike the conversions to Category and Property; a null row gives null.
            /// </summary>
            public static explicit operator PropID(propertyRow r) { return r == null ? null : new PropID(r.name, (PROP_TYPE)r.proptype, (UNIT_CLASS)r.unitclass); }
        }

        public class propvalDataTable : Table<propvalRow>
        {
            /// <summary>
            /// One value per part and property; a second row with the same pair throws.
            /// </summary>
            public propvalDataTable() : base("propval", b => new propvalRow(b), new[] { "id_part", "id_prop" }, "id_part", typeof(int), "id_prop", typeof(int),
                "strval", typeof(string), "numlower", typeof(double), "numval1", typeof(double), "unit", typeof(int), "valformat", typeof(int)) { }

            public propvalRow AddpropvalRow(partRow part, propertyRow property, string strval, double numLower, double num, int unit, int valFormat)
            {
                return AddRow(part.id, property.id, strval, numLower, num, unit, valFormat);
            }

            public void RemovepropvalRow(propvalRow row) { row.Delete(); }
            public propvalRow FindByid_partid_prop(int id_part, int id_prop) { return Find(id_part, id_prop); }
        }

        public class propvalRow : Row
        {
            internal propvalRow(DataRowBuilder b) : base(b) { }
            public int id_part { get { return Get<int>("id_part"); } set { Set("id_part", value); } }
            public int id_prop { get { return Get<int>("id_prop"); } set { Set("id_prop", value); } }
            public string strval { get { return Get<string>("strval"); } set { Set("strval", value); } }
            public double numlower { get { return Get<double>("numlower"); } set { Set("numlower", value); } }
            public double numval1 { get { return Get<double>("numval1"); } set { Set("numval1", value); } }
            public int unit { get { return Get<int>("unit"); } set { Set("unit", value); } }
            public int valformat { get { return Get<int>("valformat"); } set { Set("valformat", value); } }
            public propertyRow propertyRow { get { return Parent<propertyRow>("property_propval"); } }

            /// <summary>The part's property this row holds; null without its property row.</summary>
            public static implicit operator Property(propvalRow r)
            {
                var pr = r?.propertyRow;
                if (pr == null)
                    return null;
                // Only strval may be DBNull here; numlower, numval1, unit and valformat throw when
                // empty.
                var vh = new ValueHolder(r.IsNull("strval") ? null : r.strval) { NumVal_Lower = r.numlower, NumVal = r.numval1, UNIT = r.unit, ValFormat = (ValueFormat)r.valformat };
                return new Property(new PropDef((UNIT_CLASS)pr.unitclass, pr.name, (PROP_TYPE)pr.proptype), vh);
            }
        }

        public class linkDataTable : Table<linkRow>
        {
            /// <summary>
            /// Only id_part is related; id_child is a plain number, so deleting that part leaves
            /// this row.
            /// </summary>
            public linkDataTable() : base("link", b => new linkRow(b), null, "id_part", typeof(int), "id_child", typeof(int), "type", typeof(int), "count", typeof(double),
                "unit", typeof(int), "placement", typeof(string), "partname", typeof(string), "variant", typeof(string), "version", typeof(int), "category", typeof(int)) { }

            public linkRow AddlinkRow(partRow parent, int id_child, int type, double count, int unit, string placement, string partname, string variant, int version, int category)
            {
                return AddRow(parent.id, id_child, type, count, unit, placement, partname, variant, version, category);
            }

            public void RemovelinkRow(linkRow row) { row.Delete(); }
        }

        public class linkRow : Row
        {
            internal linkRow(DataRowBuilder b) : base(b) { }
            public int id_part { get { return Get<int>("id_part"); } set { Set("id_part", value); } }
            public int id_child { get { return Get<int>("id_child"); } set { Set("id_child", value); } }
            public int type { get { return Get<int>("type"); } set { Set("type", value); } }
            public double count { get { return Get<double>("count"); } set { Set("count", value); } }
            public int unit { get { return Get<int>("unit"); } set { Set("unit", value); } }
            public string placement { get { return Get<string>("placement"); } set { Set("placement", value); } }
            public string partname { get { return Get<string>("partname"); } set { Set("partname", value); } }
            public string variant { get { return Get<string>("variant"); } set { Set("variant", value); } }
            public int version { get { return Get<int>("version"); } set { Set("version", value); } }
            public int category { get { return Get<int>("category"); } set { Set("category", value); } }
        }

        public class tagsDataTable : Table<tagsRow>
        {
            public tagsDataTable() : base("tags", b => new tagsRow(b), null, "id_part", typeof(int), "tag", typeof(string)) { }
            public tagsRow AddtagsRow(partRow part, string tag) { return AddRow(part.id, tag); }
            public void RemovetagsRow(tagsRow row) { row.Delete(); }
        }

        public class tagsRow : Row
        {
            internal tagsRow(DataRowBuilder b) : base(b) { }
            public string tag { get { return Get<string>("tag"); } set { Set("tag", value); } }
        }

        public class materialDataTable : Table<materialRow>
        {
            /// <summary>
            /// The string id is not numbered and must be unique and non-null.
            /// </summary>
            public materialDataTable() : base("material", b => new materialRow(b), new[] { "id" }, "id", typeof(string), "version", typeof(int), "name", typeof(string)) { }
            public materialRow AddmaterialRow(string id, int version, string name) { return AddRow(id, version, name); }
            public void RemovematerialRow(materialRow row) { row.Delete(); }
            public materialRow FindByid(string id) { return Find(id); }
        }

        public class materialRow : Row
        {
            internal materialRow(DataRowBuilder b) : base(b) { }
            public string id { get { return Get<string>("id"); } set { Set("id", value); } }
            public int version { get { return Get<int>("version"); } set { Set("version", value); } }
            public string name { get { return Get<string>("name"); } set { Set("name", value); } }
        }

        public class patternDataTable : Table<patternRow>
        {
            public patternDataTable() : base("pattern", b => new patternRow(b), new[] { "id" }, "id", typeof(string), "version", typeof(int), "name", typeof(string)) { }
            public patternRow AddpatternRow(string id, int version, string name) { return AddRow(id, version, name); }
            public void RemovepatternRow(patternRow row) { row.Delete(); }
            public patternRow FindByid(string id) { return Find(id); }
        }

        public class patternRow : Row
        {
            internal patternRow(DataRowBuilder b) : base(b) { }
            public string id { get { return Get<string>("id"); } set { Set("id", value); } }
            public int version { get { return Get<int>("version"); } set { Set("version", value); } }
            public string name { get { return Get<string>("name"); } set { Set("name", value); } }
        }

        public class dbconfigDataTable : Table<dbconfigRow>
        {
            /// <summary>
            /// No key; version holds the format version, one of XmlDBVersionConstants.
            /// </summary>
            public dbconfigDataTable() : base("dbconfig", b => new dbconfigRow(b), null, "version", typeof(int)) { }
            public dbconfigRow AdddbconfigRow(int version) { return AddRow(version); }
        }

        public class dbconfigRow : Row
        {
            internal dbconfigRow(DataRowBuilder b) : base(b) { }
            public int version { get { return Get<int>("version"); } set { Set("version", value); } }
        }
    }
}
