/*
 * Loads inventory rows that have no end date, or one later than now, from the U8 Inventory table
 * into a list with one query. It uses the connection string chosen by U8ConnectionService.
 * GetCategory takes the part of a code before its first hyphen.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using VIsionBomTool.Models;

namespace VIsionBomTool.Services
{
    /// <summary>
    /// 读取 U8 存货档案（Inventory）。
    ///
    /// 只取未停用的存货，整张表一次性载入内存。
    /// </summary>
    public static class U8InventoryService
    {
        public static List<InventorySuggestion> Load(U8Config config)
        {
            // The capacity only preallocates; the list keeps growing if there are more rows.
            var items = new List<InventorySuggestion>(60000);
            // The finally below clears every SqlClient connection pool in the process, not just
            // this connection's, and it runs even when the load throws.
            try
            {
                string loginUser;
                using (var connection = new SqlConnection(U8ConnectionService.GetDataConnectionString(config, out loginUser)))
                {
                    connection.Open();

                    // WITH (NOLOCK) reads without taking shared locks. ISNULL turns missing
                    // Define9 and Define1 values into empty strings in SQL, and the reader maps
                    // any remaining NULL to an empty string or 0.
                    string sql = @"
SELECT i.cInvCode, i.cInvName, i.cInvStd,
       ISNULL(i.cInvDefine9, '') AS cSpecNote,
       ISNULL(i.cInvDefine1, '') AS cBrand,
       i.iInvNCost
FROM Inventory i WITH (NOLOCK)
WHERE i.dEDate IS NULL OR i.dEDate > GETDATE()
ORDER BY i.cInvCode";

                    using (var cmd = new SqlCommand(sql, connection))
                    {
                        cmd.CommandTimeout = 120;
                        // 逐行读取，不用 DataTable，避免复制开销。
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string code = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                                string name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                                string std = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                                string spec = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                                string brand = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);
                                // GetValue with Convert.ToDecimal accepts whatever numeric type
                                // the column has.
                                decimal cost = reader.IsDBNull(5) ? 0 : Convert.ToDecimal(reader.GetValue(5));

                                items.Add(InventorySuggestion.Create(code, name, std, spec, brand, cost));
                            }
                        }
                    }

                }

            }
            finally
            {
                // 释放本次临时连接的连接池（用后关闭）
                SqlConnection.ClearAllPools();
            }

            return items;
        }
        /// <summary>存货大类：编码第一个「-」之前的部分（InventorySuggestion.Create 使用）。</summary>
        internal static string GetCategory(string code)
        {
            // "ABC-01" gives "ABC" and "ABC" gives "ABC". "-X" has its hyphen at index 0, so the
            // whole code "-X" is returned. Null or blank gives an empty string.
            if (string.IsNullOrWhiteSpace(code)) return string.Empty;
            int idx = code.IndexOf('-');
            return idx > 0 ? code.Substring(0, idx) : code;
        }
    }
}
