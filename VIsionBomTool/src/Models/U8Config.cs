/*
 * Carries the U8 connection settings as a data contract. The DataMember names fix the JSON keys,
 * so a property can be renamed without breaking saved files, but changing a Name value leaves that
 * member unread from older files.
 */
using System;
using System.Runtime.Serialization;

namespace VIsionBomTool.Models
{
    /// <summary>U8 连接配置（由 ConfigService 保存为 JSON）。</summary>
    [DataContract]
    public sealed class U8Config
    {
        [DataMember(Name = "server", Order = 0)]
        public string Server { get; set; }

        /// <summary>业务库名，由登录或账套号自动解析。</summary>
        [DataMember(Name = "database", Order = 1)]
        public string Database { get; set; }

        [DataMember(Name = "user", Order = 2)]
        public string User { get; set; }

        [DataMember(Name = "password", Order = 3)]
        public string Password { get; set; }

        [DataMember(Name = "accountSet", Order = 4)]
        public string AccountSet { get; set; }

        [DataMember(Name = "year", Order = 5)]
        public string Year { get; set; }

        /// <summary>
        /// When this is zero or less, U8LoginService falls back to a 15-second connect timeout.
        /// </summary>
        [DataMember(Name = "timeoutSeconds", Order = 6)]
        public int TimeoutSeconds { get; set; }

        [DataMember(Name = "updatedAt", Order = 7)]
        public DateTime UpdatedAt { get; set; }

        /// <summary>服务器、用户名和密码都已填写。</summary>
        public bool IsComplete
        {
            get
            {
                // Password is tested only for empty, not for whitespace, so a password made of
                // spaces counts as filled; AccountSet and Year take no part in this check.
                return !string.IsNullOrWhiteSpace(Server)
                    && !string.IsNullOrWhiteSpace(User)
                    && !string.IsNullOrEmpty(Password);
            }
        }
    }
}
