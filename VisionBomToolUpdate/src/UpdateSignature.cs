/*
 * Signs and verifies the latest section of an update manifest with RSA over SHA-256. Both sides
 * first turn the ReleaseInfo into the same bytes with Canonicalize, a hand-built JSON string with
 * a fixed field order. The signature therefore does not depend on how a serializer orders or
 * formats members. Verify uses a public key stored as an embedded XML resource and reports
 * problems through an error string, while CreateSignedManifest signs with a private key XML and
 * packs the result into an UpdateManifest. Only latest enters the signed bytes; urls, channel and
 * schema do not.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace VisionBomTool.Update
{
    /// <summary>
    /// 更新清单签名校验器
    /// <para>
    /// 使用 RSA-SHA256。私钥只在打包机上使用，公钥编译进启动器
    /// 即使更新通道被劫持，攻击者也无法伪造可通过校验的清单
    /// </para>
    /// </summary>
    public static class UpdateSignature
    {
        /// <summary>公钥资源名；编译期嵌入</summary>
        private const string PublicKeyResource = "VisionBomTool.Update.PublicKey.xml";

        /// <summary>
        /// 生成待签名的标准化字节串
        /// <para>
        /// 不能使用 JSON 反序列化的结果直接 ToString，否则字段顺序漂移 -> 签名不一致
        /// </para>
        /// </summary>
        /// <param name="release">待签名 ReleaseInfo</param>
        /// <returns>UTF-8 编码的签名原文</returns>
        public static byte[] Canonicalize(ReleaseInfo release)
        {
            // A null release yields empty bytes. Verify rejects null before reaching this, but
            // CreateSignedManifest would sign the empty input.
            if (release == null) return new byte[0];

            var sb = new StringBuilder(256);
            // For version 1.2.3, package a.zip, size 1024 and empty optional fields the text is
            // {"version":"1.2.3","minVersion":"","package":"a.zip","size":1024,"sha256":"...","mandatory":false,"notes":""}.
            // Changing names, order or formatting here makes every existing signature stop
            // matching.
            sb.Append('{');
            AppendProperty(sb, "version", release.Version, true);
            // Null and empty are signed alike for every string field, since AppendEscaped writes
            // nothing for null.
            AppendProperty(sb, "minVersion", release.MinVersion ?? string.Empty, false);
            AppendProperty(sb, "package", release.Package, false);
            // Size and mandatory are written unquoted, and the invariant culture keeps the digits
            // plain whatever the machine's locale.
            sb.Append(",\"size\":").Append(release.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendProperty(sb, "sha256", release.Sha256, false);
            sb.Append(",\"mandatory\":").Append(release.Mandatory ? "true" : "false");
            AppendProperty(sb, "notes", release.Notes ?? string.Empty, false);
            sb.Append('}');

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>追加一个字符串属性</summary>
        private static void AppendProperty(StringBuilder builder, string name, string value, bool first)
        {
            // The first flag suppresses the leading comma, so only version passes true.
            if (!first) builder.Append(',');
            builder.Append('"').Append(name).Append("\":\"");
            AppendEscaped(builder, value);
            builder.Append('"');
        }

        /// <summary>最小版 JSON 字符串转义</summary>
        private static void AppendEscaped(StringBuilder builder, string value)
        {
            if (value == null) return;

            foreach (char c in value)
            {
                switch (c)
                {
                    // Quote, backslash and the five short escapes are written in their JSON forms.
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            builder.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            builder.Append(c);
                        break;
                }
            }
        }

        /// <summary>
        /// 加载内置公钥
        /// <para>
        /// 内置时以嵌入资源方式存放，部署时不必再单独配置
        /// </para>
        /// </summary>
        /// <returns>XML 格式公钥，未内置时返回 null</returns>
        public static string LoadPublicKeyXml()
        {
            Assembly asm = typeof(UpdateSignature).Assembly;
            using (Stream stream = asm.GetManifestResourceStream(PublicKeyResource))
            {
                // A missing resource gives null, which Verify reports as no built-in key.
                if (stream == null) return null;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 校验清单签名
        /// </summary>
        /// <param name="release">latest 段</param>
        /// <param name="signatureBase64">base64 RSA-SHA256 签名</param>
        /// <param name="error">失败时返回原因</param>
        /// <returns>校验是否通过</returns>
        public static bool Verify(ReleaseInfo release, string signatureBase64, out string error)
        {
            error = null;

            if (release == null)
            {
                error = "清单缺少版本信息。";
                return false;
            }
            // The checks run in order: missing release, missing signature, missing key. Each sets
            // its own error and returns false before any RSA work.
            if (string.IsNullOrWhiteSpace(signatureBase64))
            {
                error = "清单缺少签名。";
                return false;
            }

            string publicKeyXml = LoadPublicKeyXml();
            if (string.IsNullOrWhiteSpace(publicKeyXml))
            {
                error = "程序未内置更新公钥。";
                return false;
            }

            try
            {
                using (var provider = new RSACryptoServiceProvider())
                {
                    // Parsing the key, decoding the base64 and verifying can throw, and the catch
                    // turns that into an error message, so Verify does not throw.
                    provider.FromXmlString(publicKeyXml);

                    byte[] payload = Canonicalize(release);
                    byte[] signature = Convert.FromBase64String(signatureBase64);

                    // With RSACryptoServiceProvider and SHA256 this hashes the canonical bytes and
                    // checks a PKCS#1 v1.5 signature against them.
                    bool ok = provider.VerifyData(payload, "SHA256", signature);
                    if (!ok) error = "清单签名校验失败，已忽略该更新。";
                    return ok;
                }
            }
            catch (Exception ex)
            {
                error = "签名校验异常：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 生成签名清单
        /// </summary>
        public static UpdateManifest CreateSignedManifest(ReleaseInfo release, string[] urls, string channel, int schema, string privateKeyXml)
        {
            // Unlike Verify, this method throws: for a blank key here, and for an invalid key from
            // FromXmlString.
            if (string.IsNullOrWhiteSpace(privateKeyXml))
                throw new ArgumentException("缺少签名私钥。", "privateKeyXml");

            using (var provider = new RSACryptoServiceProvider())
            {
                provider.FromXmlString(privateKeyXml);

                byte[] payload = Canonicalize(release);
                byte[] signature = provider.SignData(payload, "SHA256");

                // Latest holds the same ReleaseInfo instance that was signed, so changing it
                // afterwards makes the signature stop matching.
                return new UpdateManifest
                {
                    Schema = schema,
                    Channel = channel,
                    Latest = release,
                    Urls = urls,
                    Signature = Convert.ToBase64String(signature)
                };
            }
        }
    }
}
