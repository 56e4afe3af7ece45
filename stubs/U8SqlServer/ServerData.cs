// Part of the SQL Server stand-in (see TdsServer.cs): the JSON data file it answers from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace U8SqlServer
{
    public sealed class ServerData
    {
        public List<SqlLogin> Logins { get; set; } = new List<SqlLogin>();

        public List<Database> Databases { get; set; } = new List<Database>();

        public static ServerData Load(string path)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<ServerData>(File.ReadAllText(path), options);
        }
    }

    public sealed class SqlLogin
    {
        public string Name { get; set; }

        public string Password { get; set; }
    }

    public sealed class Database
    {
        public string Name { get; set; }

        public List<InventoryRow> Inventory { get; set; } = new List<InventoryRow>();
    }

    /// <summary>A row of U8's Inventory table, the columns this code reads.</summary>
    public sealed class InventoryRow
    {
        public string CInvCode { get; set; }

        public string CInvName { get; set; }

        public string CInvStd { get; set; }

        public string CInvDefine9 { get; set; }

        public string CInvDefine1 { get; set; }

        public double? IInvNCost { get; set; }

        public DateTime? DEDate { get; set; }
    }
}
