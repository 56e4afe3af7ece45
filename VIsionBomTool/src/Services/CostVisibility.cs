using System;

namespace VIsionBomTool.Services
{
    /// <summary>
    /// 成本可见性：每次启动默认隐藏，输入管理员密码后显示。密码保存在本地数据库设置中，
    /// 尚未设置时第一次输入的密码即成为管理员密码。
    /// </summary>
    public static class CostVisibility
    {
        public const string PasswordSettingKey = "AdminPassword";

        public static bool IsVisible { get; private set; }

        /// <summary>Returns the cost while costs are visible, and 0 otherwise.</summary>
        public static decimal Mask(decimal cost)
        {
            return IsVisible ? cost : 0m;
        }

        /// <summary>Shows costs when the password matches the stored one; returns whether they show.</summary>
        public static bool TryShow(BomRepository repository, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return false;
            }
            string stored = repository.GetSetting(PasswordSettingKey);
            if (string.IsNullOrEmpty(stored))
            {
                repository.SetSetting(PasswordSettingKey, password);
                stored = password;
                LogService.Info("已设置管理员密码");
            }
            IsVisible = string.Equals(stored, password, StringComparison.Ordinal);
            return IsVisible;
        }

        public static void Hide()
        {
            IsVisible = false;
        }
    }
}
