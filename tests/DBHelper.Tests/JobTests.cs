/*
 * Exercises each DBHelper job and its overloads against the fixture's database, where the Items
 * rows with Id 1 to 3 are Apple, Pear and Plum. xUnit builds a new class instance for each test,
 * so each test gets a fresh DBHelper from fixture.New, while all tests share one database. Several
 * tests insert rows that stay, so assertions keep to Ids 1 to 3 or to the first rows in a known
 * order.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace Zenritix.DBAccess.Tests
{
    /// <summary>One test for each job that DBHelper offers, run against the stand-in.</summary>
    [Collection("stand-in")]
    public class JobTests
    {
        readonly StandInFixture fixture;
        readonly DBHelper db;
        const string Provider = StandInFixture.Provider;

        public JobTests(StandInFixture fixture)
        {
            this.fixture = fixture;
            db = fixture.New();
        }

        /// <summary>
        /// Takes only the first three rows because rows added by other tests (Kiwi, Lime, Cherry)
        /// remain in Items. The queries given to it must therefore put Apple, Pear and Plum first.
        /// </summary>
        static string[] Names(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Take(3).Select(r => (string)r["Name"]).ToArray();
        }

        [Fact]
        public void ExecuteNonQueryReturnsRowsAffected()
        {
            Assert.Equal(2, db.ExecuteNonQuery("INSERT INTO Items (Name, Price) VALUES ('Fig', 1), ('Fig', 2)"));
            // This overload takes the connection before the provider, the reverse of the
            // ExecuteScalar and FillTable overloads. The delete changes 2 rows only because the
            // two Fig rows inserted above are the only ones with that name.
            Assert.Equal(2, db.ExecuteNonQuery("DELETE FROM Items WHERE Name = 'Fig'", fixture.Connection, Provider));
            Assert.False(db.IsErrorFound);
        }

        [Fact]
        public void ExecuteScalarReturnsFirstValue()
        {
            // ExecuteScalar gives the first column of the first row: of Ids 2 and up in order, Id
            // 2 is Pear.
            Assert.Equal("Pear", db.ExecuteScalar("SELECT Name FROM Items WHERE Id >= 2 ORDER BY Id"));
            Assert.Equal(3.00m, db.ExecuteScalar(Provider, fixture.Connection, "SELECT Price FROM Items WHERE Id = 3"));
            // Id 2 has Price 2.25, as FillTableFromQuery checks, which is under 3.5, so Pear is
            // the first row past Id 1 that matches.
            var command = new SqlCommand("SELECT Name FROM Items WHERE Id > @id AND Price < @max ORDER BY Id");
            command.Parameters.AddWithValue("@id", 1);
            command.Parameters.AddWithValue("@max", 3.5m);
            Assert.Equal("Pear", db.ExecuteScalar(command));
            Assert.False(db.IsErrorFound);
        }

        [Fact]
        public void FillTableFromQuery()
        {
            var table = db.FillTable("SELECT Id, Name, Price, Added FROM Items WHERE Id <= 3 ORDER BY Id");
            Assert.Equal(new[] { "Apple", "Pear", "Plum" }, Names(table));
            Assert.Equal(2.25m, table.Rows[1]["Price"]);
            // Apple's Added date comes back as a DateTime, and Plum's NULL comes back as
            // DBNull.Value, not null.
            Assert.Equal(new DateTime(2026, 1, 31), table.Rows[0]["Added"]);
            Assert.Equal(DBNull.Value, table.Rows[2]["Added"]);
            Assert.Equal(2, db.FillTable(Provider, fixture.Connection, "SELECT Id FROM Items WHERE Id IN (1, 3)").Rows.Count);
            Assert.False(db.IsErrorFound);
        }

        [Fact]
        public void FillTableFromStoredProcedure()
        {
            var select = new Hashtable { { "@OperationType", "S" } };
            Assert.Equal(new[] { "Apple", "Pear", "Plum" }, Names(db.FillTable("ItemsProc", select, false)));
            Assert.Equal(new[] { "Apple", "Pear", "Plum" }, Names(db.FillTable(Provider, fixture.Connection, "ItemsProc", select, false)));
            // With no map, @OperationType arrives as 'S', so the procedure returns its rows.
            Assert.Equal(new[] { "Apple", "Pear", "Plum" }, Names(db.FillTable("ItemsProc", null, false, fixture.Connection)));
            Assert.False(db.IsErrorFound);
        }

        [Fact]
        public void FillDatasetGivesOneTablePerResultSet()
        {
            // Two statements in one call give two result sets and so two tables, in statement
            // order.
            var set = db.FillDataset("SELECT Name FROM Items WHERE Id = 1; SELECT Id, Price FROM Items WHERE Id IN (2, 3)");
            Assert.Equal(2, set.Tables.Count);
            Assert.Equal("Apple", set.Tables[0].Rows[0]["Name"]);
            Assert.Equal(2, set.Tables[1].Rows.Count);
            Assert.Single(db.FillDataset(Provider, fixture.Connection, "SELECT 1").Tables);
            Assert.False(db.IsErrorFound);
        }

        [Fact]
        public void FillTableSchemaGivesColumnsAndKeyWithoutRows()
        {
            // The rows stay empty while the columns, types, MaxLength and the Id-Shop composite
            // key come back, so only the schema is read.
            var table = db.FillTableSchema("SELECT Id, Shop, Name, Price FROM Items");
            Assert.Empty(table.Rows);
            Assert.Equal(new[] { typeof(int), typeof(int), typeof(string), typeof(decimal) }, table.Columns.Cast<DataColumn>().Select(c => c.DataType));
            Assert.Equal(new[] { "Id", "Shop" }, table.PrimaryKey.Select(c => c.ColumnName));
            Assert.Equal(50, table.Columns["Name"].MaxLength);
            Assert.Equal(new[] { "Id", "Shop" }, db.FillTableSchema(Provider, fixture.Connection, "SELECT Id, Shop FROM Items").PrimaryKey.Select(c => c.ColumnName));
            Assert.False(db.IsErrorFound);
        }

        [Fact]
        public void GetSchemaListsPrimaryKeyColumns()
        {
            var keys = db.GetSchema("Items");
            Assert.Equal(new[] { "Id", "Shop" }, keys.Rows.Cast<DataRow>().Select(r => (string)r["COLUMN_NAME"]));
            // KEY_SEQ goes through Convert.ToInt32 so the check holds whatever integer type the
            // column arrives as.
            Assert.Equal(new[] { 1, 2 }, keys.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["KEY_SEQ"])));
            Assert.Equal("Items", keys.Rows[0]["TABLE_NAME"]);
            Assert.False(db.IsErrorFound);
        }

        [Fact]
        public void GetDataRowGivesFirstOrIndexedRow()
        {
            const string query = "SELECT Name FROM Items WHERE Id <= 3 ORDER BY Id";
            Assert.Equal("Apple", db.GetDataRow(query)["Name"]);
            Assert.Equal("Apple", db.GetDataRow(fixture.Connection, query)["Name"]);
            Assert.Equal("Apple", db.GetDataRow(Provider, fixture.Connection, query)["Name"]);
            // The index counts from 0 in the rows the query returns: 2 is Plum and 1 is Pear. An
            // index of 3 lies past the three rows and -1 lies before them, so both give null, as
            // an empty result and a failing query do.
            Assert.Equal("Plum", db.GetDataRow(query, 2)["Name"]);
            Assert.Equal("Pear", db.GetDataRow(Provider, fixture.Connection, query, 1)["Name"]);
            Assert.Null(db.GetDataRow(query, 3));
            Assert.Null(db.GetDataRow(Provider, fixture.Connection, query, -1));
            Assert.Null(db.GetDataRow("SELECT Name FROM Items WHERE Id < 0"));
            Assert.Null(db.GetDataRow(fixture.Connection, "SELECT Name FROM NoSuchTable"));
            Assert.Null(db.GetDataRow(Provider, fixture.Connection, "SELECT Name FROM Items WHERE Id < 0"));
        }

        [Fact]
        public void ExecuteStoredProcedureReturnsRowsOrReturnValue()
        {
            // With false the result is the number of rows changed, 1 for one insert. With true it
            // is the routine's return value: 5 + 10 = 15 and 32 + 10 = 42.
            Assert.Equal(1, db.ExecuteStoredProcedure("ItemsProc", new Hashtable { { "@OperationType", "I" }, { "@ItemName", "Kiwi" } }, false));
            Assert.Equal(15, db.ExecuteStoredProcedure("AddTen", new Hashtable { { "@n", 5 } }, true));
            Assert.Equal(42, db.ExecuteStoredProcedure("AddTen", new Hashtable { { "@n", 32 } }, true, Provider, fixture.Connection));
            Assert.False(db.IsErrorFound);
        }

        [Fact]
        public void ExecuteStoredProcedureNewReturnsOutPutId()
        {
            var insert = new Hashtable { { "@OperationType", "I" }, { "@ItemName", "Lime" } };
            // The map carries no @OutPutId, yet the new row's id comes back. Two inserts in a row
            // must get consecutive ids above the three seeded ones, which holds because tests in
            // one xUnit collection do not run in parallel.
            int first = db.ExecuteStoredProcedureNew("ItemsProc", insert, true);
            int second = db.ExecuteStoredProcedureNew("ItemsProc", insert, true);
            Assert.False(db.IsErrorFound);
            Assert.True(first > 3);
            Assert.Equal(first + 1, second);
            Assert.Equal("Lime", db.ExecuteScalar("SELECT Name FROM Items WHERE Id = " + second));
        }

        [Fact]
        public void ExecuteCommandRunsProcedureAndFillsOutput()
        {
            var command = new SqlCommand("ItemsProc");
            command.Parameters.AddWithValue("@OperationType", "I");
            command.Parameters.AddWithValue("@ItemName", "Cherry");
            // The parameter must be declared Output before the call; afterwards id.Value holds the
            // inserted row's id, which is used to read Cherry back.
            var id = command.Parameters.Add("@OutPutId", SqlDbType.Int);
            id.Direction = ParameterDirection.Output;
            Assert.Equal(1, db.ExecuteCommand(command));
            Assert.False(db.IsErrorFound);
            Assert.Equal("Cherry", db.ExecuteScalar("SELECT Name FROM Items WHERE Id = " + id.Value));
        }
    }
}
