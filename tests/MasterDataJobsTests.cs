using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData;
using QUADATO.Harness.StdProviders.Storage;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using Xunit;

/// <summary>
/// A master-data provider made by the host's loader, on a database of the SQL Server replacement,
/// with what Connect builds after the licence check (which stays "no") run step by step: the same
/// private steps in Connect's order, on the provider the loader made active.
/// </summary>
public sealed class MasterDataBehindLicence : IDisposable
{
    public static readonly Cpm Cpm = TableList.Cpm;
    public static readonly Hpd Hpd = TableList.HpdCpm;
    private readonly SqlServerFixture _server = new SqlServerFixture();
    public readonly MasterDataProvider Provider;
    public readonly Connection Connection;

    public MasterDataBehindLicence()
    {
        int port = _server.Port;
        Connection = new Connection("QUADATO.Harness.StdProviders.dll", MasterDataProvider.PluginNameInternal);
        foreach (var (k, v) in new[] { (AdditionalInfoKeys.ServerName, $"127.0.0.1,{port}"), (AdditionalInfoKeys.DbName, "md"), (AdditionalInfoKeys.UserName, "sa"), (AdditionalInfoKeys.Password, "x") })
            Connection.AditionalInfo[k] = v;
        Connection.AditionalInfo[AdditionalInfoKeys.NoGui] = true;
        Connection.AditionalInfo[AdditionalInfoKeys.NoSave] = true;
        // The host's loader makes the provider active and connects it; Connect stops at the licence check.
        Assert.Throws<QUADATO.Harness.Core.Library.Exceptions.LibraryProviderNotSupportMasterException>(() => LibrarySystem.Open(Connection, false));
        Provider = (MasterDataProvider)LibrarySystem.Provider;
    }

    public object Call(string method, params object[] args) =>
        typeof(MasterDataProvider).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(Provider, args);

    /// <summary>Connect(connection, false) from the line after the licence check on.</summary>
    public void ConnectBehindTheCheck()
    {
        using (IDbTransaction tx = SqlHelper.BeginTransaction(Connection, IsolationLevel.Serializable))
        {
            var permission = SqlHelper.CheckPermissions(tx, Hpd.Tables().Concat(Cpm.Tables()));
            Assert.NotEqual(SqlPermission.None, permission);
            typeof(MasterDataProvider).GetProperty(nameof(MasterDataProvider.IsLibraryReadOnly)).SetValue(Provider, permission == SqlPermission.Read);
            Call("TestMasterDataTables", tx);
            if ((bool)Call("TestNoHpdTableCreated", tx))
                Call("CreateHpdTables", tx);
            else if ((int)Call("GetLibraryVersion", tx) is int version && version > MasterDataProviderConstants.LibraryVersion)
                throw new QUADATO.Harness.Core.Library.Exceptions.LibraryProviderGreaterVersionException(version.ToString());
            tx.Commit();
        }
        using (IDbTransaction tx = SqlHelper.BeginTransaction(Connection, IsolationLevel.Serializable)) // not committed, as in Connect
        {
            void Set(string field, object value) => typeof(MasterDataProvider).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Provider, value);
            var storage = new MasterDataStorage(Connection);
            Set("_storage", storage);
            Set("_proxyStorage", new MasterDataProxyStorage(Provider, storage));
            Provider.Processors = new QUADATO.Harness.StdProviders.MasterData.Processors.MasterDataProcessorContainer(Connection, tx, Provider);
            Set("_catProcessor", Activator.CreateInstance(typeof(MasterDataProvider).Assembly.GetType("QUADATO.Harness.StdProviders.MasterData.Processors.MasterDataCategories"),
                QUADATO.Harness.Core.Settings.Settings.Common.CategoryTreeLevels, Provider.Processors, Connection));
        }
        Call("DatabaseCleanup");
        Call("Upgrade");
        Call("PostUpgrade");
    }

    /// <summary>Runs SQL (values as parameters @p0…) on the replacement, as a catalogue tool fills it.</summary>
    public int Sql(string sql, params object[] values)
    {
        using (var con = new System.Data.SqlClient.SqlConnection(SqlHelper.GetSqlConnection(Connection).ConnectionString))
        {
            con.Open();
            var cmd = new System.Data.SqlClient.SqlCommand(sql + ";SELECT CAST(SCOPE_IDENTITY() AS INT)", con);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            var id = cmd.ExecuteScalar();
            return id is int n ? n : 0;
        }
    }

    public object Scalar(string sql, params object[] values)
    {
        using (var con = new System.Data.SqlClient.SqlConnection(SqlHelper.GetSqlConnection(Connection).ConnectionString))
        {
            con.Open();
            var cmd = new System.Data.SqlClient.SqlCommand(sql, con);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd.ExecuteScalar();
        }
    }

    /// <summary>A tblPart row (and its tblVariant row ""); returns the catalogue id.</summary>
    public int Part(string partNr, ProductTopGroups top, ProductGroups group, ProductSubGroups sub, string extraColumns = "", params object[] extra)
    {
        var cols = extraColumns == "" ? new string[0] : extraColumns.Split(',');
        int id = Sql($"INSERT INTO tblPart (producttopgroup, productgroup, productsubgroup, class, partnr, discontinued, createdate, lastchangedate, createuser, lastchangeuser{string.Concat(cols.Select(c => ", " + c))}) VALUES (@p0, @p1, @p2, {(int)PlatformPartType.Unspecified}, @p3, 0, @p4, @p4, 'anna', 'ben'{string.Concat(cols.Select((c, i) => ", @p" + (i + 5)))})",
            new object[] { (short)top, (short)group, (short)sub, partNr, new DateTime(2025, 1, 2, 3, 4, 5) }.Concat(extra).ToArray());
        Sql("INSERT INTO tblVariant (id, variant) VALUES (@p0, '')", id);
        return id;
    }

    public void Dispose()
    {
        _server.Dispose();
        LibrarySystem.Provider = LibrarySystem.ProviderWrite = null;
    }
}

/// <summary>The master-data jobs M2–M12, run behind the licence check on the replacement.</summary>
public class MasterDataJobsTests
{
    private static readonly Cpm Cpm = TableList.Cpm;
    private static readonly Hpd Hpd = TableList.HpdCpm;

    /// <summary>M2: permissions, both table sets made in an empty database, clean-up of orphans, the version check.</summary>
    [Fact]
    public void M2_ConnectBehindTheCheckBuildsTheTablesCleansUpAndChecksTheVersion()
    {
        using (var md = new MasterDataBehindLicence())
        {
            md.ConnectBehindTheCheck();
            Assert.Equal(MasterDataProviderConstants.LibraryVersion, Convert.ToInt32(md.Scalar("SELECT version FROM hpd_dbconfig")));
            Assert.True(md.Provider.IsConnected());
            Assert.False(md.Provider.IsLibraryReadOnly);

            md.Sql("INSERT INTO hpd_part (uname, version, category, bom) VALUES (@p0, 1, @p1, 0)", "0123456789abcdef0123456789abcdef", (int)CategoryType.Connector);
            md.ConnectBehindTheCheck();
            Assert.Equal(0, Convert.ToInt32(md.Scalar("SELECT COUNT(*) FROM hpd_part")));

            md.Sql("UPDATE hpd_dbconfig SET version = @p0", MasterDataProviderConstants.LibraryVersion + 1);
            Assert.Throws<QUADATO.Harness.Core.Library.Exceptions.LibraryProviderGreaterVersionException>(() => md.ConnectBehindTheCheck());
        }
    }

    /// <summary>Function-template rows of a female connector: one pin per designation, then the plug.</summary>
    internal static void Connector(MasterDataBehindLicence md, int id, params string[] pins)
    {
        var rows = pins.Select(p => (FuncDefCategory.Pin, FuncDefGroup.Basic, FuncDefId.ANY_ID, p)).Append((FuncDefCategory.Plug, FuncDefGroup.PhysicalObject, FuncDefId.ConnectorFemale, ""));
        foreach (var ((cat, grp, fd, des), pos) in rows.Select((r, i) => (r, i + 1)))
            md.Sql("INSERT INTO tblFunctionTemplate (id, pos, variant, connectionDesignation, functiondefcategory, functiondefgroup, functiondefid) VALUES (@p0, @p1, '', @p2, @p3, @p4, @p5)", id, (short)pos, des, (short)cat, (short)grp, (short)fd);
    }

    /// <summary>A connector with two pins and a female plug, a wire, a terminal and an accessory list of the connector.</summary>
    internal static void Catalogue(MasterDataBehindLicence md)
    {
        Connector(md, md.Part("CON-1", ProductTopGroups.Electric, ProductGroups.ElecContact, ProductSubGroups.Plug, "erpnr,manufacturer,typenr,width,height,depth,purchaseprice1", "ERP-1", "ACME", "T-1", 10.0, 20.0, 30.0, 1.5m), "1", "2");
        int wire = md.Part("W-1", ProductTopGroups.Electric, ProductGroups.Litze, ProductSubGroups.Und);
        md.Sql("UPDATE tblVariant SET outerdiameter = '2.5 mm', wirecrosssection = '0.5', wirecrosssectionunit = 1 WHERE id = @p0", wire);
        md.Sql("INSERT INTO tblFunctionTemplate (id, pos, variant, connectionDesignation, functiondefcategory, functiondefgroup, functiondefid, terminalNr) VALUES (@p0, 1, '', 'RDBK', @p1, @p2, @p3, '0.5')", wire, (short)FuncDefCategory.WIRING, (short)FuncDefGroup.CONNECTED, (short)FuncDefId.WIRE);
        md.Part("W-2", ProductTopGroups.Electric, ProductGroups.Litze, ProductSubGroups.Und); // no WIRE row: its cross-section is missing
        md.Part("TB-1", ProductTopGroups.Electric, ProductGroups.Gerätetechnik, ProductSubGroups.Untypisiert, "width,height,depth", 5.0, 6.0, 7.0);
        int cable = md.Part("CAB-1", ProductTopGroups.Electric, ProductGroups.Coax_KabelStil, ProductSubGroups.Und, "externalDocument1", "http://docs/cab.pdf");
        md.Sql("UPDATE tblVariant SET outerdiameter = '5 mm' WHERE id = @p0", cable);
        foreach (var (pos, colour) in new[] { (1, "RD"), (2, "BK") })
            md.Sql("INSERT INTO tblFunctionTemplate (id, pos, variant, connectionDesignation, functiondefcategory, functiondefgroup, functiondefid, terminalNr) VALUES (@p0, @p1, '', @p2, @p3, @p4, @p5, '0.35')", cable, (short)pos, colour, (short)FuncDefCategory.WIRING, (short)FuncDefGroup.CONNECTED, (short)FuncDefId.WIRE);
        int list = md.Sql("INSERT INTO tblAccessoryList (name, createdate, lastchangedate, createuser, lastchangeuser) VALUES ('ACC-1', @p0, @p0, 'anna', 'ben')", new DateTime(2025, 1, 2));
        md.Sql("INSERT INTO tblAccessoryListPosition (id, pos, partnr, variant) VALUES (@p0, 1, 'CON-1', '')", list);
    }

    /// <summary>M5: parts found by a query are read again by GUID, each mapped from its rows by its part type.</summary>
    [Fact]
    public void M5_PartsAreReadMappedFromTheirRows()
    {
        using (var md = new MasterDataBehindLicence())
        {
            md.ConnectBehindTheCheck();
            Catalogue(md);
            var query = (QueryManager)md.Provider.Queries;
            query.BeginQuery(new PartQueryExpression());
            var found = query.QueryParts(null).ToList();
            var lists = new GenericPartDict();
            Assert.True(md.Provider.GetParts(new Category("Accessory lists", CategoryType.AccessoryList), lists));
            var parts = found.Concat(lists.Values).ToDictionary(p => p.Name, p => md.Provider.GetPart(p.GuidVer));
            Assert.Equal(new[] { "ACC-1", "CAB-1", "CON-1", "TB-1", "W-1", "W-2" }, parts.Keys.OrderBy(n => n));
            var con = parts["CON-1"];
            Assert.Equal(CategoryType.Connector, con.PartType);
            Assert.Equal(found.Single(p => p.Name == "CON-1").GuidVer, con.GuidVer);
            Assert.Equal("ERP-1", con.Properties[FLEX_PROPERTY.T99RM_ERP_NUMBER].ValueHolder.StrVal);
            Assert.Equal(Gender.Female, (Gender)con.Properties[FLEX_PROPERTY.GENDER].ValueHolder.NumVal);
            Assert.Equal(2, con.Properties[FLEX_PROPERTY.PIN_COUNT].ValueHolder.NumVal);
            Assert.Contains(con.PartNames, n => n.Type == PartnameType.CommercialName && n.Name == "T-1" && n.Company == "ACME");
            Assert.Equal(PartStatus.Released, (PartStatus)con.Properties[FLEX_PROPERTY.PART_STATUS].ValueHolder.NumVal);
            Assert.Equal(1.5, con.Properties[FLEX_PROPERTY.PRICE].ValueHolder.NumVal);
            Assert.False(con.Properties[FLEX_PROPERTY.PRICE].Tag.ContainsKey("InvalidProperty"));
            Assert.Equal("anna", con.Properties[FLEX_PROPERTY.T99RM_CREATED_USER].ValueHolder.StrVal);
            Assert.Equal("ben", con.Properties[FLEX_PROPERTY.T99RM_CHANGED_USER].ValueHolder.StrVal);
            Assert.Equal(new DateTime(2025, 1, 2, 3, 4, 5), con.Properties[FLEX_PROPERTY.T99RM_XCHANGED_DATE].ValueHolder.DateTime);
            var wire = parts["W-1"];
            Assert.Equal(CategoryType.SingleWire, wire.PartType);
            Assert.Equal(0.0025, wire.Properties[FLEX_PROPERTY.PC_DIAMETER].ValueHolder.NumVal, 9);
            Assert.Equal(0.5, wire.Properties[FLEX_PROPERTY.CORE_DIAMETER].ValueHolder.NumVal, 9);
            Assert.Equal(CategoryType.InstallationMaterial, parts["TB-1"].PartType);
            Assert.Equal(CategoryType.ElectricalCoreCable, parts["CAB-1"].PartType);
            Assert.Equal(0.005, parts["CAB-1"].Properties[FLEX_PROPERTY.T99RM_DIAMETER].ValueHolder.NumVal, 9);
            var list = parts["ACC-1"];
            Assert.Equal(CategoryType.AccessoryList, list.PartType);
            Assert.Equal(con.Name, list.Links.Single().PartName);
            Assert.Equal(CategoryType.Connector, (CategoryType)Convert.ToInt32(md.Scalar("SELECT categorytype FROM hpd_mapping WHERE guid = @p0", con.ID)));
        }
    }

    private static PartQueryExpression Query(FLEX_PROPERTY property, Comparation comparation, ValueHolder value)
    {
        var expr = new PartQueryExpression();
        expr.Add(new Term(Operator.And) { new Clause(new Property(property, value), comparation) });
        return expr;
    }

    /// <summary>M3: a part query by name runs as SQL on the catalogue; the part names, categories and tags are searched.</summary>
    [Fact]
    public void M3_PartsAreQueriedAndSearched()
    {
        using (var md = new MasterDataBehindLicence())
        {
            md.ConnectBehindTheCheck();
            Catalogue(md);
            md.Sql("INSERT INTO tblAttribute (id, pos, class, val) VALUES (1, 1, 0, 'sealed')");
            var query = (QueryManager)md.Provider.Queries;
            query.BeginQuery(Query(SystemPropertiesIds.PartType, Comparation.Equal, new ValueHolder((double)CategoryType.SingleWire)));
            Assert.Equal(new[] { "W-1", "W-2" }, query.QueryParts(null).Select(p => p.Name).OrderBy(n => n));
            query.BeginQuery(Query(SystemPropertiesIds.PartType, Comparation.Equal, new ValueHolder((double)CategoryType.Connector)));
            var con = query.QueryParts(null).Single();
            Assert.Equal(new[] { "sealed" }, con.Tags);

            var names = md.Provider.GetAllPartNames();
            Assert.Equal(new[] { "ACC-1", "CAB-1", "CON-1", "TB-1", "W-1", "W-2" }, names.Select(n => n.Name).OrderBy(n => n));
            Assert.Equal(con.ID, names.Single(n => n.Name == "CON-1").GUID);
            Assert.Equal(CategoryType.Connector, md.Provider.GetPartCategories("CON-1", "").Single());
            Assert.Equal(new[] { "sealed" }, md.Provider.GetAllTags());
        }
    }

    /// <summary>M4: the category tree by part type (a level SQL resolves) and part name (a level built from the parts found).</summary>
    [Fact]
    public void M4_CategoryTreeIsBuiltFromTheCatalogue()
    {
        var levels = QUADATO.Harness.Core.Settings.Settings.Common.CategoryTreeLevels.TreeLevels;
        levels.AddRange(new PropDef[] { SystemPropertiesIds.PartType, FLEX_PROPERTY.MANUFACTURER });
        try
        {
            using (var md = new MasterDataBehindLicence())
            {
                md.ConnectBehindTheCheck();
                Catalogue(md);
                md.Part("CON-P", ProductTopGroups.Electric, ProductGroups.ElecContact, ProductSubGroups.Plug, "manufacturer", "PHOENIX");
                var tree = new CategoryList();
                Assert.True(md.Provider.GetCategories(tree, null));
                // per type a category and one below it per manufacturer (none but the connectors' ACME and PHOENIX)
                Assert.Equal(new[] { CategoryType.Connector, CategoryType.SingleWire, CategoryType.InstallationMaterial, CategoryType.ElectricalCoreCable }.SelectMany(t => t == CategoryType.Connector ? new[] { t + ":1:", t + ":2:ACME", t + ":2:PHOENIX" } : new[] { t + ":1:", t + ":2:" }).OrderBy(x => x),
                             tree.Cast<CategoryDynamic>().Select(c => c.Type + ":" + c.TreeLevels.Count + ":" + (c.TreeLevels.Count > 1 ? c.TreeLevels[1] : "")).OrderBy(x => x));
                var acme = (CategoryDynamic)tree.Single(c => c.Path.EndsWith("\\ACME"));
                Assert.Equal(CategoryType.Connector, acme.Type);
                var inAcme = new GenericPartDict();
                Assert.True(md.Provider.GetParts(acme, inAcme));
                Assert.Equal("CON-1", inAcme.Values.Single().Name);
                levels.Add(SystemPropertiesIds.Name); // a level with no stored value for these parts
                Assert.True(md.Provider.GetCategories(new CategoryList(), null));
                var wires = new CategoryList();
                Assert.True(md.Provider.GetCategories(wires, new[] { CategoryType.SingleWire }));
                Assert.All(wires, c => Assert.Equal(CategoryType.SingleWire, c.Type));
            }
        }
        finally { levels.Clear(); }
    }

    /// <summary>M9: a connector's pin list and super-pin info from its function-template rows, a cable's structure from its wire rows, its attached document from its part row, an assembly's composition from its tblAssembly row, read through the provider's storage.</summary>
    [Fact]
    public void M9_PartDataChunksComeFromTheCatalogueRows()
    {
        using (var md = new MasterDataBehindLicence())
        {
            md.ConnectBehindTheCheck();
            Catalogue(md);
            var query = (QueryManager)md.Provider.Queries;
            query.BeginQuery(Query(SystemPropertiesIds.PartType, Comparation.Equal, new ValueHolder((double)CategoryType.Connector)));
            var con = query.QueryParts(null).Single();
            var storage = md.Provider.StorageRead;
            int fid = storage.StorageOpenRead(con.GuidVer);
            var pins = (PinInfoList)FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "pin_list"));
            Assert.Equal(new[] { "1", "2" }, pins.Select(p => p.ConnectionPointDesignations.Single()));
            Assert.All(pins, p => Assert.Equal(FuncDefCategory.Pin, (FuncDefCategory)p.FunctionDefinitionCategory));
            Assert.Equal(new[] { 1, 2 }, pins.Select(p => p.HpdLink));
            Assert.Null(storage.StorageGetDataBuffer(fid, "superpin_info")); // a part with a pin list has no super pin
            Assert.Contains("FT_map", storage.StorageGetAllParts(fid));
            storage.StorageClose(fid);

            Connector(md, md.Part("CON-2", ProductTopGroups.Electric, ProductGroups.ElecContact, ProductSubGroups.Plug), "A", "B", "C");
            query.ReloadQuery();
            fid = storage.StorageOpenRead(query.QueryParts(null).Single(p => p.Name == "CON-2").GuidVer);
            var super = (SuperPinInfo)FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "superpin_info"));
            Assert.Equal(new[] { "A", "B", "C" }, super.Pins.Select(p => p.ConnectionPointDesignations.Single()));
            storage.StorageClose(fid);

            query.BeginQuery(Query(SystemPropertiesIds.PartType, Comparation.Equal, new ValueHolder((double)CategoryType.ElectricalCoreCable)));
            fid = storage.StorageOpenRead(query.QueryParts(null).Single().GuidVer);
            var structure = (CableEntRoot)FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "cable_structure"));
            var wires = structure.Children.OfType<CableEntInsulator>().Single().Children.Cast<CableEntWire>().ToList();
            Assert.Equal(new[] { "RD", "BK" }, wires.Select(w => w.Name));
            Assert.Equal(0.35, wires[0].CoreSize.ValueHolder.NumVal, 9);
            var docs = (AttachedDocInfoList)FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "Attached_Doc"));
            Assert.Equal("http://docs/cab.pdf", docs.Single().Url);
            storage.StorageClose(fid);
            fid = storage.StorageOpenRead(query.QueryParts(null).Single().GuidVer); // read again
            Assert.Equal(2, ((CableEntRoot)FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "cable_structure"))).Children.OfType<CableEntInsulator>().Single().Children.Count);
            storage.StorageClose(fid);

            md.Sql("INSERT INTO tblAssembly (id, pos, variant, count, partnr, parentvariant) SELECT id, 1, '', 2, 'TB-1', '' FROM tblPart WHERE partnr = 'CON-1'");
            query.BeginQuery(new PartQueryExpression());
            fid = storage.StorageOpenRead(con.GuidVer);
            var compositions = (CompositionList)FileManager.DeserializeObject(storage.StorageGetDataBuffer(fid, "compositions"));
            var tb = query.QueryParts(null).Single(p => p.Name == "TB-1");
            Assert.Equal(new[] { tb.ID, tb.ID }, compositions.Single().Parts.Select(a => a.P_GUID)); // count 2 of the terminal block
            storage.StorageClose(fid);
        }
    }

    /// <summary>M6: a part read, changed and written back lands in its catalogue row and property rows, and reads back so.</summary>
    [Fact]
    public void M6_PartIsWrittenBackAndReadAgain()
    {
        using (var md = new MasterDataBehindLicence())
        {
            md.ConnectBehindTheCheck();
            Catalogue(md);
            var query = (QueryManager)md.Provider.Queries;
            query.BeginQuery(Query(SystemPropertiesIds.PartType, Comparation.Equal, new ValueHolder((double)CategoryType.Connector)));
            var con = md.Provider.GetPart(query.QueryParts(null).Single().GuidVer);
            con.Properties[FLEX_PROPERTY.T99RM_ERP_NUMBER] = new Property(FLEX_PROPERTY.T99RM_ERP_NUMBER, new ValueHolder("ERP-2"));
            con.Properties[FLEX_PROPERTY.T99RM_REVISION] = new Property(FLEX_PROPERTY.T99RM_REVISION, new ValueHolder("B"));
            md.Provider.UpdatePart(con);
            Assert.Equal("ERP-2", md.Scalar("SELECT erpnr FROM tblPart WHERE partnr = 'CON-1'"));
            md.Provider.ClearCache();
            var again = md.Provider.GetPart(con.GuidVer);
            Assert.Equal("ERP-2", again.Properties[FLEX_PROPERTY.T99RM_ERP_NUMBER].ValueHolder.StrVal);
            Assert.Equal("B", again.Properties[FLEX_PROPERTY.T99RM_REVISION].ValueHolder.StrVal);
            Assert.Equal(2, again.Properties[FLEX_PROPERTY.PIN_COUNT].ValueHolder.NumVal);

            con.ID = "{21111111-2222-3333-4444-555555555555}";
            con.Variant = "B"; // a new part under the same part number
            md.Provider.RegisterPart(con);
            Assert.Equal(2, Convert.ToInt32(md.Scalar("SELECT COUNT(*) FROM tblVariant WHERE id = (SELECT id FROM tblPart WHERE partnr = 'CON-1')")));
        }
    }

    /// <summary>M7: parts read are validated by their category's rules (here a connector and a cable without the properties their rules require, a wire without its cross-section, a terminal block without rules) and the result is stored in hpd_part.valid.</summary>
    [Fact]
    public void M7_ValidationStateOfAPartRead()
    {
        using (var md = new MasterDataBehindLicence())
        {
            md.ConnectBehindTheCheck();
            Catalogue(md);
            var query = (QueryManager)md.Provider.Queries;
            query.BeginQuery(new PartQueryExpression());
            var parts = query.QueryParts(null).ToDictionary(p => p.Name, p => md.Provider.GetPart(p.GuidVer));
            Assert.Equal(PartValidationState.INVALID, parts["CON-1"].ValidationState);
            Assert.Equal(false, md.Scalar("SELECT valid FROM hpd_part WHERE uname = @p0", parts["CON-1"].ID));
            Assert.Equal(PartValidationState.INVALID, parts["W-2"].ValidationState); // read without its cross-section
            Assert.Equal(PartValidationState.VALID, parts["TB-1"].ValidationState);
            Assert.Equal(true, md.Scalar("SELECT valid FROM hpd_part WHERE uname = @p0", parts["TB-1"].ID));
            Assert.Equal(false, md.Scalar("SELECT valid FROM hpd_part WHERE uname = @p0", parts["CAB-1"].ID)); // no OuterDiaMax in the catalogue
            Assert.False(parts["CAB-1"].Properties[FLEX_PROPERTY.T99RM_DIAMETER].Tag.ContainsKey("InvalidProperty")); // its wires fit in it
        }
    }

    /// <summary>M8: part names, variant names, accessory-list names and ERP numbers are checked against the catalogue.</summary>
    [Fact]
    public void M8_NamesAndErpNumbersAreChecked()
    {
        using (var md = new MasterDataBehindLicence())
        {
            md.ConnectBehindTheCheck();
            Catalogue(md);
            var query = (QueryManager)md.Provider.Queries;
            query.BeginQuery(new PartQueryExpression());
            var parts = query.QueryParts(null).ToDictionary(p => p.Name);
            GenericPart con = parts["CON-1"], wire = parts["W-1"];
            Assert.True(md.Provider.CanUseErp("ERP-1", con));
            Assert.False(md.Provider.CanUseErp("ERP-1", wire));
            Assert.True(md.Provider.CanUseErp("ERP-9", wire));
            Assert.Equal(CanUsePartNameResult.CAN_USE_PART_NAME, md.Provider.CanUsePartName("CON-9", "", wire.GuidVer, CategoryType.SingleWire));
            Assert.Equal(CanUsePartNameResult.CAN_USE_PART_NAME, md.Provider.CanUsePartName("CON-1", "", con.GuidVer, CategoryType.Connector));
            Assert.NotEqual(CanUsePartNameResult.CAN_USE_PART_NAME, md.Provider.CanUsePartName("CON-1", "", wire.GuidVer, CategoryType.SingleWire));
            Assert.False(md.Provider.CanUseNewVariantName("CON-1", "", PartVersion.FromInt(con.Version)));
            Assert.True(md.Provider.CanUseNewVariantName("CON-1", "B", PartVersion.FromInt(con.Version)));
            Assert.Equal(CanUsePartNameResult.Part, md.Provider.CanUsePartName("ACC-1", "", new GUIDVer(Guid.NewGuid().ToString("N"), 1), CategoryType.AccessoryList));
            Assert.Equal(CanUsePartNameResult.Yes, md.Provider.CanUsePartName("ACC-2", "", new GUIDVer(Guid.NewGuid().ToString("N"), 1), CategoryType.AccessoryList));
        }
    }

    /// <summary>M12: currency units and last action from the catalogue options, the part cache, clean-up of parts gone from the catalogue, repair of changed product groups, copy and merge of a part.</summary>
    [Fact]
    public void M12_MaintenanceCachesCopyAndMerge()
    {
        using (var md = new MasterDataBehindLicence())
        {
            md.ConnectBehindTheCheck();
            Catalogue(md);
            Assert.Equal(new[] { "EUR", "USD" }, md.Provider.GetCurrencyUnits().Select(u => u.Name));
            md.Sql("INSERT INTO tblOption (name, value) VALUES ('lastchange', '2025-06-01T10:00:00Z')");
            Assert.Equal(new DateTime(2025, 6, 1, 10, 0, 0, DateTimeKind.Utc).ToFileTimeUtc(), md.Provider.GetLastestAction());

            var query = (QueryManager)md.Provider.Queries;
            query.BeginQuery(new PartQueryExpression());
            var parts = query.QueryParts(null).ToDictionary(p => p.Name);
            md.Sql("UPDATE tblPart SET erpnr = 'ERP-X' WHERE partnr = 'CON-1'"); // the change date stays: the cached part is taken
            string Erp() { query.ReloadQuery(); return query.QueryParts(null).Single(p => p.Name == "CON-1").Properties[FLEX_PROPERTY.T99RM_ERP_NUMBER].ValueHolder.StrVal; }
            Assert.Equal("ERP-1", Erp());
            md.Provider.ClearCache();
            Assert.Equal("ERP-X", Erp());
            var con = md.Provider.GetPart(parts["CON-1"].GuidVer);

            md.Sql("DELETE FROM tblVariant WHERE id = (SELECT id FROM tblPart WHERE partnr = 'W-1')");
            md.Provider.CleanUpDatabase();
            Assert.Equal(0, Convert.ToInt32(md.Scalar("SELECT COUNT(*) FROM hpd_part WHERE uname = @p0", parts["W-1"].ID)));

            md.Sql("UPDATE tblPart SET productgroup = @p0 WHERE partnr = 'TB-1'", (short)ProductGroups.Default);
            md.Provider.RepairAndCompress();
            Assert.Equal(0, Convert.ToInt32(md.Scalar("SELECT COUNT(*) FROM hpd_mapping WHERE guid = @p0", parts["TB-1"].ID)));

            md.Sql("INSERT INTO tblPart (partnr, class) VALUES ('CON-1C', @p0)", (short)PlatformPartType.Unspecified);
            md.Provider.CopyPartInternal(con.GuidVer, new GenericPart(Guid.NewGuid().ToString("N"), 1) { Name = "CON-1C" });
            Assert.Equal((long)ProductGroups.ElecContact, Convert.ToInt64(md.Scalar("SELECT productgroup FROM tblPart WHERE partnr = 'CON-1C'")));

            // the same connector from another library (its chunk in a memory library) merged into the catalogue part
            var other = new GenericPart(Guid.NewGuid().ToString("N"), 1000000) { Name = "CON-1", Category = new CategoryDynamic(CategoryType.Connector) };
            other.Properties[FLEX_PROPERTY.T99RM_REVISION] = new Property(FLEX_PROPERTY.T99RM_REVISION, new ValueHolder("C"));
            var memory = SimpleIoCContainer.GetInstance<QUADATO.Harness.Core.Library.Interfaces.IMemoryLibraryProvider>();
            var source = (QUADATO.Harness.Core.Interfaces.IStorage)memory.StorageRead;
            int w = source.StorageOpenWrite(other.GuidVer);
            source.StorageSaveImmediately(w, "notes", System.Text.Encoding.UTF8.GetBytes("from elsewhere"));
            source.StorageClose(w, true);
            md.Provider.MergePart(con, other, source);
            Assert.Equal(other.ID, md.Scalar("SELECT guid FROM hpd_mapping WHERE cpmpartid = (SELECT id FROM tblPart WHERE partnr = 'CON-1')"));
            var merged = md.Provider.GetHighestVersionPart(other.ID);
            Assert.Equal("C", merged.Properties[FLEX_PROPERTY.T99RM_REVISION].ValueHolder.StrVal);
            int r = md.Provider.StorageRead.StorageOpenRead(merged.GuidVer);
            Assert.Equal("from elsewhere", System.Text.Encoding.UTF8.GetString(md.Provider.StorageRead.StorageGetDataBuffer(r, "notes")));
            md.Provider.StorageRead.StorageClose(r);
        }
    }

    /// <summary>M11: materials and patterns are stored as hpd parts with their chunks (a diffuse bitmap) and read, updated and deleted.</summary>
    [Fact]
    public void M11_MaterialsAndPatterns()
    {
        using (var md = new MasterDataBehindLicence())
        {
            md.ConnectBehindTheCheck();
            var mid = Guid.NewGuid();
            Assert.True(md.Provider.RegisterMaterial(new QUADATO.Harness.Core.Appearance.Material { Id = mid, Version = 1, Name = "Steel", DiffuseMap = new System.Drawing.Bitmap(2, 3) }));
            var m = md.Provider.GetMaterial(mid);
            Assert.Equal("Steel", m.Name);
            Assert.Equal(3, m.DiffuseMap.Height);
            Assert.True(md.Provider.UpdateMaterial(new QUADATO.Harness.Core.Appearance.Material { Id = mid, Version = 2, Name = "Steel 2" }));
            Assert.Equal("Steel 2", md.Provider.GetAllMaterials().Single().Name);
            var pid = Guid.NewGuid();
            Assert.True(md.Provider.RegisterPattern(new QUADATO.Harness.Core.Appearance.Pattern { Id = pid, Version = 1, Name = "Dots" }));
            Assert.Equal("Dots", md.Provider.GetPattern(pid).Name);
            Assert.True(md.Provider.DeleteMaterial(m));
            Assert.Empty(md.Provider.GetAllMaterials());
            Assert.Single(md.Provider.GetAllPatterns());
        }
    }

    /// <summary>M10: reading the import flag of a part without 3D data builds its geometry: the fallback box from the part's width, height and depth, also when its macro cannot be exported (no CAD platform here).</summary>
    [Fact]
    public void M10_GeometryImportFallsBackToTheBoxOfThePart()
    {
        using (var md = new MasterDataBehindLicence())
        {
            md.ConnectBehindTheCheck();
            Catalogue(md);
            md.Sql("UPDATE tblPart SET graphicmacro = 'CON-1.ema' WHERE partnr = 'CON-1'");
            var query = (QueryManager)md.Provider.Queries;
            query.BeginQuery(new PartQueryExpression());
            var storage = (MasterDataProxyStorage)md.Provider.StorageRead;
            var parts = query.QueryParts(null).ToDictionary(p => p.Name);
            foreach (var (name, size) in new[] { ("TB-1", "(0.005, 0.007, 0.006)"), ("CON-1", "(0.01, 0.03, 0.02)") }) // width, depth, height in m
            {
                int fid = storage.StorageOpenRead(parts[name].GuidVer);
                storage.StorageGetDataBuffer(fid, "Imported3DFlag");
                Assert.Equal(GeometryImportStatus.ImportedOnlyFallbackGeometry, storage.GetImportStatus(storage.GetCurrentFid(parts[name].GuidVer)));
                var scene = new QUADATO.Harness.Graphics.Renderables.RenderableList();
                QUADATO.Harness.Graphics.LibPartLoader.LoadEntityGraphics3D(null, null, fid, storage, scene, false, out var _);
                Assert.Equal(size, scene.OfType<QUADATO.Harness.Graphics.Renderables.Lib3D.R3DBox>().Single().Size.ToString());
                storage.StorageClose(fid, false);
            }
        }
    }
}
