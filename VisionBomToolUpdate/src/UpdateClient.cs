/*
 * Checks update manifests and downloads packages over HTTPS. Check walks the configured manifest
 * URLs in order, fetching each with HttpGet, parsing it with ParseManifest and verifying its
 * signature through UpdateSignature. The first URL that passes fills an UpdateCheckResult, with
 * the package URL resolved relative to that manifest. A failure only moves on to the next URL, and
 * the last error is reported if none passes. Download streams a package to a .part file and
 * renames it when complete, and Sha256File gives the lowercase hex hash that PackageInstaller
 * compares with the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VisionBomTool.Update
{
    /// <summary>检查更新的结果</summary>
    public sealed class UpdateCheckResult
    {
        /// <summary>是否检测到有可用更新</summary>
        public bool HasUpdate { get; set; }

        /// <summary>是否强制升级</summary>
        public bool Mandatory { get; set; }

        /// <summary>最新版本信息（即使无更新也可能返回，便于展示当前已是最新）</summary>
        public ReleaseInfo Release { get; set; }

        /// <summary>最终更新包地址（已经拼成绝对 URL）</summary>
        public string PackageUrl { get; set; }

        /// <summary>清单实际来源（方便日志排查）</summary>
        public string ManifestSource { get; set; }

        /// <summary>拉取或解析失败时的错误消息</summary>
        public string Error { get; set; }

        /// <summary>用户跳过的版本是否命中</summary>
        public bool Skipped { get; set; }
    }

    /// <summary>
    /// 更新 HTTPS 客户端
    /// <para>
    /// 直连清单 URL 解析
    /// </para>
    /// </summary>
    public static class UpdateClient
    {
        /// <summary>统一 User-Agent，便于运维排查</summary>
        public const string UserAgent = "VisionBomTool-Updater/1.0";

        /// <summary>
        /// 对老系统强制启用 TLS 1.2，否则 https 请求会直接失败
        /// </summary>
        static UpdateClient()
        {
            try
            {
                // The flag is OR-ed in so protocols already enabled stay enabled. Running in the
                // static constructor sets it before any request made through this class.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
                // 极少数场景下读不到该枚举，忽略
            }
        }

        /// <summary>
        /// 检查更新
        /// <para>
        /// 按清单顺序尝试所有 URL，第一个可访问即返回
        /// 全部失败时返回 <see cref="UpdateCheckResult.Error"/>
        /// </para>
        /// </summary>
        /// <param name="settings">更新配置</param>
        /// <param name="currentVersion">当前程序版本</param>
        /// <param name="skippedVersion">用户选择“跳过此版本”的记录</param>
        /// <returns>更新检查结果，不会抛出异常</returns>
        public static UpdateCheckResult Check(UpdateSettings settings, Version currentVersion, string skippedVersion)
        {
            var result = new UpdateCheckResult();
            // A null settings object and an empty URL list give the same error result, and no
            // request is made.
            if (settings == null)
            {
                result.Error = "未配置更新地址。";
                return result;
            }

            string[] urls = settings.GetManifestUrls();
            if (urls.Length == 0)
            {
                result.Error = "未配置更新地址。";
                return result;
            }

            // The timeout has a floor of one second: TimeoutSeconds 3 gives 3000 ms, while 0 or a
            // negative value gives 1000 ms. It covers both the response and each read.
            int timeoutMs = Math.Max(1000, settings.TimeoutSeconds * 1000);
            string lastError = null;

            foreach (string url in urls)
            {
                // Non-HTTPS entries are skipped, not fetched, and only recorded as the last error,
                // so a later HTTPS URL can still succeed.
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    lastError = "更新地址必须使用 HTTPS。";
                    continue;
                }

                try
                {
                    // Network errors, non-success HTTP statuses and malformed JSON all throw here.
                    // The catch below keeps the message and tries the next URL.
                    byte[] payload = HttpGet(url, timeoutMs);
                    UpdateManifest manifest = ParseManifest(payload);
                    if (manifest == null || manifest.Latest == null)
                    {
                        lastError = "清单格式不正确。";
                        continue;
                    }

                    string signatureError;
                    // A manifest whose latest section does not match its signature is skipped just
                    // like an unreachable one.
                    if (!UpdateSignature.Verify(manifest.Latest, manifest.Signature, out signatureError))
                    {
                        lastError = signatureError;
                        continue;
                    }

                    // The release is filled in even when it is not newer, so callers can show the
                    // latest version.
                    result.Release = manifest.Latest;
                    result.ManifestSource = url;
                    result.PackageUrl = ResolvePackageUrl(url, manifest);
                    result.HasUpdate = VersionUtil.IsNewer(manifest.Latest.Version, currentVersion);
                    // Mandatory is computed apart from HasUpdate, so it can be true even when no
                    // newer version is offered.
                    result.Mandatory = VersionUtil.IsMandatoryFor(manifest.Latest, currentVersion);

                    // 用户跳过的版本若正是新版，则不再提示
                    if (result.HasUpdate && !string.IsNullOrWhiteSpace(skippedVersion) &&
                        string.Equals(skippedVersion.Trim(), manifest.Latest.Version.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Suppression applies only when the skipped text equals the latest version
                        // after trimming, ignoring case. Skipping 1.2.3 hides 1.2.3, but a later
                        // 1.2.4 is offered again, and Mandatory is left as computed.
                        result.Skipped = true;
                        result.HasUpdate = false;
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                }
            }

            // Reached only when no URL passed; a generic message covers the case where no error
            // text was captured.
            result.Error = lastError ?? "检查更新失败。";
            return result;
        }

        /// <summary>
        /// 计算下载地址
        /// </summary>
        /// <param name="manifestUrl">清单 URL</param>
        /// <param name="manifest">清单内容</param>
        /// <returns>下载 URL</returns>
        private static string ResolvePackageUrl(string manifestUrl, UpdateManifest manifest)
        {
            // 优先使用清单中的第一个有效地址，相对路径按清单地址解析
            if (manifest.Urls != null)
            {
                // The first non-blank entry of Urls wins over latest.package, and later entries
                // are never tried. A value starting with http in any case is used as is, so a
                // plain http address passes here and is refused later by Download. Anything else
                // is resolved against the manifest URL: .../stable/manifest.json with pkg/a.zip
                // gives .../stable/pkg/a.zip. Without a usable entry, package is resolved the same
                // way, or null when blank.
                foreach (string candidate in manifest.Urls)
                {
                    if (string.IsNullOrWhiteSpace(candidate)) continue;
                    return candidate.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? candidate
                        : new Uri(new Uri(manifestUrl), candidate).ToString();
                }
            }

            // 没有备用地址时，按清单地址解析 package 路径
            return string.IsNullOrWhiteSpace(manifest.Latest.Package)
                ? null
                : new Uri(new Uri(manifestUrl), manifest.Latest.Package).ToString();
        }

        /// <summary>HTTP GET，返回响应体</summary>
        private static byte[] HttpGet(string url, int timeoutMs)
        {
            // Caching is disabled so each check sees the live manifest. Timeout bounds the wait
            // for the response, and ReadWriteTimeout bounds each read of the body.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.UserAgent = UserAgent;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                // The whole body is buffered in memory before parsing; a null stream yields an
                // empty array, which then fails to parse.
                if (stream != null) stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>解析清单 JSON</summary>
        public static UpdateManifest ParseManifest(byte[] payload)
        {
            var serializer = new DataContractJsonSerializer(typeof(UpdateManifest));
            using (var stream = new MemoryStream(payload))
            {
                // The cast gives null if the object read is not an UpdateManifest, while malformed
                // JSON throws instead.
                return serializer.ReadObject(stream) as UpdateManifest;
            }
        }

        /// <summary>序列化清单</summary>
        public static byte[] SerializeManifest(UpdateManifest manifest)
        {
            var serializer = new DataContractJsonSerializer(typeof(UpdateManifest));
            using (var stream = new MemoryStream())
            {
                // Members are written in their DataMember Order, the same contract ParseManifest
                // reads.
                serializer.WriteObject(stream, manifest);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// 下载更新包到本地
        /// </summary>
        /// <param name="url">下载地址</param>
        /// <param name="destination">临时文件路径</param>
        /// <param name="progress">进度回调</param>
        /// <param name="token">取消令牌</param>
        /// <returns>写入文件大小（字节）</returns>
        public static long Download(string url, string destination, IProgress<double> progress, CancellationToken token)
        {
            // A blank or non-HTTPS URL throws before anything is created on disk. This includes
            // the null that ResolvePackageUrl returns when the manifest names no package.
            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("安装包地址必须使用 HTTPS。");

            string directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // 先写到 .part，全部成功后再改成正式文件名
            string partPath = destination + ".part";
            long written = 0;

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                // These timeouts are fixed and ignore settings: 30 s for the response and 60 s for
                // each read.
                request.Timeout = 30000;
                request.ReadWriteTimeout = 60000;
                request.UserAgent = UserAgent;

                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // ContentLength is -1 when the server sends no length, and then only the final
                    // 1.0 is reported.
                    long totalLength = response.ContentLength;
                    var buffer = new byte[80 * 1024];
                    int read;
                    // MinValue makes the first chunk report at once, and after that reports come
                    // at most about every 120 ms.
                    DateTime lastProgressAt = DateTime.MinValue;

                    while (input != null && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Cancellation is checked after each read, before that chunk is written.
                        // The resulting OperationCanceledException reaches the catch, which
                        // deletes the .part file.
                        token.ThrowIfCancellationRequested();

                        output.Write(buffer, 0, read);
                        written += read;

                        // 距离上次上报超过 120ms 才上报，防止高频刷新造成 UI 卡顿
                        if (progress != null && totalLength > 0 && (DateTime.UtcNow - lastProgressAt).TotalMilliseconds > 120)
                        {
                            lastProgressAt = DateTime.UtcNow;
                            // Capped at 1.0 in case more bytes arrive than the announced length.
                            progress.Report(Math.Min(1.0, (double)written / totalLength));
                        }
                    }

                    if (progress != null) progress.Report(1.0);
                    output.Flush();
                }

                if (File.Exists(destination)) File.Delete(destination);
                File.Move(partPath, destination);
                // Returns the bytes actually written, which may differ from ContentLength; size
                // checking is left to PackageInstaller.
                return written;
            }
            catch
            {
                // Any failure, cancellation included, removes the partial file and rethrows.
                TryDelete(partPath);
                throw;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>计算文件的 SHA256，结果是小写十六进制字符串</summary>
        public static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(64);
                // Each byte becomes two lowercase hex digits, giving 64 characters for SHA-256.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
