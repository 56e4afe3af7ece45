// Stand-in for the U8 client's login component (Interop.U8Login, class U8Login.clsLogin): only the
// members that VIsionBomTool.Services.U8LoginService calls. On a machine with the U8 client the real
// Interop.U8Login.dll takes this assembly's place.
// Here an operator is a SQL login of the same name: Login opens a connection to
// UFDATA_<account>_<year> on the given server with the operator's name and password.
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace U8Login
{
    public class clsLogin
    {
        /// <summary>The reason of the last failed login.</summary>
        public string ShareString { get; set; }

        /// <summary>After a login: the business database's OLE DB connection string.</summary>
        public string UfDbName { get; set; }

        /// <summary>After a login: the operator's name.</summary>
        public string cUserName { get; set; }

        public bool Login(ref string sSubId, ref string sAccID, ref string sYear, ref string sUserID,
            ref string sPassword, ref string sDate, ref string sServer, ref string sSerial)
        {
            string database = "UFDATA_" + sAccID + "_" + sYear;
            var sql = new SqlConnectionStringBuilder
            {
                DataSource = sServer,
                InitialCatalog = database,
                UserID = sUserID,
                Password = sPassword,
                Pooling = false,
                // SqlClient retries error 4060 (unknown database) after 10 s; a login answers at once.
                ConnectRetryCount = 0
            };
            try
            {
                using (var connection = new SqlConnection(sql.ConnectionString))
                {
                    connection.Open();
                }
            }
            catch (Exception ex)
            {
                ShareString = ex.Message;
                return false;
            }

            var oleDb = new DbConnectionStringBuilder();
            oleDb["Provider"] = "SQLOLEDB";
            oleDb["Data Source"] = sServer;
            oleDb["Initial Catalog"] = database;
            oleDb["User ID"] = sUserID;
            oleDb["Password"] = sPassword;
            UfDbName = oleDb.ConnectionString;
            cUserName = sUserID;
            ShareString = string.Empty;
            return true;
        }
    }
}
