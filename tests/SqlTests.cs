/*
 * Runs the stubs/SqlServer program as a child dotnet process on a free loopback port with its own
 * temporary folder. xUnit's class fixture shares that server, and its master database, among all
 * SqlTests tests and kills it afterwards. Each test builds ConnectionBll or ConnectionSmo on its
 * connection string. With one shared database and no fixed test order, each test uses its own
 * table.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using SqlAnalyzer;
using Xunit;

public class SqlServer : IDisposable
{
    public string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    public string Master;
    Process process;

    public SqlServer()
    {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // Maps the test build folder to the server's: .../tests/bin/Debug/net48/ becomes
        // .../stubs/SqlServer/bin/Debug/net10.0/, keeping the captured /bin/Debug/ part.
        string bin = Regex.Replace(AppDomain.CurrentDomain.BaseDirectory, @"tests(.bin.\w+.)net48", "stubs/SqlServer$1net10.0");
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(bin, "SqlServer.dll") + "\" " + port + " \"" + Folder + "\"") { UseShellExecute = false });
        // The server creates master.db only after its listener has started, so once the file
        // appears the port accepts connections; the wait gives up after about ten seconds.
        for (int i = 0; !File.Exists(Path.Combine(Folder, "master.db")); i++)
        {
            Assert.True(i < 100);
            Thread.Sleep(100);
        }
        Master = "Data Source=127.0.0.1," + port + ";User ID=sa;Password=sa;ConnectRetryCount=0";
    }

    public void Dispose()
    {
        process.Kill();
    }
}

public class SqlTests : IClassFixture<SqlServer>
{
    SqlServer server;
    ConnectionBll bll;

    public SqlTests(SqlServer server)
    {
        this.server = server;
        bll = new ConnectionBll(server.Master);
    }

    [Fact]
    public void TestConnectionReachesOnlyExistingDatabases()
    {
        Assert.True(bll.TestConnection(server.Master));
        Assert.False(bll.TestConnection(server.Master + ";Initial Catalog=missing"));
        Assert.Contains("Cannot open database \"missing\"", bll.LastOperationResult);
    }

    [Fact]
    public void ExecuiteRunsStatementsAndReportsErrors()
    {
        Assert.True(bll.Execuite("create table t1 (name nvarchar(20))"));
        Assert.True(bll.Execuite("insert into t1 values ('a')"));
        Assert.False(bll.Execuite("insert into nowhere values (1)"));
        Assert.Contains("no such table: nowhere", bll.LastOperationResult);
    }

    [Fact]
    public void ExecuiteTableReturnsRowsOrNull()
    {
        bll.Execuite("create table t2 (name text); insert into t2 values ('a'), ('b')");
        DataTable table = bll.ExecuiteTable("select name from t2 order by name");
        Assert.Equal(new[] { "a", "b" }, table.Select().Select(row => row[0]));
        Assert.Null(bll.ExecuiteTable("select * from nowhere"));
        Assert.Contains("no such table: nowhere", bll.LastOperationResult);
    }

    [Fact]
    public void GetAllDataBasesListsTheServersDatabases()
    {
        File.Create(Path.Combine(server.Folder, "sales.db")).Dispose();
        // The server lists every .db file in the folder, so an empty file is enough to add a
        // database; sorting removes any dependence on listing order.
        Assert.Equal(new[] { "master", "sales" }, bll.GetAllDataBases(server.Master).OrderBy(name => name));
    }

    [Fact]
    public void ConnectionSmoRunsEveryBatchOfAScript()
    {
        ConnectionSmo smo = new ConnectionSmo(server.Master);
        // The separators here mix \n and \r\n line ends and a lowercase, space-padded go, and each
        // of them splits the script.
        Assert.True(smo.Execute("create table t3 (id int)\nGO\ninsert into t3 values (1)\r\n go \r\ninsert into t3 values (2)"));
        Assert.Equal(2, bll.ExecuiteTable("select * from t3").Rows.Count);
        Assert.False(smo.Execute("insert into t3 values (3)\nGO\nselect * from nowhere"));
        Assert.Contains("no such table: nowhere", smo.LastOperationResult);
    }
}
