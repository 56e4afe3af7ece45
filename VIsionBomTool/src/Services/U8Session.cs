namespace VIsionBomTool.Services
{
    /// <summary>
    /// U8 操作员会话：登录后取得的连接串、业务库、账号与账套。
    /// </summary>
    public sealed class U8Session
    {
        /// <summary>登录后用于读取业务库的连接串。</summary>
        public string ConnectionString { get; set; }

        /// <summary>操作员登录时确定的业务库名；可能为空。</summary>
        public string Database { get; set; }

        /// <summary>当前登录账号名。</summary>
        public string UserName { get; set; }

        /// <summary>当前登录账套。</summary>
        public string AccountSet { get; set; }
    }
}
