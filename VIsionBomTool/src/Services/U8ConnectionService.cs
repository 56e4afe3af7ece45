/*
 * Obtains and checks a connection to the U8 business database. GetDataConnectionString tries
 * operator login first. It falls back to a plain SQL connection string only when a database name
 * is configured, and it may write the database name from the login back into config. Test uses
 * that connection string, opens a connection and counts Inventory rows, turning any failure into a
 * categorised result instead of an exception. TryResolveDatabase and ResolveDatabase find a
 * database name, through login or by matching sys.databases, and report failure through their
 * return value.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using VIsionBomTool.Models;

namespace VIsionBomTool.Services
{
    public sealed class U8ConnectionResult
    {
        public bool Success { get; set; }
        public int InventoryCount { get; set; }
        public long ElapsedMs { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public string Database { get; set; }
        public string UserName { get; set; }

        public string Summary
        {
            get
            {
                // Category and Message are what the failure paths in Test fill in.
                if (!Success) return "连接失败（" + Category + "）：" + Message;
                // N0 adds group separators, so 12345 shows as 12,345 under a culture that uses
                // commas.
                return string.Format("登录成功 · {0} · {1} · 存货档案 {2:N0} 条 · 耗时 {3} ms",
                    UserName, Database, InventoryCount, ElapsedMs);
            }
        }
    }

    public static class U8ConnectionService
    {
        public static string BuildConnectionString(U8Config config)
        {
            // Pooling is off, so each open creates a new physical connection. A zero or negative
            // timeout falls back to 15 seconds. PersistSecurityInfo false keeps the password out
            // of an opened connection's ConnectionString.
            return new SqlConnectionStringBuilder
            {
                DataSource = config.Server,
                InitialCatalog = config.Database,
                UserID = config.User,
                Password = config.Password,
                ConnectTimeout = config.TimeoutSeconds > 0 ? config.TimeoutSeconds : 15,
                ApplicationName = "VisionBomTool",
                PersistSecurityInfo = false,
                Pooling = false
            }.ConnectionString;
        }

        /// <summary>
        /// 取得可用于读取存货档案的连接串。
        ///
        /// 优先走 U8 操作员登录（账套 + 操作员 + 密码，与 U8 客户端一致）。
        /// 登录失败时，仅在已配置数据库名的情况下改用 SQL 账号直连；
        /// 否则抛异常。
        /// </summary>
        public static string GetDataConnectionString(U8Config config, out string loginUser)
        {
            loginUser = null;
            Exception failure = null;
            try
            {
                U8Session session = U8LoginService.Login(config);
                // Changes the caller's config: the session's database replaces any configured one,
                // so later calls use it too.
                if (!string.IsNullOrWhiteSpace(session.Database)) config.Database = session.Database;
                loginUser = string.IsNullOrWhiteSpace(session.UserName) ? "U8 操作员" : session.UserName;
                return session.ConnectionString;
            }
            catch (Exception ex)
            {
                failure = ex;
                // Login failure is logged only at Info level, because the direct connection below
                // may still succeed.
                LogService.Info("U8 操作员登录未成功：" + ex.Message);
            }

            // 仅在配置了数据库名时允许直连，
            // 并明确标出当时用的是 SQL 身份而不是操作员。
            if (!string.IsNullOrWhiteSpace(config.Database))
            {
                // The label records that the SQL account, not an operator, is the identity in use.
                loginUser = "SQL 账号 " + config.User;
                return BuildConnectionString(config);
            }

            throw new InvalidOperationException(failure == null ? "无法取得数据库连接。" : failure.Message);
        }

        /// <summary>
        /// 定位业务库：优先已配置的数据库名，否则用
        /// <b>U8 操作员登录</b>取得的数据库名。
        /// </summary>
        public static bool TryResolveDatabase(U8Config config, out string error)
        {
            error = null;
            if (config == null) { error = "U8 配置为空。"; return false; }
            // A configured name is accepted without contacting the server.
            if (!string.IsNullOrWhiteSpace(config.Database)) return true;

            try
            {
                U8Session session = U8LoginService.Login(config);
                if (!string.IsNullOrWhiteSpace(session.Database))
                {
                    config.Database = session.Database;
                    return true;
                }
                error = "U8 登录成功，但未取得数据库名。";
                return false;
            }
            catch (Exception ex)
            {
                error = "无法匹配数据库：" + FirstLine(ex.Message);
                return false;
            }
        }

        public static U8ConnectionResult Test(U8Config config)
        {
            var result = new U8ConnectionResult();
            // Timing covers login plus the test query; when config is null, ElapsedMs stays 0.
            var watch = Stopwatch.StartNew();

            if (config == null)
            {
                result.Category = "配置不完整";
                result.Message = "请填写服务器地址、用户名和密码。";
                return result;
            }

            string connectionString;
            string loginUser;
            try
            {
                connectionString = GetDataConnectionString(config, out loginUser);
                // Read after the call, because GetDataConnectionString may have replaced
                // config.Database with the database from the login.
                result.Database = config.Database;
                result.UserName = loginUser;
            }
            catch (Exception ex)
            {
                result.Category = "登录失败";
                result.Message = FirstLine(ex.Message);
                watch.Stop();
                result.ElapsedMs = watch.ElapsedMilliseconds;
                return result;
            }

            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    // The 60-second CommandTimeout below applies to the query only; the timeout in
                    // the connection string governs Open.
                    connection.Open();
                    // 必须跑一次真实查询：只有 Open() 成功仍读不到档案的情况并不少见
                    // （账套未启用、库名写错指向了空库）。
                    using (var cmd = new SqlCommand("SELECT COUNT(*) FROM Inventory", connection))
                    {
                        cmd.CommandTimeout = 60;
                        result.InventoryCount = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
                result.Success = true;
                result.Message = "连接正常";
            }
            catch (SqlException ex)
            {
                result.Success = false;
                // Classify maps the error number to a label; the number itself is kept in Message.
                result.Category = Classify(ex.Number);
                result.Message = string.Format("错误号 {0}：{1}", ex.Number, FirstLine(ex.Message));
            }
            catch (TimeoutException)
            {
                result.Success = false;
                result.Category = "连接超时";
                result.Message = "服务器无响应，请检查网络、实例名或防火墙端口。";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Category = "未知错误";
                result.Message = FirstLine(ex.Message);
            }

            watch.Stop();
            result.ElapsedMs = watch.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// 解析可用的业务库名。
        /// 已配置则直接返回；否则用账套号去 sys.databases 匹配
        /// （库名形如 UFDATA_账套号_年份）。
        /// 取不到返回 null。
        /// </summary>
        public static string ResolveDatabase(U8Config config)
        {
            if (config == null) return null;
            if (!string.IsNullOrWhiteSpace(config.Database)) return config.Database;
            // AccountSet, User and Server are all needed to build the pattern and connect to
            // master.
            if (string.IsNullOrWhiteSpace(config.AccountSet)
                || string.IsNullOrWhiteSpace(config.User)
                || string.IsNullOrWhiteSpace(config.Server))
            {
                return null;
            }

            try
            {
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = config.Server,
                    InitialCatalog = "master",
                    UserID = config.User,
                    Password = config.Password,
                    ConnectTimeout = config.TimeoutSeconds > 0 ? config.TimeoutSeconds : 15,
                    ApplicationName = "VisionBomTool",
                    Pooling = false
                };
                // Underscores are escaped because _ matches any one character in LIKE. Account set
                // "001" gives UFDATA\_001\_%, which matches only names that start with the literal
                // text UFDATA_001_.
                string like = "UFDATA\\_" + config.AccountSet.Trim() + "\\_%";
                using (var connection = new SqlConnection(builder.ConnectionString))
                {
                    connection.Open();
                    using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE name LIKE @p ESCAPE '\\' ORDER BY name", connection))
                    {
                        cmd.Parameters.AddWithValue("@p", like);
                        // With several matches, ExecuteScalar returns the first by name order, so
                        // the name that sorts lowest wins.
                        object found = cmd.ExecuteScalar();
                        return found == null || found == DBNull.Value ? null : Convert.ToString(found);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Groups SqlException numbers into user-facing labels; any number not listed gives the
        /// generic SQL error label.
        /// </summary>
        private static string Classify(int number)
        {
            switch (number)
            {
                case 53:    // 找不到服务器
                case 258:
                case 2:
                case -1:
                case -2:
                case 10060:
                case 10061: return "网络或实例不可达";
                case 18456: return "登录失败";
                case 18452: return "登录受限";
                case 4060:  return "数据库不存在或无权限";
                case 233:
                case 64:
                case 10054: return "连接被中断";
                default:    return "SQL 错误";
            }
        }

        private static string FirstLine(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "未知错误";
            // Keeps the text before the first CR or LF; a null or blank message becomes 未知错误.
            int idx = message.IndexOfAny(new[] { '\r', '\n' });
            return idx >= 0 ? message.Substring(0, idx) : message;
        }
    }
}
