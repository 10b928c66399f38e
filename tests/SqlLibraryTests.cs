using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using Xunit;

/// <summary>The SQL Server library: its settings control and the T-SQL its builders write.</summary>
public class SqlLibraryTests
{
    private static readonly Hpd Hpd = TableList.HpdSql;

    /// <summary>S1: the host gets the control from the provider it loaded, fills it from a Connection, the user edits it, the host exports it.</summary>
    [Fact]
    public void SettingsControlLoadsAndExportsAConnection()
    {
        var provider = LibrarySystem.CreateProvider(new Connection("QUADATO.Harness.StdProviders.dll", "STDProvider.Mssql.Internal"));
        var settings = (UserControl)provider.GetSystemSettings();
        var cn = new Connection("QUADATO.Harness.StdProviders.dll", "STDProvider.Mssql.Internal");
        cn.AditionalInfo[AdditionalInfoKeys.ServerName] = "127.0.0.1,14330";
        cn.AditionalInfo[AdditionalInfoKeys.DbName] = "parts";
        cn.AditionalInfo[AdditionalInfoKeys.UserName] = "sa";
        cn.AditionalInfo[AdditionalInfoKeys.Password] = "secret";
        cn.AditionalInfo[AdditionalInfoKeys.WinAuthentification] = false;
        using (var form = new Form())
        {
            form.Controls.Add(settings);
            form.Show();
            ((ILibrarySystemSettings)settings).LoadFromConnection(cn);
            Control C(string name) => settings.Controls.Find(name, true).Single();
            Assert.Equal("parts", C("txtDb").Text);
            Assert.Equal("secret", C("txtPwd").Text);
            Assert.True(C("txtUser").Enabled);

            C("txtDb").Text = "parts2";
            ((CheckBox)C("chWinAuth")).Checked = true;
            Assert.False(C("txtUser").Enabled);
            var exported = ((ILibrarySystemSettings)settings).ExportConnection();
            Assert.Equal("STDProvider.Mssql.Internal", exported.PluginName);
            Assert.Equal("parts2", exported.AditionalInfo[AdditionalInfoKeys.DbName]);
            Assert.Equal("127.0.0.1,14330", exported.AditionalInfo[AdditionalInfoKeys.ServerName]);
            Assert.Equal("sa", exported.AditionalInfo[AdditionalInfoKeys.UserName]);
            Assert.Equal(true, exported.AditionalInfo[AdditionalInfoKeys.WinAuthentification]);
            Assert.Equal("parts2@127.0.0.1,14330", exported.Description);

            var msg = new StringBuilder();
            Assert.True(((ILibrarySystemSettings)settings).ValidateData(msg));
            C("cmbServer").Text = " ";
            Assert.False(((ILibrarySystemSettings)settings).ValidateData(msg));
            Assert.Contains("Server", msg.ToString());
        }
    }

    /// <summary>Runs the library's ExpressionDecomposer with the SQL Server builders, as SqlQueryNew does.</summary>
    private static (string sql, Expression rest) Split(params Clause[] clauses)
    {
        var asm = typeof(Select).Assembly;
        var providerType = asm.GetType("QUADATO.Harness.StdProviders.SQL.QueryBuilders.SqlServerQueryBuilderProvider");
        var builders = providerType.BaseType.GetProperty("Instance").GetValue(null);
        var decomposer = Activator.CreateInstance(asm.GetType("QUADATO.Harness.StdProviders.SqlCommon.Queries.ExpressionDecomposer"),
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { builders }, null);
        var expr = new PartQueryExpression();
        var term = new Term(Operator.And);
        foreach (var c in clauses)
            term.Add(c);
        expr.Add(term);
        var args = new object[] { expr, QueryType.Part, new Select { From = Hpd.Part.TableName } };
        var rest = (Expression)decomposer.GetType().GetMethod("SplitExpression").Invoke(decomposer, args);
        return (args[2].ToString(), rest);
    }

    private static Clause Clause(PropDef pd, Comparation comp, string value) => new Clause(new Property(pd, new ValueHolder(value)), comp);

    [Fact]
    public void PartNameCategoryAndTagClausesBecomeJoinsAndConditions()
    {
        var (sql, rest) = Split(
            Clause(PropDefArray.Instance[FLEX_PROPERTY.PartName], Comparation.LIKE_CASE_SENS, "M6x20"),
            Clause(PropDefArray.Instance[FLEX_PROPERTY.CategoryName], Comparation.LIKE_PATTERN, "Bolts"),
            Clause(PropDefArray.Instance[FLEX_PROPERTY.Tag], Comparation.NOT_LIKE, "old"));
        Assert.Equal("SELECT * FROM [part] JOIN [partname] ON ([partname].[id_part] = [part].[id]) JOIN [category] ON ([category].[id] = [part].[category])"
            + " JOIN [parttag] ON ([part].[id] = [parttag].[id_part])"
            + " WHERE ((([partname].[partname] = N'M6x20' COLLATE Latin1_General_CS_AS) AND ([category].[path] LIKE N'%Bolts%')) AND ([parttag].[tag] <> N'old'))", sql);
        Assert.Empty(rest);
    }

    [Fact]
    public void GeneralPropertyClauseJoinsPropvalAndMatchesTheDefinition()
    {
        var length = new PropDef(UNIT_CLASS.LENGTH, "length", PROP_TYPE.DOUBLE);
        var (sql, _) = Split(new Clause(new Property(length, new ValueHolder(12.5)), Comparation.GREATER));
        Assert.Equal("SELECT * FROM [part] JOIN [propval] ON ([propval].[id_part] = [part].[id]) JOIN [property] ON ([property].[id] = [propval].[id_prop])"
            + " WHERE (((([property].[name] = N'length') AND ([property].[unitclass] = 1)) AND ([property].[proptype] = 1)) AND ([propval].[numval1] > 12.500001))", sql);
    }

    [Fact]
    public void ClausesWithoutSqlFormStayForTheInMemoryFilter()
    {
        var partName = Clause(PropDefArray.Instance[FLEX_PROPERTY.PartName], Comparation.LESS, "M6");
        var (sql, rest) = Split(partName);
        Assert.Equal("SELECT * FROM [part]", sql);
        Assert.Same(partName, rest.Single().Single());
    }

    [Fact]
    public void StatementBuildersWriteTSql()
    {
        var select = new Select(Hpd.Part.Guid, Hpd.Part.Version)
        {
            From = Hpd.Part.TableName,
            Top = 1,
            Join = new Join(Hpd.PartName.TableName, Hpd.PartName.IdPart, Hpd.Part.Id),
            Where = Hpd.PartName.Name == "M6" & Hpd.Part.Version >= 1000000 & Hpd.Link.PartName == Hpd.PartName.Name,
        };
        Assert.Equal("SELECT TOP 1 [part].[uname],[part].[version] FROM [part] JOIN [partname] ON ([partname].[id_part] = [part].[id])"
            + " WHERE ((([partname].[partname] = N'M6') AND ([part].[version] >= 1000000)) AND ([link].[partname] = [partname].[partname]))", select.ToString());
        Assert.Equal("SELECT [part].[uname] FROM [part] ORDER BY [part].[version] DESC",
            new Select(Hpd.Part.Guid) { From = Hpd.Part.TableName, OrderBy = new OrderBy(Hpd.Part.Version, OrderByType.Descending) }.ToString());
        Assert.Equal("SELECT COUNT(DISTINCT [part].[uname]) FROM [part]", new Select(SqlFunction.Count(Hpd.Part.Guid, true)) { From = Hpd.Part.TableName }.ToString());

        var data = new SqlData { { Hpd.Data.IdPart, 7 }, { Hpd.Data.Name, "it's" } };
        Assert.Equal("INSERT INTO [data] ([id_part],[name])VALUES(7,N'it''s')", new Insert(Hpd.Data.TableName, data).ToString());
        Assert.Equal("UPDATE [category] SET [type]=6 WHERE ([category].[path] = N'A')",
            new Update(Hpd.Category.TableName, new SqlData { { Hpd.Category.Type, QUADATO.Harness.Core.LibEntities.CategoryType.Closure } }) { Where = Hpd.Category.Path == "A" }.ToString());
        Assert.Equal("DELETE TOP (1)  FROM [parttag] WHERE (([parttag].[id_part] IN (1,2)) AND ([parttag].[tag] IS  NULL))",
            new Delete(Hpd.PartTag.TableName) { Top = 1, Where = SqlExpr.In(Hpd.PartTag.IdPart, new object[] { 1, 2 }) & Hpd.PartTag.Tag.IsNull() }.ToString());

        TableColumnKeyNullTest(Hpd.Part.Id, null);
    }

    /// <summary>A key compared with the null literal is still a null test.</summary>
    private static void TableColumnKeyNullTest(QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys.TableColumnKey key, QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys.TableColumnKey none)
    {
        Assert.True(key != null);
        Assert.True(none == null);
    }
}
