/*
 * Offers static entry points that build a ConfirmDialog, pick its button layout and severity,
 * attach it to an owner window and show it modally. Info, Success, Warning and Error share Show
 * with a single acknowledge button. Confirm reduces the two-button result to a bool, and
 * ConfirmWithCancel returns the three-way Outcome unchanged.
 */
using System.Linq;
using System.Windows;

namespace VIsionBomTool.Views
{
    /// <summary>
    /// 全局弹窗统一使用自定义无边框对话框，风格对齐“新品开发 BOM 管理软件”。
    /// 公开入口：Info/Success/Warning/Error/Confirm/ConfirmWithCancel。
    /// </summary>
    public static class DialogService
    {
        public static void Info(string title, string message)
        {
            Show(title, message, DialogSeverity.Info, "确定");
        }

        public static void Success(string title, string message)
        {
            Show(title, message, DialogSeverity.Success, "确定");
        }

        public static void Warning(string title, string message)
        {
            Show(title, message, DialogSeverity.Warning, "我知道了");
        }

        public static void Error(string title, string message)
        {
            Show(title, message, DialogSeverity.Error, "关闭");
        }

        public static bool Confirm(string title, string message, string confirmText = "确定", string cancelText = "取消", bool danger = false)
        {
            // Without danger, the two-button prompt uses the Info visuals; the danger flag
            // switches both the icon and the confirm-button style.
            var dialog = ConfirmDialog.Create(title, message, danger ? DialogSeverity.Danger : DialogSeverity.Info);
            dialog.ConfigureTwoWay(confirmText, cancelText, danger);
            dialog.Owner = ResolveOwner();
            dialog.ShowDialog();
            // Only the confirm button yields true; cancel or closing the window gives false.
            return dialog.Outcome == DialogOutcome.Ok;
        }

        public static DialogOutcome ConfirmWithCancel(string title, string message, string yesText, string noText, string cancelText = "取消", bool danger = false)
        {
            // The three-way prompt defaults to Warning visuals rather than Info.
            var dialog = ConfirmDialog.Create(title, message, danger ? DialogSeverity.Danger : DialogSeverity.Warning);
            dialog.ConfigureThreeWay(yesText, noText, cancelText, danger);
            dialog.Owner = ResolveOwner();
            dialog.ShowDialog();
            return dialog.Outcome;
        }

        private static void Show(string title, string message, DialogSeverity severity, string confirmText)
        {
            var dialog = ConfirmDialog.Create(title, message, severity);
            dialog.ConfigureSingle(confirmText);
            dialog.Owner = ResolveOwner();
            dialog.ShowDialog();
        }

        private static Window ResolveOwner()
        {
            // Prefers whichever application window is active and falls back to MainWindow; the
            // result is null when neither exists, which leaves the dialog without an owner.
            var active = Application.Current?.Windows?.OfType<Window>().FirstOrDefault(w => w.IsActive);
            return active ?? Application.Current?.MainWindow;
        }
    }
}
