using System.Runtime.Serialization;

namespace VisionBomTool.Update
{
    /// <summary>
    /// 远端清单根节点
    /// </summary>
    [DataContract]
    public sealed class UpdateManifest
    {
        /// <summary>清单结构版本号</summary>
        [DataMember(Name = "schema", Order = 0)]
        public int Schema { get; set; }

        /// <summary>发布通道名（如 stable / beta），与 UpdateSettings.Channel 对应</summary>
        [DataMember(Name = "channel", Order = 1)]
        public string Channel { get; set; }

        /// <summary>最新版本信息</summary>
        [DataMember(Name = "latest", Order = 2)]
        public ReleaseInfo Latest { get; set; }

        /// <summary>
        /// 更新包下载地址列表，优先于 latest 段的 package 使用
        /// </summary>
        [DataMember(Name = "urls", EmitDefaultValue = false, Order = 3)]
        public string[] Urls { get; set; }

        /// <summary>
        /// <see cref="Latest"/> 对应的 RSA-SHA256 签名（base64）
        /// <para>
        /// 签名计算方式见 <see cref="UpdateSignature.Canonicalize"/>
        /// </para>
        /// </summary>
        [DataMember(Name = "signature", Order = 4)]
        public string Signature { get; set; }
    }
}
