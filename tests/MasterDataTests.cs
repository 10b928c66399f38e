using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.Interfaces;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using Xunit;

// Mono's WinForms is not thread-safe: the settings tests of all areas must not show their forms at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MasterDataTests
{
    [Fact]
    public void SettingsExportTheConnectionTypedIntoTheirControls()
    {
        // The control sits on a shown form before it is edited, so its handlers and Enabled state
        // behave as they do in the host. Disposing the form disposes the control with it.
        using (var form = new Form())
        {
            var provider = LibrarySystem.CreateProvider(new Connection("QUADATO.Harness.StdProviders.dll", MasterDataProvider.PluginNameInternal));
            var settings = (MasterDataSettings)provider.GetSystemSettings();
            form.Controls.Add(settings);
            form.Show();
            // Searches nested containers as well. Single fails the test if a name is missing or
            // appears twice.
            Control Find(string name) => settings.Controls.Find(name, true).Single();
            Find("cmbServer").Text = "127.0.0.1,1433";
            Find("txtDb").Text = "parts";
            Find("txtUser").Text = "sa";
            Find("txtPwd").Text = "secret";
            var winAuth = (CheckBox)Find("chWinAuth");
            // Ticking Windows authentication disables the user box. The export below must still
            // carry the typed user name and password.
            winAuth.Checked = true;
            Assert.False(Find("txtUser").Enabled);

            var con = settings.ExportConnection();
            Assert.Equal("LibrarySystem.MasterData.Internal", con.PluginName);
            Assert.Equal("parts@127.0.0.1,1433", con.Description);
            Assert.Equal("parts127.0.0.1,1433", con.FileName);
            Assert.Equal("parts", con.AditionalInfo.GetString(AdditionalInfoKeys.DbName));
            Assert.Equal("127.0.0.1,1433", con.AditionalInfo.GetString(AdditionalInfoKeys.ServerName));
            Assert.Equal("sa", con.AditionalInfo.GetString(AdditionalInfoKeys.UserName));
            Assert.Equal("secret", con.AditionalInfo.GetString(AdditionalInfoKeys.Password));
            Assert.Equal(true, con.AditionalInfo[AdditionalInfoKeys.WinAuthentification]);
        }
    }

    [Fact]
    public void ConnectRefusesWithoutACommercialLicence()
    {
        var provider = (MasterDataProvider)LibrarySystem.CreateProvider(new Connection("QUADATO.Harness.StdProviders.dll", MasterDataProvider.PluginNameInternal));
        var con = new Connection("QUADATO.Harness.StdProviders.dll", MasterDataProvider.PluginNameInternal);
        con.AditionalInfo[AdditionalInfoKeys.ServerName] = "127.0.0.1,1";
        // Connect must fail with the licence exception and leave IsConnected false.
        Assert.Throws<QUADATO.Harness.Core.Library.Exceptions.LibraryProviderNotSupportMasterException>(() => provider.Connect(con, false));
        Assert.False(provider.IsConnected());
    }

    [Fact]
    public void EmptyDatabaseGetsTheCatalogueTablesFromTheEmbeddedScript()
    {
        using (var server = new SqlServerFixture())
        {
            // Pooling is off, so closing the connection releases it at the server before the
            // fixture is disposed.
            using (var con = new System.Data.SqlClient.SqlConnection($"Data Source=127.0.0.1,{server.Port};Initial Catalog=md;User ID=sa;Password=x;Pooling=false"))
            {
                con.Open();
                var tx = con.BeginTransaction();
                // Both checks go through the open transaction, so they see the tables created
                // inside it before commit.
                Assert.False(SqlHelper.TableExists(tx, TableList.Cpm.Tables().Select(t => t.TableName)));
                TableList.Cpm.CreateCpmTables(tx);
                Assert.True(SqlHelper.TableExists(tx, TableList.Cpm.Tables().Select(t => t.TableName)));
                var options = new Select(Cpm.Option.Name, Cpm.Option.Value) { From = Cpm.Option.TableName }.GetRecords(tx).ToDictionary(r => (string)r[Cpm.Option.Name], r => (string)r[Cpm.Option.Value]);
                Assert.Equal(Cpm.MasterDataSignature, options["type"]);
                Assert.Equal("137", options["build"]);
                new Insert(Cpm.Part.TableName, new SqlData { { Cpm.Part.PartNumber, "P-1" }, { Cpm.Part.ProductTopGroup, (short)ProductTopGroups.Electric } }).Execute(tx);
                // The part table has just been created, so its identity starts at 1 and the first
                // insert returns 1.
                Assert.Equal(1, SqlHelper.GetLastInsertedId(tx));
                tx.Commit();
            }
        }
    }

    [Theory]
    [InlineData(ProductTopGroups.Electric, ProductGroups.ElecContact, ProductSubGroups.Plug, PlatformPartType.Unspecified, CategoryType.Connector)]
    [InlineData(ProductTopGroups.Electric, ProductGroups.Litze, ProductSubGroups.Und, PlatformPartType.Unspecified, CategoryType.SingleWire)]
    [InlineData(ProductTopGroups.Electric, ProductGroups.Coax_KabelStil, ProductSubGroups.RibonCable, PlatformPartType.Unspecified, CategoryType.FlatRibbonCable)]
    public void MappingListFindsTheCategoryOfAProductGroup(ProductTopGroups top, ProductGroups group, ProductSubGroups sub, PlatformPartType cls, CategoryType expected)
    {
        var found = MasterDataMappingList.Instance.Mappings.GetByPartType(new MasterDataPartType(top, group, sub, cls));
        Assert.Equal(expected, found.First().CategoryType);
        var service = (IGetMeMasterDataMapping)SimpleIoCContainer.GetInstance(typeof(IGetMeMasterDataMapping), "pleaseMapMe");
        // The IoC service takes group, sub and top in a different order from MasterDataPartType.
        // Both lookups must give the same category.
        Assert.Equal(expected, service.MapMePlease(group, sub, top, cls));
        // The same product groups with the Harness platform type match no mapping at all.
        Assert.Empty(MasterDataMappingList.Instance.Mappings.GetByPartType(new MasterDataPartType(top, group, sub, PlatformPartType.Harness)));
    }

    /// <summary>
    /// The field has the same name as its type, so Cpm.Part, Cpm.Option and the rest read the
    /// columns of TableList.Cpm throughout the class.
    /// </summary>
    private static readonly Cpm Cpm = TableList.Cpm;

    /// <summary>
    /// Builds a complete part row in which every flex property holds its own name in lower case, so
    /// SEAL holds "seal". The extra pairs are applied afterwards.
    /// </summary>
    private static MasterDataProcessorDict Row(params (DataKey key, object value)[] extra)
    {
        var created = new DateTime(2024, 5, 6, 7, 8, 9);
        var dict = new MasterDataProcessorDict
        {
            { Cpm.Part.PartNumber, "P-100" }, { Cpm.Part.Note, "en-US@Plug housing;de-DE@Steckergehäuse" }, { Cpm.Part.ErpNumber, "ERP-7" },
            { Cpm.Part.CreatedDate, created }, { Cpm.Part.CreatedUser, "anna" }, { Cpm.Part.LastChangeDate, created.AddDays(1) }, { Cpm.Part.LastChangeUser, "ben" },
            { Cpm.Part.TypeNr, "T-1" }, { Cpm.Part.Manufacturer, "ACME" }, { Cpm.Part.Discontinued, true },
            { Cpm.Part.PackagingQuantity, 50.0 }, { Cpm.Part.Weight, 0.25 }, { Cpm.Part.PurchasePrice1, 1.5m },
            { new MetaDataKey(MetaKey.Options), new Dictionary<string, object> { { "currency1", "EUR" } } },
            { new MetaDataKey(MetaKey.FreeProperties), new List<SqlData>() },
            { new MetaDataKey(MetaKey.FunctionTemplates), new List<SqlData>() },
        };
        foreach (var fp in new[] { FLEX_PROPERTY.T99RM_REVISION, FLEX_PROPERTY.PART_STATUS, FLEX_PROPERTY.T99RM_CLASS, FLEX_PROPERTY.MANUFACTURER, FLEX_PROPERTY.CUSTOM_MANUFACTURER_NAME,
                                   FLEX_PROPERTY.ORDER_NUMBERX, FLEX_PROPERTY.ORDER_NUMBER, FLEX_PROPERTY.ARTICLE_NUMBER, FLEX_PROPERTY.PLATING, FLEX_PROPERTY.FUNCTION_TYPE,
                                   FLEX_PROPERTY.MATERIAL_CODE, FLEX_PROPERTY.SPECIFICATION, FLEX_PROPERTY.SEAL })
            dict.Add(new PropertyKey(fp), new ValueHolder(fp.ToString().ToLowerInvariant()));
        // Assigned by index, so an extra key that is already in the base row replaces that entry
        // instead of being added twice.
        foreach (var (key, value) in extra)
            dict[key] = value;
        return dict;
    }

    private static SqlData FunctionRow(FuncDefCategory category, FuncDefGroup group, FuncDefId id, short pos, string designation)
    {
        return new SqlData
        {
            { Cpm.FunctionTemplate.Position, pos }, { Cpm.FunctionTemplate.FunctionDefCategory, (short)category },
            { Cpm.FunctionTemplate.FunctionDefGroup, (short)group }, { Cpm.FunctionTemplate.FunctionDefId, (short)id },
            { Cpm.FunctionTemplate.ConnectionDesignation, designation },
        };
    }

    [Fact]
    public void ConnectorRowMapsToAPartAndBack()
    {
        var functions = new List<SqlData>
        {
            FunctionRow(FuncDefCategory.Pin, FuncDefGroup.Basic, FuncDefId.ANY_ID, 1, "1"),
            FunctionRow(FuncDefCategory.Pin, FuncDefGroup.Basic, FuncDefId.ANY_ID, 2, "2"),
            FunctionRow(FuncDefCategory.Plug, FuncDefGroup.PhysicalObject, FuncDefId.ConnectorFemale, 3, ""),
        };
        // With currency1 EUR, currency2 USD and factor 1.2, a price of 1.5 in USD is written back
        // in the first currency as 1.5 / 1.2 = 1.25.
        var row = Row((new MetaDataKey(MetaKey.FunctionTemplates), functions),
                      (new MetaDataKey(MetaKey.Options), new Dictionary<string, object> { { "currency1", "EUR" }, { "currency2", "USD" }, { "currencyfactor", 1.2 } }));
        var mapping = MasterDataMappingList.Instance.Mappings.GetByPartType(new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.ElecContact, ProductSubGroups.Plug)).First().Mapping;
        var part = new GenericPart("{11111111-2222-3333-4444-555555555555}", 1);

        // The two Pin rows give PIN_COUNT 2 and the female plug row gives Gender.Female.
        // Discontinued true gives PartStatus.Obsolete, and the en-US note entry becomes the
        // description.
        Assert.True(mapping.Map(row, part));
        Assert.Equal("P-100", part.PartNames[0].Name);
        Assert.Contains(part.PartNames, n => n.Type == PartnameType.CommercialName && n.Name == "T-1" && n.Company == "ACME");
        Assert.Equal("Plug housing", part.Properties[FLEX_PROPERTY.T99RM_DESCRIPTION].ValueHolder.StrVal);
        Assert.Equal(PartStatus.Obsolete, (PartStatus)part.Properties[FLEX_PROPERTY.PART_STATUS].ValueHolder.NumVal);
        Assert.Equal(Gender.Female, (Gender)part.Properties[FLEX_PROPERTY.GENDER].ValueHolder.NumVal);
        Assert.Equal(2, part.Properties[FLEX_PROPERTY.PIN_COUNT].ValueHolder.NumVal);
        Assert.Equal(0.25, part.Properties[FLEX_PROPERTY.T99RM_WEIGHTG].ValueHolder.NumVal, 6);

        // The stored note goes into the write-back target as well. Its entries may come back in
        // another order, so they are compared sorted.
        var back = new MasterDataProcessorDict { { new MetaDataKey(MetaKey.FunctionTemplates), functions }, { Cpm.Part.Note, row[Cpm.Part.Note] } };
        Assert.True(mapping.RevMap(part, back));
        foreach (var key in new DataKey[] { Cpm.Part.PartNumber, Cpm.Part.ErpNumber, Cpm.Part.TypeNr, Cpm.Part.Manufacturer, Cpm.Part.Discontinued,
                                            Cpm.Part.PackagingQuantity, Cpm.Part.CreatedUser, Cpm.Part.LastChangeUser })
            Assert.Equal(row[key], back[key]);
        Assert.Equal(((string)row[Cpm.Part.Note]).Split(';').OrderBy(t => t), ((string)back[Cpm.Part.Note]).Split(';').OrderBy(t => t));
        Assert.Equal("seal", ((ValueHolder)back[new PropertyKey(FLEX_PROPERTY.SEAL)]).StrVal);

        part.Properties[FLEX_PROPERTY.PRICE].Unit = "USD"; // a price in the second currency is written back in the first
        // Runs twice to show that the conversion leaves the part untouched: each pass gives 1.25,
        // and the part's price is still 1.5 afterwards.
        for (int i = 0; i < 2; i++)
        {
            back = new MasterDataProcessorDict { { new MetaDataKey(MetaKey.FunctionTemplates), functions } };
            Assert.True(mapping.RevMap(part, back));
            Assert.Equal(1.25m, back[Cpm.Part.PurchasePrice1]);
        }
        Assert.Equal(1.5, part.Properties[FLEX_PROPERTY.PRICE].ValueHolder.NumVal);
    }

    [Fact]
    public void WireRowMapsToAPartAndBack()
    {
        var wire = FunctionRow(FuncDefCategory.WIRING, FuncDefGroup.CONNECTED, FuncDefId.WIRE, 1, "RDBK");
        wire[Cpm.FunctionTemplate.TerminalNumber] = "0.5";
        var row = Row((new MetaDataKey(MetaKey.FunctionTemplates), new List<SqlData> { wire }),
                      (Cpm.Variant.OuterDiameter, "2.5 mm"), (Cpm.Variant.WireCrossSection, "0.5"), (Cpm.Variant.WireCrossSectionUnit, (short)1),
                      (Cpm.Variant.BendingRadius, "5"), (Cpm.Variant.Voltage, "60"), (Cpm.Variant.CableWeight, "12"));
        // These extra electrical properties only carry placeholder text, and mapping must still
        // succeed with them present.
        foreach (var fp in new[] { FLEX_PROPERTY.INNER_COLOR, FLEX_PROPERTY.RESISTANCE_PER_UNIT_LENGTH, FLEX_PROPERTY.INIT_PO, FLEX_PROPERTY.INDUKCNOST, FLEX_PROPERTY.KAPACITA, FLEX_PROPERTY.L_DIN, FLEX_PROPERTY.HALOGEN_OFF })
            row.Add(new PropertyKey(fp), new ValueHolder("x"));
        var mapping = MasterDataMappingList.Instance.Mappings.GetByPartType(new MasterDataPartType(ProductTopGroups.Electric, ProductGroups.Litze, ProductSubGroups.Und)).First().Mapping;
        var part = new GenericPart("{21111111-2222-3333-4444-555555555555}", 1);

        Assert.True(mapping.Map(row, part));
        // The outer diameter "2.5 mm" is stored in metres: 2.5 / 1000 = 0.0025.
        Assert.Equal(0.0025, part.Properties[FLEX_PROPERTY.PC_DIAMETER].ValueHolder.NumVal, 9);
        Assert.Equal(0.5, part.Properties[FLEX_PROPERTY.CORE_DIAMETER].ValueHolder.NumVal, 6);

        // The expected colour value is above int.MaxValue, so it is cast unchecked and both sides
        // are compared as int.
        Assert.Equal(unchecked((int)0xFFFF0000), (int)part.Properties[FLEX_PROPERTY.COLOR].ValueHolder.NumVal);

        var back = new MasterDataProcessorDict();
        Assert.True(mapping.RevMap(part, back));
        // Even when written back into an empty target, the part number and the raw outer diameter
        // text are recreated.
        Assert.Equal("P-100", back[Cpm.Part.PartNumber]);
        Assert.Equal("2.5 mm", back[Cpm.Variant.OuterDiameter]);
        var saved = (List<SqlData>)back[new MetaDataKey(MetaKey.FunctionTemplates)];
        // The terminal number comes back with its unit appended, so "0.5" becomes "0.5 mm2".
        Assert.Contains(saved, r => "0.5 mm2".Equals(r[Cpm.FunctionTemplate.TerminalNumber]));
        Assert.Contains(saved, r => "RDBK".Equals(r[Cpm.FunctionTemplate.ConnectionDesignation]));
    }
}
