/*
 * Runs U8ConnectionService and U8InventoryService against a local TdsServer. The server is started
 * before each test from sample-data.json and stopped in Dispose. Config builds a U8Config aimed at
 * that server's port, so each test exercises real connections and queries over the network. The
 * tests cover operator login, the fallback to the SQL account, how the database name is resolved,
 * and the inventory query.
 */
using System;
using System.IO;
using System.Linq;
using U8SqlServer;
using VIsionBomTool.Models;
using VIsionBomTool.Services;
using Xunit;

namespace VisionBomTool.Tests
{
    /// <summary>U8 connection and inventory loading against the SQL Server stand-in and its sample data.</summary>
    public sealed class U8Tests : IDisposable
    {
        private readonly TdsServer _server;

        public U8Tests()
        {
            TestHome.Fresh();
            // Port 0 lets the server take a free port, which Config reads back from _server.Port.
            _server = new TdsServer(Path.Combine(AppContext.BaseDirectory, "sample-data.json"), 0);
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        private U8Config Config(string user, string password, string accountSet, string database = "")
        {
            // "host,port" is the SQL Server way to give an explicit port, and the 5-second timeout
            // keeps the failing cases short.
            return new U8Config
            {
                Server = "127.0.0.1," + _server.Port,
                User = user,
                Password = password,
                AccountSet = accountSet,
                Year = "2026",
                Database = database,
                TimeoutSeconds = 5
            };
        }

        [Fact]
        public void TestConnectsThroughOperatorLogin()
        {
            U8ConnectionResult result = U8ConnectionService.Test(Config("demo", "demo123", "001"));

            Assert.True(result.Success, result.Summary);
            // Test counts five inventory rows, but Load below returns four, so the count includes
            // a row that Load leaves out.
            Assert.Equal(5, result.InventoryCount);
            // The database name is built from the account set 001 and the configured Year.
            Assert.Equal("UFDATA_001_2026", result.Database);
            Assert.Equal("demo", result.UserName);
        }

        [Fact]
        public void TestReportsLoginFailures()
        {
            U8ConnectionResult wrongPassword = U8ConnectionService.Test(Config("demo", "wrong", "001"));
            Assert.False(wrongPassword.Success);
            Assert.Equal("登录失败", wrongPassword.Category);

            // No account set: the operator login fails, and the configured database lets the SQL
            // account connect instead.
            U8ConnectionResult fallback = U8ConnectionService.Test(Config("sa", "Sa@12345", "", "UFDATA_001_2026"));
            Assert.True(fallback.Success, fallback.Summary);
            // When the fallback is used, UserName names the SQL account rather than an operator.
            Assert.Equal("SQL 账号 sa", fallback.UserName);

            // The SQL account on a database the server does not hold.
            U8ConnectionResult missing = U8ConnectionService.Test(Config("sa", "Sa@12345", "", "UFDATA_404_2026"));
            // A database the server does not hold gets its own failure category, not the
            // login-failure one.
            Assert.Equal("数据库不存在或无权限", missing.Category);
        }

        [Fact]
        public void DatabaseIsResolvedFromLoginOrAccountSet()
        {
            U8Config config = Config("demo", "demo123", "001");
            string error;
            // On success, TryResolveDatabase writes the name it resolved into config.Database.
            Assert.True(U8ConnectionService.TryResolveDatabase(config, out error), error);
            Assert.Equal("UFDATA_001_2026", config.Database);

            // No database matches account set 009, so the call returns false and the error
            // explains why.
            Assert.False(U8ConnectionService.TryResolveDatabase(Config("demo", "demo123", "009"), out error));
            Assert.StartsWith("无法匹配数据库", error);

            // ResolveDatabase returns the name, or null when none matches; the SQL account can
            // also resolve the name from the account set.
            Assert.Equal("UFDATA_002_2026", U8ConnectionService.ResolveDatabase(Config("sa", "Sa@12345", "002")));
            Assert.Null(U8ConnectionService.ResolveDatabase(Config("sa", "Sa@12345", "009")));
        }

        [Fact]
        public void InventoryLoadsLiveRowsInCodeOrder()
        {
            var items = U8InventoryService.Load(Config("demo", "demo123", "001"));

            // Codes are in ordinal order, so M3 comes before M3-10.
            Assert.Equal(new[] { "CAM-001", "LENS-01", "M3", "M3-10" }, items.Select(i => i.InvCode).ToArray());
            InventorySuggestion screw = items[3];
            Assert.Equal("不锈钢 304", screw.SpecNote);
            Assert.Equal("东明", screw.Brand);
            Assert.Equal(0.12m, screw.LatestCost);
            // Category is the code's part before the hyphen, M3 for M3-10.
            Assert.Equal("M3", screw.Category);
            // Empty columns in the source rows come back as empty strings and a cost of 0, not
            // null.
            Assert.Equal(string.Empty, items[2].InvStd);
            Assert.Equal(0m, items[2].LatestCost);
            Assert.Equal(string.Empty, items[1].Brand);
        }
    }
}
