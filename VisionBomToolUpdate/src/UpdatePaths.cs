/*
 * Centralizes the updater's on-disk layout under one root: version folders in app, downloaded
 * packages, launcher state in update, and logs. Every path is recomputed from Root on each access,
 * so setting VISIONBOM_HOME redirects all of them. The text helpers back current.txt,
 * launcher.txt, settings.json and state.json. ReadText treats any read failure as a missing file,
 * and WriteText writes a .tmp file beside the target and swaps it in.
 */
using System;
using System.IO;
using System.Text;

namespace VisionBomTool.Update
{
    /// <summary>
    /// 更新系统涉及的本地路径
    /// <para>
    /// 路径选择考虑两点：(1) 不影响项目对接参数 / 配方数据 (2) 升级必须可原子切换
    /// </para>
    /// </summary>
    public static class UpdatePaths
    {
        /// <summary>主程序名</summary>
        public const string AppExeName = "VIsionBomTool.exe";

        /// <summary>版本目录里的就绪标记</summary>
        public const string ReadyMarker = ".ready";

        /// <summary>拉起标记</summary>
        public const string LaunchingMarker = ".launching";

        /// <summary>启动成功标记</summary>
        public const string StartedMarker = ".started";

        /// <summary>
        /// 根目录：<c>%LOCALAPPDATA%\VisionBomTool</c>
        /// <para>可通过环境变量 VISIONBOM_HOME 覆盖（便于调试）</para>
        /// </summary>
        public static string Root
        {
            get
            {
                // Any non-blank value is used exactly as given, without trimming or making it
                // absolute. Otherwise the root sits under the user's local application data
                // folder.
                string overridden = Environment.GetEnvironmentVariable("VISIONBOM_HOME");
                if (!string.IsNullOrWhiteSpace(overridden)) return overridden;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisionBomTool");
            }
        }

        /// <summary>多版本主程序目录</summary>
        public static string AppDirectory { get { return Path.Combine(Root, "app"); } }

        /// <summary>下载后的安装包暂存目录</summary>
        public static string PackagesDirectory { get { return Path.Combine(Root, "packages"); } }

        /// <summary>启动器自身的状态目录（settings / state / launcher.txt）</summary>
        public static string UpdateDirectory { get { return Path.Combine(Root, "update"); } }

        /// <summary>记录当前激活版本目录名的文件</summary>
        public static string CurrentFile { get { return Path.Combine(AppDirectory, "current.txt"); } }

        /// <summary>登记启动器路径的文件</summary>
        public static string LauncherFile { get { return Path.Combine(UpdateDirectory, "launcher.txt"); } }

        /// <summary>更新配置文件</summary>
        public static string SettingsFile { get { return Path.Combine(UpdateDirectory, "settings.json"); } }

        /// <summary>跳过版本 + 最近一次检查时间 文件</summary>
        public static string StateFile { get { return Path.Combine(UpdateDirectory, "state.json"); } }

        /// <summary>更新日志目录</summary>
        public static string LogDirectory { get { return Path.Combine(Root, "logs"); } }

        /// <summary>确保所有需要的目录都存在</summary>
        public static void EnsureDirectories()
        {
            // The logs folder is not created here. CreateDirectory does nothing for folders that
            // already exist, so this can be called repeatedly.
            Directory.CreateDirectory(AppDirectory);
            Directory.CreateDirectory(PackagesDirectory);
            Directory.CreateDirectory(UpdateDirectory);
        }

        /// <summary>读取当前版本目录名；文件不存在返回 null</summary>
        public static string ReadCurrent()
        {
            string value = ReadText(CurrentFile);
            // Blank content counts as no current version, and surrounding whitespace and line
            // breaks are trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>写入当前版本目录名（先写 .tmp 再 rename）</summary>
        public static void WriteCurrent(string directoryName)
        {
            // Both PackageInstaller.Install and Activate switch versions through this single
            // write.
            WriteText(CurrentFile, directoryName);
        }

        /// <summary>读取已登记的启动器路径；没有登记时返回 null</summary>
        public static string ReadLauncher()
        {
            string value = ReadText(LauncherFile);
            // Uses the same trimming as ReadCurrent; blank means no launcher registered.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>写入启动器路径</summary>
        public static void WriteLauncher(string exePath)
        {
            WriteText(LauncherFile, exePath);
        }

        /// <summary>读取文本文件（UTF-8）</summary>
        public static string ReadText(string path)
        {
            try
            {
                // A missing file and any read error both give null, so callers cannot tell them
                // apart.
                return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>写入文本文件，先落到 .tmp 再 rename</summary>
        public static void WriteText(string path, string value)
        {
            string directory = Path.GetDirectoryName(path);
            // The parent folder is created first, so writing works on a fresh root.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            string tempPath = path + ".tmp";
            // The .tmp file is written as UTF-8 without a byte order mark, overwriting any
            // leftover from an earlier attempt.
            File.WriteAllText(tempPath, value, new UTF8Encoding(false));
            // File.Move will not overwrite, so an existing file is swapped for the temp file in one
            // step by File.Replace, and a reader never finds the file missing.
            if (File.Exists(path)) File.Replace(tempPath, path, null);
            else File.Move(tempPath, path);
        }
    }
}
