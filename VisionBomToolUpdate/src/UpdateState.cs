/*
 * Persists the launcher's own mutable state in state.json: the last check time, the version the
 * user chose to skip, and a count of consecutive failed launches per version directory. Load never
 * throws and gives an empty state for a missing, blank or unreadable file. Callers change the
 * object in memory and then call Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace VisionBomTool.Update
{
    /// <summary>启动失败回滚计数单元</summary>
    [DataContract]
    public sealed class LaunchFailure
    {
        /// <summary>相关版本目录名</summary>
        [DataMember(Name = "dir", Order = 0)]
        public string Directory { get; set; }

        /// <summary>连续失败次数</summary>
        [DataMember(Name = "count", Order = 1)]
        public int Count { get; set; }
    }

    /// <summary>
    /// 启动器自己的可变状态
    /// <para>
    /// 包括：最近一次检查时间、用户跳过的版本、各版本连续启动失败次数
    /// </para>
    /// </summary>
    [DataContract]
    public sealed class UpdateState
    {
        /// <summary>最近一次检查 UTC 时间，ISO-8601</summary>
        [DataMember(Name = "lastCheckUtc", EmitDefaultValue = false, Order = 0)]
        public string LastCheckUtc { get; set; }

        /// <summary>用户点击“跳过此版本”后记录的版本号，下次不再弹窗</summary>
        [DataMember(Name = "skippedVersion", EmitDefaultValue = false, Order = 1)]
        public string SkippedVersion { get; set; }

        /// <summary>各版本连续启动失败计数</summary>
        [DataMember(Name = "failures", EmitDefaultValue = false, Order = 2)]
        public List<LaunchFailure> Failures { get; set; }

        /// <summary>读取状态，文件不存在时返回空状态</summary>
        public static UpdateState Load()
        {
            try
            {
                string text = UpdatePaths.ReadText(UpdatePaths.StateFile);
                // A state created here for a missing file has Failures null, which the failure
                // methods handle.
                if (string.IsNullOrWhiteSpace(text)) return new UpdateState();

                var serializer = new DataContractJsonSerializer(typeof(UpdateState));
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                {
                    var state = serializer.ReadObject(stream) as UpdateState;
                    if (state == null) return new UpdateState();
                    // A file without failures still yields a usable list after loading.
                    if (state.Failures == null) state.Failures = new List<LaunchFailure>();
                    return state;
                }
            }
            catch
            {
                return new UpdateState();
            }
        }

        /// <summary>持久化状态</summary>
        public void Save()
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(UpdateState));
                using (var stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, this);
                    // Errors are swallowed, so the caller is not told whether the state reached
                    // disk.
                    UpdatePaths.WriteText(UpdatePaths.StateFile, Encoding.UTF8.GetString(stream.ToArray()));
                }
            }
            catch
            {
                // 忽略保存失败
            }
        }

        /// <summary>取指定版本的连续启动失败次数</summary>
        public int GetFailureCount(string directoryName)
        {
            // Directory names match ignoring case. An unknown name, a null list or a blank name
            // all give 0.
            if (Failures == null || string.IsNullOrEmpty(directoryName)) return 0;
            foreach (LaunchFailure item in Failures)
            {
                if (string.Equals(item.Directory, directoryName, StringComparison.OrdinalIgnoreCase))
                    return item.Count;
            }
            return 0;
        }

        /// <summary>设置指定版本的连续启动失败次数</summary>
        public void SetFailureCount(string directoryName, int count)
        {
            // Creates the list on first use.
            if (Failures == null) Failures = new List<LaunchFailure>();

            // 先移除已有项，计数大于 0 时再追加
            Failures.RemoveAll(item => string.Equals(item.Directory, directoryName, StringComparison.OrdinalIgnoreCase));
            // Removing every match first keeps one entry per directory, and a count of 0 or less
            // only removes it. Set(d, 2) then Get(d) gives 2, and Set(d, 0) leaves no entry, so
            // Get(d) gives 0.
            if (count > 0) Failures.Add(new LaunchFailure { Directory = directoryName, Count = count });
        }

        /// <summary>清空失败计数</summary>
        public void ResetFailures()
        {
            // Replaces the list, dropping counts for every directory; nothing reaches disk until
            // Save.
            Failures = new List<LaunchFailure>();
        }
    }
}
