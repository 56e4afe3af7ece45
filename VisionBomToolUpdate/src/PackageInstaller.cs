/*
 * Installs an update zip as a new version directory under the app folder and makes it current.
 * Install first checks the zip against the size and SHA-256 in the ReleaseInfo. It then extracts
 * the zip into a sibling directory ending in .tmp, and only after the main exe is found there
 * renames that directory to its final name. The directory name is then written to current.txt
 * through UpdatePaths, and only after that are old version directories pruned, so the new one is
 * already protected as current. A failure before the rename removes the .tmp directory and leaves
 * current.txt untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace VisionBomTool.Update
{
    /// <summary>
    /// 将下载 / 本地的更新包解压到 <c>app\&lt;version&gt;_&lt;sha&gt;</c> (staging)，
    /// 校验通过后重命名为最终目录，再原子切换 <c>current.txt</c>
    /// <para>
    /// 任何步骤一旦失败，staging 目录会被清理，当前版本不受影响
    /// </para>
    /// </summary>
    public static class PackageInstaller
    {
        /// <summary>解压后允许的最大体积，防御 zip 炸弹</summary>
        private const long MaxExtractedBytes = 500L * 1024 * 1024;

        /// <summary>
        /// 安装更新包
        /// <para>
        /// 返回最终目录绝对路径
        /// </para>
        /// </summary>
        /// <param name="zipPath">更新包路径</param>
        /// <param name="release">清单中的版本信息（可用于校验）</param>
        /// <param name="keepVersions">安装完成后保留的最大版本数</param>
        /// <returns>安装后的绝对路径</returns>
        public static string Install(string zipPath, ReleaseInfo release, int keepVersions)
        {
            // A null release throws at once, and the zip must exist before any hashing or
            // extraction starts.
            if (release == null) throw new ArgumentNullException("release");
            if (!File.Exists(zipPath)) throw new FileNotFoundException("安装包不存在。", zipPath);

            var info = new FileInfo(zipPath);
            // A Size of 0 or below means unknown and skips this check. Otherwise any byte
            // difference cancels the install before the slower hash is computed.
            if (release.Size > 0 && info.Length != release.Size)
                throw new InvalidDataException("安装包大小与清单不一致，已取消升级。");

            // A blank Sha256 skips hash checking entirely, so the zip is then accepted on size
            // alone.
            if (!string.IsNullOrWhiteSpace(release.Sha256))
            {
                string actual = UpdateClient.Sha256File(zipPath);
                // Sha256File yields lowercase hex, and the manifest value is trimmed and compared
                // ignoring case, so upper-case hex in the manifest still matches.
                if (!string.Equals(actual, release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("安装包校验失败，已取消升级。");
            }

            UpdatePaths.EnsureDirectories();
            // Both directories come from the release. For example, version 1.2.3 with a hash
            // beginning a1b2c3d4 gives app\1.2.3_a1b2c3d4 and app\1.2.3_a1b2c3d4.tmp.
            string dirName = BuildDirectoryName(release);
            string targetDir = Path.Combine(UpdatePaths.AppDirectory, dirName);
            string stagingDir = targetDir + ".tmp";

            // Leftovers from an earlier interrupted install at the same staging path are removed
            // so extraction starts from an empty directory.
            DeleteDirectory(stagingDir);
            Directory.CreateDirectory(stagingDir);

            try
            {
                ExtractSafely(zipPath, stagingDir);
                // The .ready marker holds the release version, or an empty string when Version is
                // null. It is written before the rename, so the final directory has it from the
                // moment it appears.
                File.WriteAllText(Path.Combine(stagingDir, UpdatePaths.ReadyMarker), release.Version ?? string.Empty);

                // A package without the main exe at its root is rejected and cleaned up like any
                // other failure.
                if (!File.Exists(Path.Combine(stagingDir, UpdatePaths.AppExeName)))
                    throw new InvalidDataException("安装包内缺少主程序，已取消升级。");

                // Reinstalling the same version replaces its directory. DeleteDirectory swallows
                // errors, so if a file there is locked the old directory stays and Directory.Move
                // throws because the destination exists. The catch below then removes the staging
                // copy.
                DeleteDirectory(targetDir);
                Directory.Move(stagingDir, targetDir);
            }
            catch
            {
                // 失败清理 staging，当前版本不受影响
                DeleteDirectory(stagingDir);
                throw;
            }

            // current.txt switches only after the final directory is complete; if this write
            // throws, the new directory stays on disk but is not current.
            UpdatePaths.WriteCurrent(dirName);
            // Pruning never throws, so a failed cleanup does not fail an otherwise finished
            // install.
            CleanupOldVersions(keepVersions);
            return targetDir;
        }

        /// <summary>目录名：<c>版本号_sha 前 8 位</c></summary>
        public static string BuildDirectoryName(ReleaseInfo release)
        {
            // Blank values fall back to 0.0.0 and unknown, and a hash shorter than 8 characters is
            // used whole. Case is kept as given in the manifest.
            string version = string.IsNullOrWhiteSpace(release.Version) ? "0.0.0" : release.Version.Trim();
            string sha = string.IsNullOrWhiteSpace(release.Sha256) ? "unknown" : release.Sha256.Trim();
            string shortSha = sha.Length >= 8 ? sha.Substring(0, 8) : sha;
            return version + "_" + shortSha;
        }

        /// <summary>切换当前版本</summary>
        public static void Activate(string directoryName)
        {
            // Points current.txt at a directory name without checking that the directory exists or
            // is ready.
            UpdatePaths.WriteCurrent(directoryName);
        }

        /// <summary>
        /// 安全解压：拒绝目录穿越与绝对路径
        /// </summary>
        private static void ExtractSafely(string zipPath, string destination)
        {
            // The base gets a trailing separator so the prefix test below cannot match a sibling:
            // with base ...\x.tmp\, a path under ...\x.tmp2\ does not start with it.
            string fullBase = Path.GetFullPath(destination);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                fullBase += Path.DirectorySeparatorChar;

            long total = 0;
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string name = entry.FullName ?? string.Empty;
                    if (name.Length == 0) continue;

                    // 拒绝绝对路径与目录穿越
                    if (name.Contains("..") || name.StartsWith("/") || name.StartsWith("\\") ||
                        name.Contains(":") || Path.IsPathRooted(name))
                        throw new InvalidDataException("安装包包含非法路径，已取消升级：" + name);

                    // After the name checks, the combined path is normalised and must still lie
                    // under the base; the comparison ignores case.
                    string outputPath = Path.GetFullPath(Path.Combine(destination, name));
                    if (!outputPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("安装包包含越界路径，已取消升级：" + name);

                    // 显式目录项
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // An entry whose Name, the part after the last slash, is empty is a folder
                        // entry. It only creates the directory and adds nothing to the size total.
                        Directory.CreateDirectory(outputPath);
                        continue;
                    }

                    // The running total uses each entry's declared uncompressed Length. It stops
                    // the install once the total passes 500 MB (524,288,000 bytes), before that
                    // entry is written.
                    total += entry.Length;
                    if (total > MaxExtractedBytes)
                        throw new InvalidDataException("安装包解压后体积异常，已取消升级。");

                    string parent = Path.GetDirectoryName(outputPath);
                    // Parent folders are created here because an archive need not contain explicit
                    // directory entries.
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

                    // Overwrite is on, so a later entry with the same path replaces an earlier
                    // one.
                    entry.ExtractToFile(outputPath, true);
                }
            }
        }

        /// <summary>
        /// 清理旧版本目录，仅保留最新 <paramref name="keepVersions"/> 个
        /// <para>
        /// 当前指向的目录永远不会被删除
        /// </para>
        /// </summary>
        public static void CleanupOldVersions(int keepVersions)
        {
            try
            {
                // With no current version recorded nothing is deleted, since the protected
                // directory would be unknown.
                string current = UpdatePaths.ReadCurrent();
                if (string.IsNullOrEmpty(current) || !Directory.Exists(UpdatePaths.AppDirectory))
                    return;

                // Candidates are all subdirectories except staging .tmp ones and the current one,
                // newest last-write time first.
                List<string> dirs = Directory.GetDirectories(UpdatePaths.AppDirectory)
                    .Select(Path.GetFileName)
                    .Where(name => name != null && !name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    .Where(name => !string.Equals(name, current, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(name => GetDirectoryTimestamp(Path.Combine(UpdatePaths.AppDirectory, name)))
                    .ToList();

                // keepVersions 包含当前版本，所以可额外保留 keepVersions - 1 个旧目录
                int willKeepOld = Math.Max(0, keepVersions - 1);
                // keepVersions 3 keeps the two newest old directories and deletes from index 2 on;
                // keepVersions 0 or 1 deletes every old directory.
                for (int i = willKeepOld; i < dirs.Count; i++)
                {
                    DeleteDirectory(Path.Combine(UpdatePaths.AppDirectory, dirs[i]));
                }
            }
            catch
            {
                // 清理失败不影响使用
            }
        }

        private static DateTime GetDirectoryTimestamp(string path)
        {
            // An unreadable timestamp becomes DateTime.MinValue, which sorts last and so is pruned
            // first.
            try { return Directory.GetLastWriteTimeUtc(path); }
            catch { return DateTime.MinValue; }
        }

        private static void DeleteDirectory(string path)
        {
            try
            {
                // Deletes recursively, and a missing path is a no-op. Any error, such as a locked
                // file, is swallowed, so callers cannot tell whether deletion happened.
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            catch
            {
                // 忽略删除失败，例如某个文件被占用
            }
        }
    }
}
