/*
 * Launcher entry point: it records its own path, picks the installed version directory (or an
 * earlier one when the rollback guard decides so), marks the launch, and starts the main program
 * from there without waiting for it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace VisionBomTool.Update
{
    /// <summary>
    /// 启动器入口：登记自身路径，取 app\&lt;current&gt;（连续启动失败时回滚到上一版本），
    /// 没有已安装版本时用启动器旁边的主程序，然后拉起主程序。
    /// </summary>
    public static class Program
    {
        /// <summary>Starts that never reached MarkStarted before the guard rolls back.</summary>
        private const int RollbackThreshold = 2;

        public static int Main(string[] args)
        {
            UpdatePaths.EnsureDirectories();
            UpdatePaths.WriteLauncher(Process.GetCurrentProcess().MainModule.FileName);

            // Used as is when ReadCurrent gives null, that is, when no version is installed under
            // the app directory.
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            string current = UpdatePaths.ReadCurrent();
            if (current != null)
            {
                directory = Path.Combine(UpdatePaths.AppDirectory, current);
                // A null from TryRollback keeps the current version's directory.
                directory = RollbackGuard.TryRollback(directory, RollbackThreshold) ?? directory;
            }

            RollbackGuard.BeginLaunch(directory);
            Process.Start(new ProcessStartInfo(Path.Combine(directory, UpdatePaths.AppExeName))
            {
                WorkingDirectory = directory,
                UseShellExecute = false
            });
            // Returns at once; the started process is neither awaited nor checked.
            return 0;
        }
    }
}
