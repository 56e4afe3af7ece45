using System;
using System.IO;
using System.Runtime.Serialization.Json;
using VIsionBomTool.Models;

namespace VIsionBomTool.Services
{
    /// <summary>
    /// U8 配置的读写（每用户一份 JSON）。没有文件时 Load 返回 null，由启动流程打开首次配置向导。
    /// </summary>
    public sealed class ConfigService
    {
        /// <summary>
        /// The per-user data folder that every local file of the program lives in, logs included.
        /// </summary>
        public static string DataDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VisionBomTool");
            }
        }

        public static string ConfigFilePath
        {
            get { return Path.Combine(DataDirectory, "u8config.json"); }
        }

        public U8Config Load()
        {
            if (!File.Exists(ConfigFilePath))
            {
                return null;
            }
            try
            {
                using (FileStream stream = File.OpenRead(ConfigFilePath))
                {
                    return (U8Config)new DataContractJsonSerializer(typeof(U8Config)).ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                // An unreadable file is treated like a missing one, so start-up goes on.
                LogService.Error("读取 U8 配置失败：" + ConfigFilePath, ex);
                return null;
            }
        }

        public void Save(U8Config config)
        {
            config.UpdatedAt = DateTime.Now;
            Directory.CreateDirectory(DataDirectory);
            using (FileStream stream = new FileStream(ConfigFilePath, FileMode.Create, FileAccess.Write))
            {
                new DataContractJsonSerializer(typeof(U8Config)).WriteObject(stream, config);
            }
        }
    }
}
