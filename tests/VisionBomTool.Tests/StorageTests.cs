/*
 * Tests local persistence against a fresh home folder that the constructor sets up for each test.
 * It covers BomRepository (stations, materials and key/value settings) and InventoryCategoryStore,
 * which keeps its ticks in one repository setting. It also covers DatabaseBackupService copies,
 * InventoryCacheService, CostVisibility and LogService cleanup. Most checks read through a second
 * BomRepository or a fresh Load, so they test what was stored, not objects in memory.
 * CostVisibility keeps its state in static members across calls, so its test calls Hide before and
 * after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VIsionBomTool.Models;
using VIsionBomTool.Services;
using Xunit;

namespace VisionBomTool.Tests
{
    /// <summary>Local storage: the database, backups, category filter, cache, cost password, logs.</summary>
    public sealed class StorageTests
    {
        public StorageTests()
        {
            // The returned path is not needed; the call only resets the home folder that the
            // services write under.
            TestHome.Fresh();
        }

        private static Workstation Station(string name, int sortOrder, params MaterialRow[] rows)
        {
            // Each station gets a new GUID as its Id, and the round-trip test checks that this Id
            // comes back unchanged.
            var station = new Workstation { Id = Guid.NewGuid().ToString("N"), Name = name, SortOrder = sortOrder };
            foreach (MaterialRow row in rows) station.Materials.Add(row);
            return station;
        }

        [Fact]
        public void ProjectDataRoundTripsThroughTheDatabase()
        {
            // A null path opens the default database; the backup test passes a file path instead
            // to open a backup.
            var first = new BomRepository(null);
            var stations = new List<Workstation>
            {
                // Saved order differs from SortOrder: the list's order is what comes back.
                Station("工位 B", 5,
                    new MaterialRow { LineNo = 1, InvCode = "M3-10", InvName = "螺钉", InvStd = "M3x10", SpecNote = "304", LatestCost = 0.1234m, Quantity = 2.5m, Remark = "备注" },
                    new MaterialRow { LineNo = 2, InvCode = "", InvName = "手工件", LatestCost = 12345678.9m, Quantity = 1m, IsManual = true }),
                Station("工位 A", 0)
            };
            first.SaveAll(stations);
            first.SaveSettings("视觉检测线", "P-001");

            // A second instance reads from the database file, not from the first instance's
            // memory.
            var reopened = new BomRepository(null);
            List<Workstation> loaded = reopened.LoadAll();

            Assert.Equal(new[] { "工位 B", "工位 A" }, loaded.Select(s => s.Name).ToArray());
            Assert.Equal(stations[0].Id, loaded[0].Id);
            // SortOrder 5 comes back as stored; the order of the list comes from the saved list,
            // not from SortOrder.
            Assert.Equal(5, loaded[0].SortOrder);
            Assert.Empty(loaded[1].Materials);
            MaterialRow screw = loaded[0].Materials[0];
            Assert.Equal(("M3-10", "螺钉", "M3x10", "304", 0.1234m, 2.5m, "备注", false),
                (screw.InvCode, screw.InvName, screw.InvStd, screw.SpecNote, screw.LatestCost, screw.Quantity, screw.Remark, screw.IsManual));
            MaterialRow manual = loaded[0].Materials[1];
            // 12345678.9 and 0.1234 come back exactly, so costs keep their decimal digits through
            // storage.
            Assert.Equal((2, "", 12345678.9m, true), (manual.LineNo, manual.InvCode, manual.LatestCost, manual.IsManual));
            Assert.Equal(("视觉检测线", "P-001"), reopened.LoadSettings());

            // SaveAll replaces everything.
            reopened.SaveAll(new List<Workstation> { Station("工位 1", 0) });
            // Only the station from the second SaveAll is left; the earlier stations and their
            // materials are gone.
            Assert.Equal("工位 1", new BomRepository(null).LoadAll().Single().Name);
        }

        [Fact]
        public void CategorySelectionFollowsTheStoredSetting()
        {
            var repository = new BomRepository(null);
            var store = new InventoryCategoryStore(repository);
            // Before Build runs, no category is filtered out.
            Assert.True(store.IsAllowed("ANY"));

            // a-1 and A-2 give categories "a" and "A", which count as one category regardless of
            // case; with B and C that makes three.
            var catalog = new[] { "B-1", "a-1", "A-2", "C" }
                .Select(code => InventorySuggestion.Create(code, "", "", "", 1m)).ToList();

            // With no setting stored, every category is ticked: 3 of 3.
            store.Build(catalog);
            Assert.Equal("已选 3 / 3", store.Summary);

            // An empty setting means nothing is ticked, which is not the same as no setting at
            // all.
            repository.SetSetting(InventoryCategoryStore.SettingKey, "");
            store.Build(catalog);
            Assert.Equal(0, store.SelectedCount);
            Assert.False(store.IsAllowed("a"));

            // The setting is a semicolon list matched without regard to case, so "c;b" ticks C and
            // B.
            repository.SetSetting(InventoryCategoryStore.SettingKey, "c;b");
            store.Build(catalog);
            // Ticked categories sort first, each part by name.
            Assert.Equal(new[] { "B", "C", "a" }, store.Categories.Select(c => c.Name).ToArray());
            Assert.False(store.IsAllowed("A"));
            Assert.True(store.IsAllowed("c"));
            store.Save();
            // Save writes the ticked names in the categories' own case and order.
            Assert.Equal("B;C", repository.GetSetting(InventoryCategoryStore.SettingKey));

            store.Categories.Single(c => c.Name == "a").IsSelected = true;
            Assert.True(store.IsAllowed("A"));
            store.Save();
            // With every category ticked, Save writes "*" instead of listing them, and a later
            // Build reads it back as all three.
            Assert.Equal("*", repository.GetSetting(InventoryCategoryStore.SettingKey));
            store.Build(catalog);
            Assert.Equal(3, store.SelectedCount);
        }

        [Fact]
        public void BackupsAreDailyAndSnapshotsAlwaysNew()
        {
            var repository = new BomRepository(null);
            // Nothing has been saved yet, so EnsureDaily returns null and no path.
            Assert.Null(DatabaseBackupService.EnsureDaily(repository));

            repository.SaveAll(new List<Workstation> { Station("工位 1", 0, new MaterialRow { LineNo = 1, InvCode = "X", Quantity = 3m }) });
            string daily = DatabaseBackupService.EnsureDaily(repository);
            Assert.True(File.Exists(daily));
            // A second call on the same day returns null, so there is at most one daily backup.
            Assert.Null(DatabaseBackupService.EnsureDaily(repository));

            string clear = DatabaseBackupService.Snapshot(repository, "clear");
            string import = DatabaseBackupService.Snapshot(repository, "import");
            // Snapshots get a new file each call, and the reason passed in is part of the file
            // name.
            Assert.NotEqual(clear, import);
            Assert.Contains("import", Path.GetFileName(import));
            // Each backup is a complete database that BomRepository can open by path.
            Assert.Equal("X", new BomRepository(clear).LoadAll().Single().Materials.Single().InvCode);
            Assert.Equal(3m, new BomRepository(daily).LoadAll().Single().Materials.Single().Quantity);
        }

        [Fact]
        public void InventoryCacheKeepsNotesBrandCostAndCategory()
        {
            // Before any save, the cache is empty and has no write time.
            Assert.Empty(InventoryCacheService.Load());
            Assert.Null(InventoryCacheService.LastWriteTime());

            // This overload of Create also takes a brand, which the cache must keep.
            InventoryCacheService.Save(new List<InventorySuggestion> { InventorySuggestion.Create("CAM-001", "相机", "5MP", "全局快门", "海康", 1850.55m) });
            InventorySuggestion item = InventoryCacheService.Load().Single();

            Assert.Equal(("CAM-001", "相机", "5MP", "全局快门", "海康", 1850.55m, "CAM"),
                (item.InvCode, item.InvName, item.InvStd, item.SpecNote, item.Brand, item.LatestCost, item.Category));
            // SearchUpper joins code, name, InvStd and SpecNote with spaces; brand and cost are
            // not part of it.
            Assert.Equal("CAM-001 相机 5MP 全局快门", item.SearchUpper);
            Assert.NotNull(InventoryCacheService.LastWriteTime());
        }

        [Fact]
        public void CostsShowOnlyWithTheAdminPassword()
        {
            var repository = new BomRepository(null);
            // Hide resets the static visibility state, which may be left over from another test;
            // while hidden, Mask turns any cost into 0.
            CostVisibility.Hide();
            Assert.Equal(0m, CostVisibility.Mask(9.5m));

            // No password stored yet: the first one given becomes it.
            Assert.True(CostVisibility.TryShow(repository, "s3cret"));
            // The setting now holds the first password given.
            Assert.Equal("s3cret", repository.GetSetting(CostVisibility.PasswordSettingKey));
            Assert.Equal(9.5m, CostVisibility.Mask(9.5m));

            CostVisibility.Hide();
            // A wrong password leaves costs hidden and does not replace the stored password.
            Assert.False(CostVisibility.TryShow(repository, "guess"));
            Assert.False(CostVisibility.IsVisible);
            Assert.Equal(0m, CostVisibility.Mask(9.5m));
            Assert.Equal("s3cret", repository.GetSetting(CostVisibility.PasswordSettingKey));
            // Hide again so that later tests start with costs hidden.
            CostVisibility.Hide();
        }

        [Fact]
        public void OldLogFilesAreCleanedUp()
        {
            // Writing a log entry creates LogDirectory and today's log file.
            LogService.Info("启动");
            string old = Path.Combine(LogService.LogDirectory, "visionbom-20200101.log");
            string other = Path.Combine(LogService.LogDirectory, "notes.log");
            File.WriteAllText(old, "x");
            File.WriteAllText(other, "x");
            // Both files are made 15 days old, past the 14-day limit used below.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-15));
            File.SetLastWriteTime(other, DateTime.Now.AddDays(-15));

            // Cleanup deletes only old files named visionbom-*.log: notes.log stays although it is
            // just as old, and today's log is not old.
            LogService.CleanupOldLogs(14);

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(other));
            Assert.Single(Directory.GetFiles(LogService.LogDirectory, "visionbom-*.log"));
        }
    }
}
