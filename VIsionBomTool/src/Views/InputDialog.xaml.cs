/*
 * Provides a modal text prompt that either edits a plain name, preselected so typing replaces it,
 * or asks for a password in a separate masked box. Ok validates and trims the input into Value
 * before closing with true. Enter and Escape are caught at window level and sent to the same
 * handlers.
 */
using System.Windows;
using System.Windows.Input;

namespace VIsionBomTool.Views
{
    /// <summary>无边框输入弹窗，风格对齐“新品开发 BOM 管理软件”与 ConfirmDialog。"改名"等场景使用。</summary>
    public partial class InputDialog : Window
    {
        public string Value { get; private set; }

        public InputDialog(string title, string initialValue)
            : this(title, initialValue, false)
        {
        }

        public InputDialog(string title, string initialValue, bool isPassword)
        {
            InitializeComponent();
            _isPassword = isPassword;
            TitleText.Text = title;
            Title = title;
            if (isPassword)
            {
                // Password mode ignores initialValue and swaps which input box is shown.
                ValueBox.Visibility = Visibility.Collapsed;
                SecretBox.Visibility = Visibility.Visible;
                PromptText.Text = "请输入管理员密码";
                Loaded += (s, e) => SecretBox.Focus();
            }
            else
            {
                ValueBox.Text = initialValue ?? string.Empty;
                Loaded += (s, e) => { ValueBox.Focus(); ValueBox.SelectAll(); };
            }
        }

        private readonly bool _isPassword;

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var source = _isPassword ? SecretBox.Password : (ValueBox.Text ?? string.Empty);
            // Leading and trailing spaces are removed in both modes, passwords included; input
            // such as "  a b " yields "a b".
            var trimmed = source.Trim();
            if (trimmed.Length == 0)
            {
                // After the warning, empty input keeps the dialog open and Value stays unset.
                DialogService.Warning("提示", _isPassword ? "密码不能为空。" : "名称不能为空。");
                return;
            }
            // Calls from the key handler pass args without a RoutedEvent, or null, so only real
            // clicks are marked handled.
            if (e != null && e.RoutedEvent != null) { e.Handled = true; }
            Value = trimmed;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (e != null && e.RoutedEvent != null) { e.Handled = true; }
            DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // The preview event runs before the focused box sees the key, so Enter never
                // reaches the text box itself.
                e.Handled = true;
                Ok_Click(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Cancel_Click(this, null);
            }
        }
    }
}
