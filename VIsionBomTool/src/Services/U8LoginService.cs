/*
 * Logs an operator into a U8 account set through U8Login.clsLogin and turns the connection string
 * it returns into one that SqlClient accepts. Login builds the arguments from the config, throws
 * with the component's own message when login fails, and otherwise returns a U8Session with the
 * connection string, the database name and the operator's name.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using VIsionBomTool.Models;

namespace VIsionBomTool.Services
{
    /// <summary>
    /// U8 操作员登录：账套 + 操作员 + 密码，经 U8 客户端的登录组件（U8Login.clsLogin）完成，
    /// 成功后得到业务库的连接串。失败时抛出异常，消息即原因。
    /// </summary>
    public static class U8LoginService
    {
        public static U8Session Login(U8Config config)
        {
            if (string.IsNullOrWhiteSpace(config.AccountSet))
            {
                throw new InvalidOperationException("请填写账套号。");
            }
            // clsLogin.Login takes every argument by ref, so each value is held in a local; subId
            // and serial are passed as fixed values.
            string subId = "AS";
            string accountId = config.AccountSet.Trim();
            // A blank Year uses the current calendar year as four digits.
            string year = string.IsNullOrWhiteSpace(config.Year) ? DateTime.Now.Year.ToString() : config.Year.Trim();
            string userId = config.User;
            string password = config.Password;
            string date = DateTime.Now.ToString("yyyy-MM-dd");
            string server = config.Server;
            string serial = string.Empty;

            var login = new U8Login.clsLogin();
            if (!login.Login(ref subId, ref accountId, ref year, ref userId, ref password, ref date, ref server, ref serial))
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(login.ShareString) ? "U8 登录失败。" : login.ShareString);
            }

            // UfDbName is an OLE DB connection string; SqlClient takes the same keys without Provider.
            var oleDb = new DbConnectionStringBuilder { ConnectionString = login.UfDbName };
            var builder = new SqlConnectionStringBuilder();
            foreach (string key in oleDb.Keys)
            {
                // Provider is an OLE DB key that SqlConnectionStringBuilder does not accept, so it
                // is dropped; every other key is copied as it is, and a key SqlClient does not
                // know throws here.
                if (!string.Equals(key, "Provider", StringComparison.OrdinalIgnoreCase))
                {
                    builder[key] = oleDb[key];
                }
            }
            // A TimeoutSeconds of zero or less gives 15 seconds.
            builder.ConnectTimeout = config.TimeoutSeconds > 0 ? config.TimeoutSeconds : 15;

            // AccountSet is stored as entered, while the login itself used the trimmed value.
            return new U8Session
            {
                ConnectionString = builder.ConnectionString,
                Database = builder.InitialCatalog,
                UserName = login.cUserName,
                AccountSet = config.AccountSet
            };
        }
    }
}
