/*
 * Backs a borderless message box that one of three Configure methods turns into a one-, two- or
 * three-button layout after Create has set the title, message and severity visuals. Each button
 * click records the choice in Outcome and closes the window through DialogResult. Confirm and No
 * both set DialogResult to true, so callers read Outcome after ShowDialog. A Configure call must
 * come before showing, because Confirm_Click tells Yes from Ok by whether NoButton is visible.
 */
using System.Windows;
using System.Windows.Media;

namespace VIsionBomTool.Views
{
    /// <summary>
    /// 自定义无边框提示/确认对话框，风格对齐“新品开发 BOM 管理软件”。
    /// 确认返回 true，取消/关闭返回 false。
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        /// <summary>
        /// Starts as Cancel, so closing the window without clicking any button still reports
        /// Cancel.
        /// </summary>
        public DialogOutcome Outcome { get; private set; } = DialogOutcome.Cancel;

        public ConfirmDialog()
        {
            InitializeComponent();
        }

        internal static ConfirmDialog Create(string title, string message, DialogSeverity severity)
        {
            // The nested initializer sets Text on the existing TitleText element rather than
            // replacing it; a null message becomes empty text.
            var dialog = new ConfirmDialog { Title = title, TitleText = { Text = title } };
            dialog.MessageText.Text = message ?? string.Empty;
            dialog.ApplySeverity(severity);
            return dialog;
        }

        internal void ConfigureSingle(string confirmText)
        {
            ConfirmButton.Content = confirmText;
            ConfirmButton.Style = (Style)FindResource("PrimaryButton");
            // Only the confirm button stays visible, and it also takes Enter as the default.
            CancelButton.Visibility = Visibility.Collapsed;
            NoButton.Visibility = Visibility.Collapsed;
            ConfirmButton.IsDefault = true;
        }

        internal void ConfigureTwoWay(string confirmText, string cancelText, bool danger)
        {
            ConfirmButton.Content = confirmText;
            ConfirmButton.Style = (Style)FindResource(danger ? "DangerButton" : "PrimaryButton");
            CancelButton.Content = cancelText;
            // In the two-button layout Enter triggers cancel, not confirm.
            CancelButton.IsDefault = true;
            CancelButton.Visibility = Visibility.Visible;
            NoButton.Visibility = Visibility.Collapsed;
        }

        internal void ConfigureThreeWay(string confirmText, string noText, string cancelText, bool danger)
        {
            ConfirmButton.Content = confirmText;
            ConfirmButton.Style = (Style)FindResource(danger ? "DangerButton" : "PrimaryButton");
            NoButton.Content = noText;
            NoButton.Visibility = Visibility.Visible;
            CancelButton.Content = cancelText;
            CancelButton.Visibility = Visibility.Visible;
            // Enter again maps to cancel rather than to either answer.
            CancelButton.IsDefault = true;
        }

        private void ApplySeverity(DialogSeverity severity)
        {
            switch (severity)
            {
                case DialogSeverity.Success:
                    SetVisual("SuccessSoftBrush", "SuccessBrush", "IconCheck");
                    break;
                case DialogSeverity.Warning:
                    SetVisual("WarningSoftBrush", "WarningBrush", "IconWarning");
                    break;
                case DialogSeverity.Error:
                    SetVisual("DangerSoftBrush", "DangerBrush", "IconClose");
                    break;
                case DialogSeverity.Danger:
                    SetVisual("DangerSoftBrush", "DangerBrush", "IconTrash");
                    break;
                default:
                    SetVisual("PrimarySoftBrush", "PrimaryBrush", "IconHelp");
                    break;
            }
        }

        /// <summary>
        /// FindResource throws when a key is missing, so every key named here and in the Configure
        /// methods must be reachable from this window.
        /// </summary>
        private void SetVisual(string backgroundKey, string brushKey, string iconKey)
        {
            IconTile.Background = (Brush)FindResource(backgroundKey);
            IconPath.Stroke = (Brush)FindResource(brushKey);
            IconPath.Data = (Geometry)FindResource(iconKey);
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // A visible No button means three-way mode and gives Yes; otherwise the result is Ok,
            // which is what DialogService.Confirm checks.
            Outcome = NoButton.Visibility == Visibility.Visible ? DialogOutcome.Yes : DialogOutcome.Ok;
            DialogResult = true;
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            Outcome = DialogOutcome.No;
            // No still closes with DialogResult true, so only Outcome separates it from Yes.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Outcome = DialogOutcome.Cancel;
            DialogResult = false;
        }
    }
}
