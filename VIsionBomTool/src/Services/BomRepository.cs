/*
 * Stores BOM workstations, their material rows and key/value settings in a local SQLite file.
 * Every public call opens its own connection through Open, which creates the folder, opens the
 * file and runs the table script, so the tables exist before any query and no call order is
 * required. LoadAll reads the stations, then the rows, and joins them by Id in memory. SaveAll
 * rewrites both tables in one transaction, and BackupTo copies the file through SQLite's backup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using VIsionBomTool.Models;

namespace VIsionBomTool.Services
{
    /// <summary>
    /// 本地数据库（SQLite）：工位、物料行与设置。表在首次使用时创建。
    /// </summary>
    public sealed class BomRepository
    {
        /// <summary>
        /// Only Settings has a primary key, which INSERT OR REPLACE in SetSetting relies on to
        /// overwrite a key. Workstations keep list order in Position, and Materials link to a
        /// station only through the WorkstationId text.
        /// </summary>
        private const string SchemaSql = @"
CREATE TABLE IF NOT EXISTS Workstations (Id TEXT NOT NULL, Name TEXT, SortOrder INTEGER NOT NULL, Position INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS Materials (WorkstationId TEXT NOT NULL, LineNo INTEGER NOT NULL, InvCode TEXT, InvName TEXT,
    InvStd TEXT, SpecNote TEXT, LatestCost TEXT NOT NULL, Quantity TEXT NOT NULL, Remark TEXT, IsManual INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS Settings (Key TEXT PRIMARY KEY, Value TEXT);";

        private readonly string _connectionString;

        /// <param name="databasePath">null takes the default file in the user's data folder.</param>
        public BomRepository(string databasePath)
        {
            // The resolved path is fixed for the life of the instance.
            DatabasePath = databasePath ?? Path.Combine(ConfigService.DataDirectory, "visionbom.db");
            // Pooling is off so no handle stays open on the file between calls (backups copy it).
            _connectionString = new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString();
        }

        public string DatabasePath { get; }

        /// <summary>
        /// Returns stations in saved Position order, each with its rows; an empty database gives an
        /// empty list.
        /// </summary>
        public List<Workstation> LoadAll()
        {
            var stations = new List<Workstation>();
            // Index for attaching rows in the second query. If an Id occurs twice, the later
            // station wins the map entry, so it receives the rows and the earlier one stays empty.
            var byId = new Dictionary<string, Workstation>();
            using (SqliteConnection connection = Open())
            {
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT Id, Name, SortOrder FROM Workstations ORDER BY Position";
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var station = new Workstation
                            {
                                Id = reader.GetString(0),
                                Name = reader.IsDBNull(1) ? null : reader.GetString(1),
                                SortOrder = reader.GetInt32(2)
                            };
                            stations.Add(station);
                            byId[station.Id] = station;
                        }
                    }
                }
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    // Sorting by LineNo, with the insertion rowid breaking ties, returns each
                    // station's rows in line order however the stations' rows are interleaved.
                    cmd.CommandText = @"SELECT WorkstationId, LineNo, InvCode, InvName, InvStd, SpecNote, LatestCost, Quantity, Remark, IsManual
FROM Materials ORDER BY LineNo, rowid";
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Workstation station;
                            if (!byId.TryGetValue(reader.GetString(0), out station))
                            {
                                // Rows whose station is not in the Workstations table are dropped
                                // rather than failing the load.
                                continue;
                            }
                            // GetInt32 and decimal.Parse throw on unexpected column contents, so
                            // one bad row stops the whole load instead of being skipped.
                            station.Materials.Add(new MaterialRow
                            {
                                LineNo = reader.GetInt32(1),
                                InvCode = ReadText(reader, 2),
                                InvName = ReadText(reader, 3),
                                InvStd = ReadText(reader, 4),
                                SpecNote = ReadText(reader, 5),
                                // Decimals are stored as invariant text, so they come back exact.
                                LatestCost = decimal.Parse(reader.GetString(6), CultureInfo.InvariantCulture),
                                Quantity = decimal.Parse(reader.GetString(7), CultureInfo.InvariantCulture),
                                Remark = ReadText(reader, 8),
                                IsManual = reader.GetInt32(9) != 0
                            });
                        }
                    }
                }
            }
            return stations;
        }

        /// <summary>Replaces every station and row in one transaction.</summary>
        public void SaveAll(List<Workstation> stations)
        {
            // Both tables are deleted and rebuilt under one transaction. If any insert throws, the
            // transaction is disposed uncommitted, which rolls it back and keeps the previous
            // data. Example: three stations are written with Position 0, 1 and 2, so LoadAll
            // restores this list order whatever their SortOrder.
            using (SqliteConnection connection = Open())
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                Execute(connection, transaction, "DELETE FROM Materials");
                Execute(connection, transaction, "DELETE FROM Workstations");
                for (int i = 0; i < stations.Count; i++)
                {
                    Workstation station = stations[i];
                    Execute(connection, transaction,
                        "INSERT INTO Workstations (Id, Name, SortOrder, Position) VALUES ($id, $name, $sort, $position)",
                        "$id", station.Id, "$name", station.Name, "$sort", station.SortOrder, "$position", i);
                    foreach (MaterialRow row in station.Materials)
                    {
                        // Cost and quantity are written as invariant text: 12.50m becomes "12.50",
                        // so the scale survives and a comma-decimal locale cannot change the
                        // stored form.
                        Execute(connection, transaction,
                            @"INSERT INTO Materials (WorkstationId, LineNo, InvCode, InvName, InvStd, SpecNote, LatestCost, Quantity, Remark, IsManual)
VALUES ($station, $line, $code, $name, $std, $spec, $cost, $qty, $remark, $manual)",
                            "$station", station.Id, "$line", row.LineNo, "$code", row.InvCode, "$name", row.InvName,
                            "$std", row.InvStd, "$spec", row.SpecNote,
                            "$cost", row.LatestCost.ToString(CultureInfo.InvariantCulture),
                            "$qty", row.Quantity.ToString(CultureInfo.InvariantCulture),
                            "$remark", row.Remark, "$manual", row.IsManual ? 1 : 0);
                    }
                }
                // Nothing is visible to other connections until this commit, which runs only after
                // every statement has succeeded.
                transaction.Commit();
            }
        }

        /// <summary>Project name and code; empty strings when unset.</summary>
        public (string Name, string Code) LoadSettings()
        {
            return (
                GetSetting("ProjectName") ?? string.Empty,
                GetSetting("ProjectCode") ?? string.Empty);
        }

        /// <summary>
        /// Two separate writes, each on its own connection with no shared transaction, so a failure
        /// on the second leaves only the name updated.
        /// </summary>
        public void SaveSettings(string projectName, string projectCode)
        {
            SetSetting("ProjectName", projectName);
            SetSetting("ProjectCode", projectCode);
        }

        /// <summary>Returns null when the key was never set.</summary>
        public string GetSetting(string key)
        {
            using (SqliteConnection connection = Open())
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT Value FROM Settings WHERE Key = $key";
                cmd.Parameters.AddWithValue("$key", key);
                object value = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull for a NULL value; both
                // map to null. SetSetting never stores NULL, so a stored key always comes back as
                // a string, possibly empty.
                return value == null || value == DBNull.Value ? null : (string)value;
            }
        }

        public void SetSetting(string key, string value)
        {
            using (SqliteConnection connection = Open())
            {
                // An existing key's row is replaced and a new key adds a row. A null value is
                // stored as empty, so GetSetting then returns "" rather than null.
                Execute(connection, null, "INSERT OR REPLACE INTO Settings (Key, Value) VALUES ($key, $value)",
                    "$key", key, "$value", value ?? string.Empty);
            }
        }

        /// <summary>Copies the database with SQLite's own backup, so the copy is consistent.</summary>
        public void BackupTo(string destinationPath)
        {
            // Pooling is off here as well, so the destination file is released as soon as the
            // target connection is disposed.
            string destination = new SqliteConnectionStringBuilder { DataSource = destinationPath, Pooling = false }.ToString();
            using (SqliteConnection source = Open())
            using (var target = new SqliteConnection(destination))
            {
                target.Open();
                // The source comes from Open, so the table script has run and even a fresh
                // database copies with its tables.
                source.BackupDatabase(target);
            }
        }

        private SqliteConnection Open()
        {
            // GetFullPath comes first because a bare file name has an empty directory part, and
            // CreateDirectory would reject it; CreateDirectory does nothing when the folder
            // exists.
            string directory = Path.GetDirectoryName(Path.GetFullPath(DatabasePath));
            Directory.CreateDirectory(directory);
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // The script runs on every open; IF NOT EXISTS makes repeats harmless and ensures
            // every caller sees the tables.
            Execute(connection, null, SchemaSql);
            return connection;
        }

        /// <summary>Runs one statement; args are name/value pairs bound as parameters.</summary>
        private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql, params object[] args)
        {
            // A null transaction runs the statement on its own, outside any transaction.
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = sql;
                // Args alternate name and value, for example ("$key", "A", "$value", null). A null
                // value is bound as DBNull, which stores SQL NULL.
                for (int i = 0; i < args.Length; i += 2)
                {
                    cmd.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
                }
                cmd.ExecuteNonQuery();
            }
        }

        private static string ReadText(SqliteDataReader reader, int column)
        {
            // A NULL column reads as null, not empty, so text fields keep the null that SaveAll
            // stored through DBNull.
            return reader.IsDBNull(column) ? null : reader.GetString(column);
        }
    }
}
