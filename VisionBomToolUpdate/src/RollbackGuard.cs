/*
 * Tracks whether a version directory's launches reach startup and rolls back to a sibling version
 * after repeated failures. BeginLaunch writes a launching marker and raises the directory's
 * failure count before launch. MarkStarted writes a started marker, removes the launching marker
 * and zeroes the count. TryRollback reads that count, keyed by directory name in the persisted
 * UpdateState. Every method swallows its exceptions.
 */
using System;
using System.IO;

namespace VisionBomTool.Update
{
    public static class RollbackGuard
    {
        /// <summary>
        /// If the process never reaches MarkStarted, the raised count persists. A missing directory
        /// makes WriteAllText throw, so the count is not raised.
        /// </summary>
        public static void BeginLaunch(string directory)
        {
            try
            {
                var name = new DirectoryInfo(directory).Name;
                File.WriteAllText(Path.Combine(directory, UpdatePaths.LaunchingMarker), DateTime.UtcNow.ToString("o"));
                var state = UpdateState.Load();
                state.SetFailureCount(name, state.GetFailureCount(name) + 1);
                state.Save();
            }
            catch { }
        }

        public static void MarkStarted(string directory)
        {
            try
            {
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                    return;
                File.WriteAllText(Path.Combine(directory, UpdatePaths.StartedMarker), DateTime.UtcNow.ToString("o"));
                TryDelete(Path.Combine(directory, UpdatePaths.LaunchingMarker));
                var state = UpdateState.Load();
                state.SetFailureCount(new DirectoryInfo(directory).Name, 0);
                state.Save();
            }
            catch { }
        }

        /// <summary>
        /// Returns the chosen directory path, or null when no rollback happens or anything throws.
        /// </summary>
        public static string TryRollback(string currentDirectory, int threshold)
        {
            try
            {
                if (string.IsNullOrEmpty(currentDirectory))
                    return null;
                var currentName = new DirectoryInfo(currentDirectory).Name;
                var state = UpdateState.Load();
                // The threshold is floored at 2: thresholds of 0 or 1 still need two failures,
                // while 3 needs three.
                if (state.GetFailureCount(currentName) < Math.Max(2, threshold))
                    return null;

                var parent = Directory.GetParent(currentDirectory);
                if (parent == null || !parent.Exists)
                    return null;

                string best = null;
                var bestTime = DateTime.MinValue;
                // Picks the most recently written sibling that has the app executable, skipping
                // the current directory and ".tmp" names. Because the comparison is strict, a tie
                // keeps the first one found.
                foreach (var dir in Directory.GetDirectories(parent.FullName))
                {
                    var name = Path.GetFileName(dir);
                    if (string.Equals(name, currentName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!File.Exists(Path.Combine(dir, UpdatePaths.AppExeName)))
                        continue;
                    var t = Directory.GetLastWriteTimeUtc(dir);
                    if (t > bestTime)
                    {
                        bestTime = t;
                        best = dir;
                    }
                }
                if (best == null)
                    return null;

                // The failures are reset so the selected version starts again from zero.
                UpdatePaths.WriteCurrent(Path.GetFileName(best));
                state.ResetFailures();
                state.Save();
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Best-effort removal. Its errors are ignored.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }
    }
}
