/*
 * Runs the SQL Server data layer against a live database, with every test building its own
 * SqlDataLayer and calling NewLayer to apply the Schema script first. The tests share one
 * database, so each takes a fresh GUID as the item name and counts only rows with that name, which
 * keeps rows from other tests and runs out of the totals. Items reach stored procedures through
 * their Fields dictionary, and the results come back through typed readers, raw queries,
 * transactions and the result cache. The later tests drive the module Bootstrapper and read and
 * write per-module configuration through a BaseConfig subclass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;
using ZentaRia.Data;
using ZentaRia.Data.Configuration;
using ZentaRia.Data.ModuleManager;
using ZentaRia.Data.MsSql;

namespace ZentaRia.Tests
{
    /// <summary>The data layer of 003_ZentaRiaData on the SQL Server stand-in that test.sh starts.</summary>
    public class DataLayerTests
    {
        /// <summary>
        /// The OBJECT_ID check and CREATE OR ALTER let this script run before every test without
        /// failing on objects that already exist. items_List returns two result sets, the matching
        /// rows ordered by id and then their count, so GetDataSet sees two tables. Each
        /// single-column procedure selects by id, so an unknown id such as -1 yields no row at all.
        /// </summary>
        private const string Schema = @"
IF OBJECT_ID(N'dbo.items', N'U') IS NULL
CREATE TABLE dbo.items (id INT IDENTITY(1,1) PRIMARY KEY, name NVARCHAR(50), flag BIT, ratio FLOAT, item_guid UNIQUEIDENTIFIER, stamp DATETIME, kind INT);
GO
CREATE OR ALTER PROCEDURE dbo.items_Save @name NVARCHAR(50), @flag BIT, @ratio FLOAT, @item_guid UNIQUEIDENTIFIER, @stamp DATETIME, @kind INT
AS
BEGIN
	DECLARE @id INT;
	INSERT INTO dbo.items (name, flag, ratio, item_guid, stamp, kind) VALUES (@name, @flag, @ratio, @item_guid, @stamp, @kind);
	SET @id = SCOPE_IDENTITY();
	SELECT @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.items_List @name NVARCHAR(50)
AS
BEGIN
	SELECT id, name, flag, ratio, item_guid, stamp, kind FROM dbo.items WHERE name = @name ORDER BY id;
	SELECT COUNT(*) FROM dbo.items WHERE name = @name;
END
GO
CREATE OR ALTER PROCEDURE dbo.items_Flag @id INT AS BEGIN SELECT flag FROM dbo.items WHERE id = @id; END
GO
CREATE OR ALTER PROCEDURE dbo.items_Guid @id INT AS BEGIN SELECT item_guid FROM dbo.items WHERE id = @id; END
GO
CREATE OR ALTER PROCEDURE dbo.items_Stamp @id INT AS BEGIN SELECT stamp FROM dbo.items WHERE id = @id; END
GO
CREATE OR ALTER PROCEDURE dbo.items_Ratio @id INT AS BEGIN SELECT ratio FROM dbo.items WHERE id = @id; END
GO
CREATE OR ALTER PROCEDURE dbo.items_Kind @id INT AS BEGIN SELECT kind FROM dbo.items WHERE id = @id; END
";

        /// <summary>
        /// Stored as its int value in the kind column, and read back through GetIntEnum with a
        /// default for the no-row case.
        /// </summary>
        public enum Kind { None = 0, Small = 1, Large = 2 }

        /// <summary>
        /// The smallest IBaseObject the layer accepts, whose Fields keys are meant to line up with
        /// the procedure's parameter names.
        /// </summary>
        private class Item : IBaseObject
        {
            public Dictionary<string, object> Fields { get; set; }
        }

        /// <summary>
        /// The schema script runs on every call, so a test does not depend on which test ran first.
        /// </summary>
        private static SqlDataLayer NewLayer()
        {
            var layer = new SqlDataLayer();
            layer.RunDBScript(Schema);
            return layer;
        }

        /// <summary>
        /// Holds a value for every items_Save parameter plus "unused", which has no parameter, and
        /// the tests expect the save to succeed anyway. Kind is stored as its int, 2 for Large.
        /// </summary>
        private static Item NewItem(string name)
        {
            return new Item
            {
                Fields = new Dictionary<string, object>
                {
                    { "name", name }, { "flag", true }, { "ratio", 2.5 }, { "item_guid", Guid.NewGuid() },
                    { "stamp", new DateTime(2026, 12, 13, 10, 30, 0) }, { "kind", (int)Kind.Large }, { "unused", 1 }
                }
            };
        }

        [Fact]
        public void ProceduresAndQueriesRunWithTheirParameters()
        {
            var layer = NewLayer();
            var name = Guid.NewGuid().ToString("N");
            var item = NewItem(name);
            // items_Save ends with SELECT @id, so GetValue returns the new identity as an object,
            // which is then converted to int.
            var id = Convert.ToInt32(layer.GetValue("items_Save", item));
            // A second save under the same name gives items_List two rows to return.
            layer.Execute("items_Save", NewItem(name));

            // Table 0 holds the two rows and table 1 holds the single count, which is 2.
            var set = layer.GetDataSet("items_List", name);
            Assert.Equal(2, set.Tables.Count);
            Assert.Equal(2, set.Tables[0].Rows.Count);
            Assert.Equal(2, set.Tables[1].Rows[0][0]);
            // GetRow and GetTable read the first result set. Because items_List orders by id, the
            // first row is the first save, so its id and GUID match.
            var row = layer.GetRow("items_List", name);
            Assert.Equal(id, row["id"]);
            Assert.Equal(item.Fields["item_guid"], row["item_guid"]);
            Assert.Equal(2, layer.GetTable("items_List", name).Rows.Count);

            Assert.True(layer.GetBool("items_Flag", id));
            Assert.Equal(item.Fields["item_guid"], layer.GetGuid("items_Guid", id));
            Assert.Equal(new DateTime(2026, 12, 13, 10, 30, 0), layer.GetDateTime("items_Stamp", id));
            // The FLOAT 2.5 is read as a float, and 2.5 is exact in single precision, so the
            // equality holds.
            Assert.Equal(2.5f, layer.GetSingle("items_Ratio", id));
            Assert.Equal(2, layer.GetInt32("items_Kind", id));
            // The stored 2 maps to Kind.Large. For id -1 no row comes back, so GetIntEnum returns
            // the given default Small and GetBool returns null.
            Assert.Equal(Kind.Large, layer.GetIntEnum("items_Kind", Kind.None, id));
            Assert.Equal(Kind.Small, layer.GetIntEnum("items_Kind", Kind.Small, -1));
            Assert.Null(layer.GetBool("items_Flag", -1));
            // items_Flag declares one parameter, and passing two values is expected to throw
            // instead of ignoring the extra one.
            Assert.Throws<ArgumentOutOfRangeException>(() => layer.GetValue("items_Flag", 1, 2));

            // With false, RunQuery returns the affected row count. The values bind in the order
            // the parameters appear, so 1 goes to @kind and id goes to @id. With true, it returns
            // the single selected value.
            Assert.Equal(1, layer.RunQuery("UPDATE items SET kind = @kind WHERE id = @id", false, 1, id));
            Assert.Equal(1L, Convert.ToInt64(layer.RunQuery("SELECT kind FROM items WHERE id = @id", true, id)));
            // The condition id > @id excludes the first save, so only the second row is left.
            var query = layer.GetDataSetFromQuery("SELECT id, name FROM items WHERE name = @name AND id > @id", name, id);
            Assert.Single(query.Tables[0].Rows);
            // The inserted row gets a newer identity, and @@IDENTITY returns it, so it is larger
            // than the first id.
            Assert.True(Convert.ToInt32(layer.RunQuery("INSERT INTO items (name) VALUES (@name); SELECT @@IDENTITY", true, name)) > id);
            // A bad column surfaces as the provider's SqlException and is not swallowed.
            Assert.Throws<System.Data.SqlClient.SqlException>(() => layer.RunQuery("SELECT nothing_here FROM items", true));
        }

        [Fact]
        public void TransactionsCommitOrRollBack()
        {
            var layer = NewLayer();
            var name = Guid.NewGuid().ToString("N");
            // Inside the transaction, its own reads see the uncommitted row. After Rollback the
            // plain layer sees none. After Commit, Stat is Closed and the row stays.
            using (var transaction = new SqlDataTransaction(layer))
            {
                transaction.Execute("items_Save", NewItem(name));
                Assert.Equal(1, transaction.GetTable("items_List", name).Rows.Count);
                transaction.Rollback();
            }
            Assert.Equal(0, layer.GetTable("items_List", name).Rows.Count);
            using (var transaction = new SqlDataTransaction(layer))
            {
                transaction.Execute("items_Save", NewItem(name));
                transaction.Commit();
                Assert.Equal(SqlDataTransaction.TransactionStat.Closed, transaction.Stat);
            }
            Assert.Equal(1, layer.GetTable("items_List", name).Rows.Count);
        }

        [Fact]
        public void DataCacheAnswersFromTheCacheWithinItsLifetime()
        {
            var layer = NewLayer();
            var name = Guid.NewGuid().ToString("N");
            layer.Execute("items_Save", NewItem(name));
            // Once the first read is cached, the second GetTable still shows one row while the
            // layer itself already returns two.
            var cache = new DataCache(layer, 5);
            Assert.Single(cache.GetTable("items_List", name).Rows);
            layer.Execute("items_Save", NewItem(name));
            Assert.Single(cache.GetTable("items_List", name).Rows);
            Assert.Equal(2, layer.GetTable("items_List", name).Rows.Count);

            // With lifetime 0 the cache is expected to write its result to this folder. The test
            // finds the one new file by comparing the listings before and after.
            var folder = "/tmp/zentaria/uploads";
            var before = Directory.GetFiles(folder);
            name = Guid.NewGuid().ToString("N");
            layer.Execute("items_Save", NewItem(name));
            Assert.Single(new DataCache(layer, 0).GetTable("items_List", name).Rows);
            var written = Directory.GetFiles(folder).Except(before).Single();
            Assert.Contains(name, File.ReadAllText(written));
            var reloaded = new DataSet();
            reloaded.ReadXml(written);
            // ReadXml restores id as int rather than string, so the written file has to carry
            // column types along with the data.
            Assert.Equal(typeof(int), reloaded.Tables[0].Columns["id"].DataType);
        }

        /// <summary>
        /// Maps each module name to its version string in the MODULES table.
        /// </summary>
        private static Dictionary<string, string> Modules(SqlDataLayer layer)
        {
            return layer.GetDataSetFromQuery("SELECT NAME, VERSION FROM MODULES").Tables[0].Rows.Cast<DataRow>()
                .ToDictionary(r => (string)r["NAME"], r => (string)r["VERSION"]);
        }

        [Fact]
        public void BootstrapperInstallsAndUpgradesModules()
        {
            // A second Run must leave versions and MODIFIED stamps unchanged. After the version is
            // set back to "1.0" and MOD_CONFIGURATION is dropped, the next Run is expected to
            // upgrade ModuleManager to "2.3.14" and recreate the table, which the working
            // procedure call then shows.
            var layer = new SqlDataLayer();
            new Bootstrapper().Run();
            var modules = Modules(layer);
            Assert.Equal("2.3.14", modules["ModuleManager"]);
            Assert.Equal("1.2.0", modules["ZentaRia.Security"]);
            var modified = layer.GetDataSetFromQuery("SELECT MODIFIED FROM MODULES").Tables[0].Rows.Cast<DataRow>().Select(r => r[0]).ToList();

            new Bootstrapper().Run();
            Assert.Equal(modules, Modules(layer));
            Assert.Equal(modified, layer.GetDataSetFromQuery("SELECT MODIFIED FROM MODULES").Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));

            layer.RunQuery("UPDATE MODULES SET VERSION = @version WHERE NAME = @name", false, "1.0", "ModuleManager");
            layer.RunQuery("DROP TABLE MOD_CONFIGURATION", false);
            new Bootstrapper().Run();
            Assert.Equal("2.3.14", Modules(layer)["ModuleManager"]);
            Assert.Empty(layer.GetTable("mod_configuration_GetByModule", "none").Rows);
        }

        public enum Shade { Light, Dark }

        /// <summary>
        /// The Shade getter reads "shade" while the setter writes "Shade". The test still reads
        /// Dark back, so stored keys must be matched without regard to case.
        /// </summary>
        private class TestConfig : BaseConfig
        {
            public TestConfig(string module) : base(module) { }
            public int Count { get { return GetValue("Count", 3); } set { SetValue("Count", value); } }
            public Shade Shade { get { return GetValue("shade", Shade.Light); } set { SetValue("Shade", value); } }
            public string Title { get { return GetValue<string>("Title", null); } set { SetValue("Title", value); } }
        }

        [Fact]
        public void ConfigurationIsStoredPerModule()
        {
            new Bootstrapper().Run();
            var module = Guid.NewGuid().ToString("N");
            // A fresh module name has nothing stored, so the getters return their defaults 3,
            // Light and null. A new instance then reads back the last written value of each
            // property, and a different module name still gets the default.
            var config = new TestConfig(module);
            Assert.Equal(3, config.Count);
            Assert.Equal(Shade.Light, config.Shade);
            Assert.Null(config.Title);

            config.Count = 7;
            config.Shade = Shade.Dark;
            config.Title = "first";
            config.Title = "second";
            var read = new TestConfig(module);
            Assert.Equal(7, read.Count);
            Assert.Equal(Shade.Dark, read.Shade);
            Assert.Equal("second", read.Title);
            Assert.Equal(3, new TestConfig(module + "x").Count);
        }
    }
}
