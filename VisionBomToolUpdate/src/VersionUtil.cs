/*
 * Parses and compares version strings for update decisions, treating blank or malformed text as
 * 0.0.0.0.
 */
using System;

namespace VisionBomTool.Update
{
    /// <summary>版本号解析与比较帮助类</summary>
    public static class VersionUtil
    {
        /// <summary>
        /// 解析字符串为 <see cref="Version"/>，失败时返回 0.0.0.0
        /// </summary>
        public static Version Parse(string text)
        {
            Version v;
            // Version.TryParse needs two to four numeric parts, so "1" or "v1.2" become 0.0.0.0.
            // "1.2" parses with build and revision left undefined.
            if (string.IsNullOrWhiteSpace(text) || !Version.TryParse(text.Trim(), out v))
                return new Version(0, 0, 0, 0);
            return v;
        }

        /// <summary>判断 candidate 是否大于 current</summary>
        public static bool IsNewer(string candidate, Version current)
        {
            // Undefined parts compare lower than 0, so IsNewer("1.2.0", new Version(1, 2)) is
            // true.
            return Parse(candidate) > current;
        }

        /// <summary>判断是否需要强制升级</summary>
        public static bool IsMandatoryFor(ReleaseInfo release, Version current)
        {
            if (release == null) return false;
            if (release.Mandatory) return true;
            return !string.IsNullOrWhiteSpace(release.MinVersion) && Parse(release.MinVersion) > current;
        }
    }
}
