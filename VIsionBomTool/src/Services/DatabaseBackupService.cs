using System;
using System.IO;

namespace VIsionBomTool.Services
{
    /// <summary>本地数据库备份：每天一份，以及清空、导入前的快照。备份放在数据库旁的 backups 目录。</summary>
    public static class DatabaseBackupService
    {
        /// <summary>Returns the new copy's path, or null when today's copy exists or there is no database yet.</summary>
        public static string EnsureDaily(BomRepository repository)
        {
            if (!File.Exists(repository.DatabasePath))
            {
                return null;
            }
            string path = Path.Combine(BackupDirectory(repository), "daily-" + DateTime.Now.ToString("yyyyMMdd") + ".db");
            if (File.Exists(path))
            {
                return null;
            }
            repository.BackupTo(path);
            return path;
        }

        /// <summary>Always makes a new copy, named with the time and the reason ("clear", "import").</summary>
        public static string Snapshot(BomRepository repository, string reason)
        {
            string path = Path.Combine(BackupDirectory(repository),
                DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + reason + ".db");
            repository.BackupTo(path);
            return path;
        }

        private static string BackupDirectory(BomRepository repository)
        {
            string directory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(repository.DatabasePath)), "backups");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
