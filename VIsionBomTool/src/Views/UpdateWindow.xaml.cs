/*
 * Shows the online update state of the UpdateService singleton and drives checking, installing,
 * skipping and restarting. The window subscribes to StateChanged and redraws through Render, which
 * reads every value from the service. It unsubscribes and cancels any download when it closes. On
 * load it checks for updates only if none is already known. Install downloads with progress and
 * cancellation, then RestartAsync saves through the view model, starts the launcher and shuts down
 * the application. The _busy flag covers the install so that Render does not re-enable the buttons
 * while it runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using VIsionBomTool.Services;
using VIsionBomTool.ViewModels;

namespace VIsionBomTool.Views;

/// <summary>
/// 在线更新窗口：检查并下载更新包，安装后引导用户重启到新版本。
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly MainViewModel? _viewModel;
    /// <summary>
    /// Exists only while an install is running and is cancelled if the window closes mid-download.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _busy;

    public UpdateWindow(MainViewModel? viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;

        // The singleton outlives this window, so the handler is removed in UpdateWindow_Closed to
        // avoid updating a closed window.
        UpdateService.Instance.StateChanged += UpdateService_StateChanged;
        Closed += UpdateWindow_Closed;
        Loaded += UpdateWindow_Loaded;
    }

    private async void UpdateWindow_Loaded(object sender, RoutedEventArgs e)
    {
        Render();
        if (!UpdateService.Instance.HasUpdate)
            await CheckAsync();
    }

    private void UpdateWindow_Closed(object? sender, EventArgs e)
    {
        UpdateService.Instance.StateChanged -= UpdateService_StateChanged;
        _cts?.Cancel();
    }

    private void UpdateService_StateChanged(object? sender, EventArgs e)
    {
        var dispatcher = Dispatcher;
        // The service may raise the event from a background thread, so Render is posted to the UI
        // thread in that case.
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(new Action(Render));
        else
            Render();
    }

    private void Render()
    {
        var svc = UpdateService.Instance;
        CurrentVersionText.Text = svc.CurrentVersionText;
        LatestVersionText.Text = svc.Latest == null ? "—" : svc.LatestVersionText;

        // When the service has no notes, existing text is kept and a placeholder is written only
        // into an empty box.
        if (!string.IsNullOrEmpty(svc.ReleaseNotes))
        {
            NotesText.Text = svc.ReleaseNotes;
        }
        else if (NotesText.Text.Length == 0)
        {
            NotesText.Text = svc.HasUpdate ? "（该版本未提供更新说明）" : "（暂无更新说明）";
        }

        if (svc.IsInstalling)
        {
            InstallButton.IsEnabled = false;
            SkipButton.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;
            SubtitleText.Text = "正在下载并安装更新…";
        }
        else if (svc.IsChecking)
        {
            InstallButton.IsEnabled = false;
            SubtitleText.Text = "正在检查更新…";
            StatusText.Text = "正在连接更新服务器…";
        }
        else
        {
            // This branch runs while neither installing nor checking; _busy still keeps the
            // progress bar visible and the buttons disabled during a local install.
            ProgressBar.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
            InstallButton.IsEnabled = svc.HasUpdate && !_busy;
            SkipButton.IsEnabled = svc.HasUpdate && !_busy;

            if (!_busy)
                SubtitleText.Text = svc.HasUpdate
                    ? "发现新版本 " + svc.LatestVersionText + "，可直接升级"
                    : "当前已是最新版本";
        }

        if (svc.HasUpdate && LatestVersionText.Text != "—")
            LatestVersionText.Text = svc.LatestVersionText;
    }

    private async Task CheckAsync()
    {
        try
        {
            // A failure can arrive either as an exception here or as LastError on the service, so
            // both paths are reported below.
            await UpdateService.Instance.CheckAsync(false);
        }
        catch (Exception ex)
        {
            LogService.Error("检查更新失败", ex);
            StatusText.Text = "检查更新失败：" + ex.Message;
        }

        var svc = UpdateService.Instance;
        if (svc.LastError != null && !svc.HasUpdate)
            StatusText.Text = "检查更新失败：" + svc.LastError;
        else if (!svc.HasUpdate)
            StatusText.Text = "当前版本 " + svc.CurrentVersionText + " 已是最新。";
        else
            StatusText.Text = "新版本大小 " + svc.SizeText + "。";

        Render();
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        var svc = UpdateService.Instance;
        // With no known update, or with an install already in progress, the button triggers a
        // fresh check instead.
        if (!svc.HasUpdate || _busy)
        {
            await CheckAsync();
            return;
        }

        _busy = true;
        _cts = new CancellationTokenSource();
        ProgressBar.Visibility = Visibility.Visible;
        ProgressBar.Value = 0;
        InstallButton.IsEnabled = false;
        SkipButton.IsEnabled = false;
        SubtitleText.Text = "正在下载并安装更新…";

        // Progress is created on the UI thread, so its callback runs there and may touch controls;
        // a value of 42.6 shows as 43%.
        var progress = new Progress<double>(value =>
        {
            ProgressBar.Value = value;
            StatusText.Text = "正在下载… " + ((int)Math.Round(value)) + "%";
        });

        string? directory = null;
        try
        {
            directory = await svc.InstallAsync(progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "已取消下载。";
        }
        catch (Exception ex)
        {
            LogService.Error("安装更新失败", ex);
            StatusText.Text = "安装失败：" + ex.Message;
            DialogService.Error("安装更新失败", ex.Message);
        }
        finally
        {
            // Cleared before the result is inspected, so later Render calls treat the window as
            // idle again.
            _busy = false;
            _cts?.Dispose();
            _cts = null;
        }

        // A null or empty directory means cancellation, failure or no install result, so the
        // buttons are restored for another try.
        if (string.IsNullOrEmpty(directory))
        {
            ProgressBar.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = true;
            SkipButton.IsEnabled = true;
            SubtitleText.Text = "更新未完成";
            return;
        }

        ProgressBar.Value = 100;
        StatusText.Text = "更新已就绪，正在重启…";
        await RestartAsync(directory!);
    }

    private async Task RestartAsync(string directory)
    {
        try
        {
            // A failed or incomplete save is only logged, and the restart goes ahead regardless.
            if (_viewModel != null && !_viewModel.TrySaveNow())
                LogService.Info("重启前保存未完成，继续重启。");
        }
        catch (Exception ex)
        {
            LogService.Error("重启前保存失败", ex);
        }

        var launcher = UpdateService.Instance.LauncherPath;
        // Without a launcher path the user is asked to restart by hand, and the application keeps
        // running.
        if (string.IsNullOrEmpty(launcher))
        {
            DialogService.Info("更新已就绪", "请关闭本程序后重新打开，即可使用新版本。");
            return;
        }

        try
        {
            await Task.Delay(150);
            Process.Start(new ProcessStartInfo(launcher)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(launcher) ?? string.Empty
            });
            // Shutdown happens only after the launcher has started; if starting it throws, the
            // application stays open and shows an error.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            LogService.Error("启动新版本失败", ex);
            DialogService.Error("启动失败", "无法自动启动新版本，请手动重新打开程序。\n" + ex.Message);
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Render then reflects the service state after the skip, which typically disables Install
        // and Skip.
        UpdateService.Instance.SkipThisVersion();
        StatusText.Text = "已跳过该版本，可在「检查更新」中重新查看。";
        Render();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws InvalidOperationException if the button is already released, and
            // that case is ignored.
            try { DragMove(); }
            catch (InvalidOperationException) { }
        }
    }
}
