/*
 * Holds the updater's configuration as a JSON data contract stored in settings.json. Load returns
 * the stored settings with blanks filled by ApplyDefaults. It falls back to CreateDefault's values
 * when the file is missing, blank, unreadable or corrupt. GetManifestUrls turns ManifestUrl and
 * ExtraUrls into the ordered list UpdateClient.Check tries, and Save writes the object back
 * through UpdatePaths.WriteText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace VisionBomTool.Update
{
    /// <summary>
    /// 更新客户端配置
    /// <para>
    /// 持久化于 %LOCALAPPDATA%\VisionBomTool\update\settings.json
    /// 可手工调整（如切换到内网镜像）
    /// </para>
    /// </summary>
    [DataContract]
    public sealed class UpdateSettings
    {
        /// <summary>主更新地址</summary>
        public const string DefaultManifestUrl = "https://manifest-host.example/stable/manifest.json";

        /// <summary>清单 URL（优先取此值）</summary>
        [DataMember(Name = "manifestUrl", EmitDefaultValue = false, Order = 0)]
        public string ManifestUrl { get; set; }

        /// <summary>备用 URL 列表（容灾）</summary>
        [DataMember(Name = "extraUrls", EmitDefaultValue = false, Order = 1)]
        public List<string> ExtraUrls { get; set; }

        /// <summary>通道名（建议 stable / beta）</summary>
        [DataMember(Name = "channel", EmitDefaultValue = false, Order = 2)]
        public string Channel { get; set; }

        /// <summary>请求超时秒数</summary>
        [DataMember(Name = "timeoutSeconds", EmitDefaultValue = false, Order = 3)]
        public int TimeoutSeconds { get; set; }

        /// <summary>是否启动时静默检查更新</summary>
        [DataMember(Name = "autoCheck", EmitDefaultValue = false, Order = 4)]
        public bool AutoCheck { get; set; }

        /// <summary>生成默认配置</summary>
        public static UpdateSettings CreateDefault()
        {
            // The defaults are the built-in manifest URL, channel stable, a 3 second timeout and
            // automatic checks on. ExtraUrls stays null.
            return new UpdateSettings
            {
                ManifestUrl = DefaultManifestUrl,
                Channel = "stable",
                TimeoutSeconds = 3,
                AutoCheck = true
            };
        }

        /// <summary>读取更新配置，文件不存在或损坏时返回默认配置</summary>
        public static UpdateSettings Load()
        {
            try
            {
                string text = UpdatePaths.ReadText(UpdatePaths.SettingsFile);
                // Only a missing or blank file writes defaults back to disk. A corrupt file falls
                // to the catch below and is left as it is, with defaults returned.
                if (string.IsNullOrWhiteSpace(text))
                {
                    UpdateSettings defaults = CreateDefault();
                    defaults.Save();
                    return defaults;
                }

                var serializer = new DataContractJsonSerializer(typeof(UpdateSettings));
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                {
                    var loaded = serializer.ReadObject(stream) as UpdateSettings;
                    // A JSON null yields no object; defaults are returned but not saved.
                    if (loaded == null) return CreateDefault();
                    // Fields absent from the JSON come back as null, zero or false and are filled
                    // here. AutoCheck is not touched, so an absent autoCheck means false.
                    loaded.ApplyDefaults();
                    return loaded;
                }
            }
            catch
            {
                return CreateDefault();
            }
        }

        /// <summary>缺省字段补齐</summary>
        public void ApplyDefaults()
        {
            // Only blank or non-positive values are replaced, so a TimeoutSeconds of 0 or -5
            // becomes 3. ExtraUrls and AutoCheck keep whatever was loaded.
            if (string.IsNullOrWhiteSpace(ManifestUrl)) ManifestUrl = DefaultManifestUrl;
            if (string.IsNullOrWhiteSpace(Channel)) Channel = "stable";
            if (TimeoutSeconds <= 0) TimeoutSeconds = 3;
        }

        /// <summary>把主地址与备用地址合并成地址列表</summary>
        public string[] GetManifestUrls()
        {
            var list = new List<string>();
            // The primary URL comes first, then the extra ones in stored order. Each is trimmed
            // and blanks are dropped, but duplicates are kept, so the same URL can be tried twice.
            if (!string.IsNullOrWhiteSpace(ManifestUrl)) list.Add(ManifestUrl.Trim());

            if (ExtraUrls != null)
            {
                foreach (string url in ExtraUrls)
                {
                    if (!string.IsNullOrWhiteSpace(url)) list.Add(url.Trim());
                }
            }

            return list.ToArray();
        }

        /// <summary>将配置写回文件</summary>
        public void Save()
        {
            // Serialization and write errors are swallowed, so the caller gets no signal when
            // saving fails.
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(UpdateSettings));
                using (var stream = new MemoryStream())
                {
                    // Members marked EmitDefaultValue false are left out when null, zero or false,
                    // so autoCheck false is not written.
                    serializer.WriteObject(stream, this);
                    UpdatePaths.WriteText(UpdatePaths.SettingsFile, Encoding.UTF8.GetString(stream.ToArray()));
                }
            }
            catch
            {
                // 忽略保存失败
            }
        }
    }
}
