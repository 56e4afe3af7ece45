/*
 * Edits the U8 connection settings in a dialog, either blank or prefilled from an existing
 * U8Config. ReadConfig is the one place where the form becomes a config, and both Test and Save
 * use it. Test runs U8ConnectionService.Test on a worker thread and, on success, remembers the
 * database name for later reads. Save resolves the database through U8ConnectionService, persists
 * through ConfigService, then exposes the result in SavedConfig and closes with DialogResult true.
 * The password lives in either a masked or a plain box, and PasswordValue reads whichever one is
 * active.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VIsionBomTool.Models;
using VIsionBomTool.Services;

namespace VIsionBomTool.Views;

public partial class U8ConfigWindow : Window
{
    private readonly ConfigService _configService;
    /// <summary>
    /// Kept so that its Database can be reused when no successful test has set _resolvedDatabase.
    /// </summary>
    private readonly U8Config? _existing;
    /// <summary>
    /// Set only by a successful test, and it takes precedence over the existing config's database
    /// in ReadConfig.
    /// </summary>
    private string? _resolvedDatabase;
    /// <summary>
    /// True while the plain-text password box is shown; it decides which box PasswordValue reads.
    /// </summary>
    private bool _passwordVisible;

    /// <summary>
    /// Stays null unless Save succeeds, so a caller can treat null as cancelled or offline.
    /// </summary>
    public U8Config? SavedConfig { get; private set; }

    public U8ConfigWindow(ConfigService configService, U8Config? existing = null)
    {
        InitializeComponent();
        _configService = configService;
        _existing = existing;

        // Without an existing config every box keeps its XAML default.
        if (existing != null)
        {
            ServerBox.Text = existing.Server;
            UserBox.Text = existing.User;
            PasswordBox.Password = existing.Password;
            AccountSetBox.Text = existing.AccountSet;
            YearBox.Text = existing.Year;
            TimeoutBox.Text = existing.TimeoutSeconds.ToString();
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void Test_Click(object sender, RoutedEventArgs e)
    {
        var config = ReadConfig(out var error);
        if (config == null)
        {
            ShowStatus(false, error!);
            return;
        }

        // Fire-and-forget: TestAsync is async void and reports its own errors through ShowStatus.
        TestAsync(config);
    }

    /// <summary>
    /// Runs the test off the UI thread so the window stays responsive, and catches exceptions
    /// because nothing awaits this method.
    /// </summary>
    private async void TestAsync(U8Config config)
    {
        // A null success value selects the neutral styling for an in-progress message.
        ShowStatus(null, "正在测试连接…");
        U8ConnectionResult result;
        try
        {
            result = await System.Threading.Tasks.Task.Run(() => U8ConnectionService.Test(config));
        }
        catch (Exception ex)
        {
            ShowStatus(false, "测试失败：" + ex.Message);
            return;
        }

        if (result.Success)
            _resolvedDatabase = config.Database;

        ShowStatus(result.Success, result.Summary);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var config = ReadConfig(out var error);
        if (config == null)
        {
            ShowStatus(false, error!);
            return;
        }

        // A failed database resolution stops the save before anything is written.
        if (!U8ConnectionService.TryResolveDatabase(config, out var connError))
        {
            ShowStatus(false, connError!);
            return;
        }

        try
        {
            _configService.Save(config);
            SavedConfig = config;
            // Setting DialogResult closes a window shown with ShowDialog; if persisting throws,
            // the dialog stays open with the error shown.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowStatus(false, "保存失败：" + ex.Message);
        }
    }

    private void Offline_Click(object sender, RoutedEventArgs e)
    {
        // Offline and Cancel both close with false and leave SavedConfig null.
        DialogResult = false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Returns null with an error message when server, user or password is missing; whitespace-only
    /// server or user counts as missing.
    /// </summary>
    private U8Config? ReadConfig(out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(ServerBox.Text) ||
            string.IsNullOrWhiteSpace(UserBox.Text) ||
            string.IsNullOrEmpty(PasswordValue))
        {
            error = "请填写服务器地址、用户名和密码。";
            return null;
        }

        // A timeout outside 5–120 or non-numeric text falls back to 15, e.g. "3" → 15, "abc" → 15,
        // "30" → 30; 5 and 120 are kept.
        if (!int.TryParse(TimeoutBox.Text.Trim(), out var timeout) || timeout < 5 || timeout > 120)
            timeout = 15;

        return new U8Config
        {
            Server = ServerBox.Text.Trim(),
            Database = _resolvedDatabase ?? _existing?.Database ?? string.Empty,
            User = UserBox.Text.Trim(),
            Password = PasswordValue,
            AccountSet = AccountSetBox.Text.Trim(),
            Year = YearBox.Text.Trim(),
            TimeoutSeconds = timeout
        };
    }

    private string PasswordValue => _passwordVisible ? PasswordVisibleBox.Text : PasswordBox.Password;

    private void TogglePassword_Click(object sender, RoutedEventArgs e)
    {
        // Copies the value into the box being shown so that both boxes agree at the moment of the
        // switch.
        _passwordVisible = !_passwordVisible;
        if (_passwordVisible)
        {
            PasswordVisibleBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordVisibleBox.Visibility = Visibility.Visible;
            PasswordVisibleBox.Focus();
            // Puts the caret after the last character so typing continues at the end.
            PasswordVisibleBox.CaretIndex = PasswordVisibleBox.Text.Length;
            PasswordEyeIcon.Data = (Geometry)FindResource("IconEyeOff");
            TogglePasswordButton.ToolTip = "隐藏密码";
        }
        else
        {
            PasswordBox.Password = PasswordVisibleBox.Text;
            PasswordVisibleBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
            PasswordEyeIcon.Data = (Geometry)FindResource("IconEye");
            TogglePasswordButton.ToolTip = "显示密码";
        }
    }

    /// <summary>
    /// The value true means success styling, false means danger styling, and null means neutral
    /// styling with the database icon.
    /// </summary>
    private void ShowStatus(bool? success, string message)
    {
        StatusBorder.Visibility = Visibility.Visible;
        if (success == true)
        {
            StatusBorder.Background = (Brush)FindResource("SuccessSoftBrush");
            StatusText.Foreground = (Brush)FindResource("SuccessBrush");
            StatusIcon.Stroke = (Brush)FindResource("SuccessBrush");
            StatusIcon.Data = (Geometry)FindResource("IconCheck");
        }
        else if (success == false)
        {
            StatusBorder.Background = (Brush)FindResource("DangerSoftBrush");
            StatusText.Foreground = (Brush)FindResource("DangerBrush");
            StatusIcon.Stroke = (Brush)FindResource("DangerBrush");
            StatusIcon.Data = (Geometry)FindResource("IconClose");
        }
        else
        {
            StatusBorder.Background = (Brush)FindResource("SecondarySoftBrush");
            StatusText.Foreground = (Brush)FindResource("SecondaryBrush");
            StatusIcon.Stroke = (Brush)FindResource("SecondaryBrush");
            StatusIcon.Data = (Geometry)FindResource("IconDatabase");
        }

        StatusText.Text = message;
    }
}
