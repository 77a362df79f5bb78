using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Net;
using SqlServerStandIn;
using Xunit;

namespace Zenritix.DBAccess.Tests
{
    /// <summary>
    /// Registers SqlClient as a caller does, starts the SQL Server stand-in on a free port and
    /// creates, through DBHelper, the table, procedure and function that the tests call.
    /// </summary>
    public class StandInFixture
    {
        public const string Provider = "System.Data.SqlClient";
        public readonly string Connection;

        public StandInFixture()
        {
            // Runs before New, since DBHelper receives only the Provider name.
            DbProviderFactories.RegisterFactory(Provider, SqlClientFactory.Instance);
            Connection = "Data Source=127.0.0.1," + ((IPEndPoint)StandIn.Start(0).LocalEndpoint).Port + ";User ID=dbhelper;Password=dbhelper";
            var db = New();
            foreach (string sql in new[]
            {
                "DROP TABLE IF EXISTS Items",
                "CREATE TABLE Items (Id INT NOT NULL AUTO_INCREMENT, Shop INT NOT NULL DEFAULT 1, Name VARCHAR(50), Price DECIMAL(10,2), Added DATE, PRIMARY KEY (Id, Shop))",
                "INSERT INTO Items (Name, Price, Added) VALUES ('Apple', 1.50, '2026-01-31'), ('Pear', 2.25, '2026-02-01'), ('Plum', 3.00, NULL)",
                "DROP PROCEDURE IF EXISTS ItemsProc",
                "CREATE PROCEDURE ItemsProc(IN OperationType CHAR(1), IN ItemName VARCHAR(50), OUT OutPutId INT) BEGIN "
                    + "IF OperationType = 'S' THEN SELECT Id, Name, Price FROM Items ORDER BY Id; "
                    + "ELSE INSERT INTO Items (Name, Price) VALUES (ItemName, 9.99); SET OutPutId = LAST_INSERT_ID(); END IF; END",
                "DROP FUNCTION IF EXISTS AddTen",
                "CREATE FUNCTION AddTen(n INT) RETURNS INT RETURN n + 10",
            })
            {
                db.ExecuteNonQuery(sql);
                // DBHelper reports failures through IsErrorFound, so each statement is checked and
                // the first failure stops setup with its message.
                if (db.IsErrorFound) throw new InvalidOperationException(db.ErrorMessage);
            }
        }

        public DBHelper New()
        {
            return new DBHelper(Connection, Provider);
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
