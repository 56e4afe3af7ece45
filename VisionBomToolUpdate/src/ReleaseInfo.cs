/*
 * Describes one release as listed in the update manifest: a JSON data contract whose member order
 * is fixed by Order, plus helpers for version parsing and size display.
 */
using System;
using System.Runtime.Serialization;

namespace VisionBomTool.Update
{
    /// <summary>
    /// 单个版本信息，序列化时会按声明顺序输出
    /// </summary>
    [DataContract]
    public sealed class ReleaseInfo
    {
        /// <summary>版本号，例如 1.2.3</summary>
        [DataMember(Name = "version", Order = 0)]
        public string Version { get; set; }

        /// <summary>此版本要求的最低程序版本</summary>
        [DataMember(Name = "minVersion", EmitDefaultValue = false, Order = 1)]
        public string MinVersion { get; set; }

        /// <summary>下载地址，支持绝对 URL 或相对于清单地址的路径</summary>
        [DataMember(Name = "package", Order = 2)]
        public string Package { get; set; }

        /// <summary>安装包字节大小，<c>0</c> 表示未知</summary>
        [DataMember(Name = "size", Order = 3)]
        public long Size { get; set; }

        /// <summary>安装包 SHA256，用于下载完成后的完整性校验</summary>
        [DataMember(Name = "sha256", Order = 4)]
        public string Sha256 { get; set; }

        /// <summary>是否强制升级</summary>
        [DataMember(Name = "mandatory", Order = 5)]
        public bool Mandatory { get; set; }

        /// <summary>发布说明（展示给用户，可为空）</summary>
        [DataMember(Name = "notes", EmitDefaultValue = false, Order = 6)]
        public string Notes { get; set; }

        /// <summary>版本号解析后的 <see cref="Version"/>，解析失败返回 0.0.0.0</summary>
        public Version ToVersion()
        {
            return VersionUtil.Parse(Version);
        }

        /// <summary>
        /// 单位 MB 的文本描述；<c>size</c> 没填时返回短横线
        /// </summary>
        public string SizeText
        {
            get
            {
                // A Size of zero or below means unknown and shows a dash.
                if (Size <= 0) return "-";
                // Bytes become megabytes by dividing by 1024 twice, formatted with one decimal in
                // the current culture: 1572864 bytes shows as 1.5 MB.
                return (Size / 1024.0 / 1024.0).ToString("0.0") + " MB";
            }
        }
    }
}
