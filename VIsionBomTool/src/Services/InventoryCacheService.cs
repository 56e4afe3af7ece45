using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using VIsionBomTool.Models;

namespace VIsionBomTool.Services
{
    /// <summary>本机存货缓存：最近一次从 U8 载入或从文件导入的存货档案。</summary>
    public static class InventoryCacheService
    {
        public static string CacheFilePath
        {
            get { return Path.Combine(ConfigService.DataDirectory, "inventory-cache.json"); }
        }

        public static List<InventorySuggestion> Load()
        {
            if (!File.Exists(CacheFilePath))
            {
                return new List<InventorySuggestion>();
            }
            List<InventorySuggestion> stored;
            using (FileStream stream = File.OpenRead(CacheFilePath))
            {
                stored = (List<InventorySuggestion>)new DataContractJsonSerializer(typeof(List<InventorySuggestion>)).ReadObject(stream);
            }
            // Category and the search fields are not stored; Create rebuilds them.
            return (stored ?? new List<InventorySuggestion>())
                .Select(x => InventorySuggestion.Create(x.InvCode, x.InvName, x.InvStd, x.SpecNote, x.Brand, x.LatestCost))
                .ToList();
        }

        public static void Save(List<InventorySuggestion> items)
        {
            Directory.CreateDirectory(ConfigService.DataDirectory);
            // Written to a temporary file first, so a failed write leaves the old cache intact;
            // File.Replace then swaps it in one step, so the cache is never missing in between.
            string tempPath = CacheFilePath + ".tmp";
            using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            {
                new DataContractJsonSerializer(typeof(List<InventorySuggestion>)).WriteObject(stream, items);
            }
            if (File.Exists(CacheFilePath))
            {
                File.Replace(tempPath, CacheFilePath, null);
            }
            else
            {
                File.Move(tempPath, CacheFilePath);
            }
        }

        public static DateTime? LastWriteTime()
        {
            return File.Exists(CacheFilePath) ? File.GetLastWriteTime(CacheFilePath) : (DateTime?)null;
        }
    }
}
