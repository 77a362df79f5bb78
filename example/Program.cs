/*
 * Connects DBHelper to a server through the System.Data.SqlClient provider, using the first
 * argument as the connection string or else a local default. It drops and recreates a Fruit table,
 * the FruitProc procedure and the Twice function, then calls each DBHelper job once in turn. Show
 * reads DBHelper's error state after each call and prints either the result or the error.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Zenritix.DBAccess;

// Calls each job of DBHelper once against a server and prints what comes back.
// Usage: dotnet run --project example [connection string]
DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlClientFactory.Instance);
string connection = args.Length > 0 ? args[0] : "Data Source=127.0.0.1,1433;User ID=dbhelper;Password=dbhelper";
var db = new DBHelper(connection, "System.Data.SqlClient");

// The job's result is evaluated before Show runs, so the IsErrorFound and ErrorMessage that Show
// reads belong to that job. A DataTable prints as its rows joined by "; ", with values joined by
// ", ". For example, rows (1, Apple, 0.50) and (2, Pear, 0.75) print as "1, Apple, 0.50; 2, Pear,
// 0.75".
void Show(string job, object result)
{
    if (result is DataTable table) result = string.Join("; ", table.Rows.Cast<DataRow>().Select(r => string.Join(", ", r.ItemArray)));
    Console.WriteLine(job + ": " + (db.IsErrorFound ? db.ErrorMessage : result));
}

foreach (string sql in new[]
{
    "DROP TABLE IF EXISTS Fruit",
    "CREATE TABLE Fruit (Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50), Price DECIMAL(10,2))",
    "DROP PROCEDURE IF EXISTS FruitProc",
    "CREATE PROCEDURE FruitProc(IN OperationType CHAR(1), IN FruitName VARCHAR(50), OUT OutPutId INT) BEGIN "
        + "IF OperationType = 'S' THEN SELECT Id, Name, Price FROM Fruit ORDER BY Id; "
        + "ELSE INSERT INTO Fruit (Name, Price) VALUES (FruitName, 1.25); SET OutPutId = LAST_INSERT_ID(); END IF; END",
    "DROP FUNCTION IF EXISTS Twice",
    "CREATE FUNCTION Twice(n INT) RETURNS INT RETURN n * 2",
})
{
    db.ExecuteNonQuery(sql);
    if (db.IsErrorFound) Show(sql, null);
}

Show("ExecuteNonQuery", db.ExecuteNonQuery("INSERT INTO Fruit (Name, Price) VALUES ('Apple', 0.50), ('Pear', 0.75)"));
Show("ExecuteScalar", db.ExecuteScalar("SELECT Name FROM Fruit WHERE Id = 2"));
Show("FillTable", db.FillTable("SELECT Id, Name, Price FROM Fruit"));
Show("FillTable (procedure)", db.FillTable("FruitProc", null, false));
Show("FillDataset", db.FillDataset("SELECT 1; SELECT 2").Tables.Count + " tables");
Show("FillTableSchema", string.Join(", ", db.FillTableSchema("SELECT * FROM Fruit").PrimaryKey.Select(c => c.ColumnName)) + " is the key");
Show("GetSchema", db.GetSchema("Fruit"));
Show("GetDataRow", string.Join(", ", db.GetDataRow("SELECT Id, Name FROM Fruit", 1).ItemArray));
// Twice returns n * 2, so with @n = 21 the expected result is 42.
Show("ExecuteStoredProcedure", db.ExecuteStoredProcedure("Twice", new Hashtable { { "@n", 21 } }, true));
Show("ExecuteStoredProcedureNew", db.ExecuteStoredProcedureNew("FruitProc", new Hashtable { { "@OperationType", "I" }, { "@FruitName", "Plum" } }, true));
var command = new SqlCommand("FruitProc");
command.Parameters.AddWithValue("@OperationType", "I");
command.Parameters.AddWithValue("@FruitName", "Fig");
command.Parameters.Add("@OutPutId", SqlDbType.Int).Direction = ParameterDirection.Output;
// ExecuteCommand is given the command object itself, so after the call @OutPutId on that same
// object holds the id of the inserted Fig row. The Output direction set above is what makes that
// value readable.
Show("ExecuteCommand", db.ExecuteCommand(command) + " row, new id " + command.Parameters["@OutPutId"].Value);
// NoSuchTable does not exist, so this line prints the ErrorMessage instead of a result.
Show("Error reporting", db.FillTable("SELECT * FROM NoSuchTable"));
