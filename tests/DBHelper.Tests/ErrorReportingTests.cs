using System.Data.Common;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Zenritix.DBAccess.Tests
{
    public class ErrorReportingTests
    {
        static ErrorReportingTests()
        {
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlClientFactory.Instance);
        }

        [Fact]
        public void NoServerIsReportedNotThrown()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var db = new DBHelper("Data Source=127.0.0.1," + port + ";User ID=u;Password=p;Connect Timeout=2", "System.Data.SqlClient");

            db.ExecuteNonQuery("SELECT 1");

            Assert.True(db.IsErrorFound);
            Assert.StartsWith("<span style='color: Red'>A network-related", db.ErrorMessage);
            Assert.EndsWith("</span>", db.ErrorMessage);
        }
    }
}
