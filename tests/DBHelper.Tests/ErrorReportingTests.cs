/*
 * Checks that DBHelper flags failures through IsErrorFound and an ErrorMessage wrapped in a red
 * span, and that the flag clears once a later call succeeds. The tests share one StandInFixture:
 * its New gives a DBHelper for the fixture's database, and its Connection and Provider feed the
 * overloads that take their own.
 */
using System.Collections;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Zenritix.DBAccess.Tests
{
    /// <summary>A failure is reported through IsErrorFound and ErrorMessage, never thrown.</summary>
    [Collection("stand-in")]
    public class ErrorReportingTests
    {
        readonly StandInFixture fixture;

        public ErrorReportingTests(StandInFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void NoServerIsReportedNotThrown()
        {
            // Port 0 takes a free port, and stopping the listener frees it again, so the test
            // connects to a port nothing listens on; Connect Timeout=2 bounds the wait for the
            // failure.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var db = new DBHelper("Data Source=127.0.0.1," + port + ";User ID=u;Password=p;Connect Timeout=2", StandInFixture.Provider);

            db.ExecuteNonQuery("SELECT 1");

            Assert.True(db.IsErrorFound);
            Assert.StartsWith("<span style='color: Red'>A network-related", db.ErrorMessage);
            Assert.EndsWith("</span>", db.ErrorMessage);
        }

        [Fact]
        public void ServerErrorIsReportedAndConnectionServesNextCall()
        {
            var db = fixture.New();

            Assert.Empty(db.FillTable("SELECT * FROM NoSuchTable").Rows);
            Assert.True(db.IsErrorFound);
            Assert.Equal("<span style='color: Red'>Table 'dbhelper.NoSuchTable' doesn't exist</span>", db.ErrorMessage);

            // The same DBHelper serves the next call, and that success resets IsErrorFound.
            Assert.Equal(2, db.ExecuteScalar("SELECT 1 + 1"));
            Assert.False(db.IsErrorFound);

            // DeriveParameters finds no such procedure: reported, not thrown.
            Assert.Equal(-1, db.ExecuteStoredProcedure("NoSuchProc", null, false));
            Assert.True(db.IsErrorFound);
            Assert.Contains("NoSuchProc", db.ErrorMessage);
        }

        [Fact]
        public void SuccessAfterFailureClearsErrorInEveryOverload()
        {
            var db = fixture.New();

            db.FillTable("SELECT * FROM NoSuchTable");
            // Each overload that takes its own provider and connection must clear the error left
            // by the failed call just before it.
            Assert.NotEmpty(db.FillTable(StandInFixture.Provider, fixture.Connection, "ItemsProc", null, false).Rows);
            Assert.False(db.IsErrorFound);

            db.FillTable("SELECT * FROM NoSuchTable");
            Assert.Equal(15, db.ExecuteStoredProcedure("AddTen", new Hashtable { { "@n", 5 } }, true, StandInFixture.Provider, fixture.Connection));
            Assert.False(db.IsErrorFound);
        }
    }
}
