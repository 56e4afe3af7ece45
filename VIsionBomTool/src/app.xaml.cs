/*
 * Boots the WPF application by wiring crash logging, pruning old logs and taking a daily database
 * backup. It then loads the U8 connection settings, filling in a blank database name
 * automatically, or runs a first-run setup window when no settings exist. Next it shows the main
 * window, possibly with no configuration, and schedules a delayed launch marker and a silent
 * update check. Failures in backup, auto-matching or saving are logged and never stop startup.
 * Unhandled UI exceptions are shown and swallowed so the app keeps running.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using VIsionBomTool.Models;
using VIsionBomTool.Services;
using VIsionBomTool.Views;
using VisionBomTool.Update;

namespace VIsionBomTool
{
    public partial class App : Application
    {
        public App()
        {
            // The first-run setup dialog opens before any main window exists, so closing it must
            // not end the app. OnStartup switches shutdown to main-window close.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // UI-thread exceptions can be handled and survived; domain-level ones can only be
            // logged.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            LogService.CleanupOldLogs(14);
            LogService.Info("应用启动");
            // RenderCapability.Tier keeps the tier in its high word, so the shift yields 0, 1 or
            // 2.
            LogService.Info("渲染层级 RenderTier=" + (System.Windows.Media.RenderCapability.Tier >> 16));

            var configService = new ConfigService();
            var repository = new BomRepository(null);
            var categoryStore = new InventoryCategoryStore(repository);

            try
            {
                var backupPath = DatabaseBackupService.EnsureDaily(repository);
                if (!string.IsNullOrEmpty(backupPath))
                {
                    LogService.Info("数据库已自动备份：" + backupPath);
                }
            }
            catch (Exception ex)
            {
                LogService.Error("数据库自动备份失败", ex);
            }

            var config = configService.Load();
            // Auto-matching runs only when a server and a user are set but the database name is
            // blank; on success the updated config is saved.
            if (config != null && string.IsNullOrWhiteSpace(config.Database)
                && !string.IsNullOrWhiteSpace(config.Server) && !string.IsNullOrWhiteSpace(config.User))
            {
                string resolveError;
                if (U8ConnectionService.TryResolveDatabase(config, out resolveError))
                {
                    try
                    {
                        configService.Save(config);
                        LogService.Info("已自动匹配数据库：" + config.Database);
                    }
                    catch (Exception ex)
                    {
                        LogService.Error("保存自动匹配的数据库失败", ex);
                    }
                }
                else
                {
                    LogService.Info("数据库自动匹配失败：" + resolveError);
                }
            }

            if (config == null)
            {
                LogService.Info("未找到 U8 配置，打开首次配置向导");
                var setup = new U8ConfigWindow(configService, null);
                // Cancelling setup leaves config null, and the main window is still created with
                // it.
                config = setup.ShowDialog() == true ? setup.SavedConfig : null;
                if (config == null)
                {
                    LogService.Info("用户选择稍后配置，进入离线模式");
                }
            }

            var mainWindow = new MainWindow(repository, configService, config, categoryStore);
            MainWindow = mainWindow;
            // This switch happens only after MainWindow is assigned, so from now on closing the
            // main window ends the app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();

            StartUpdateChecks();
        }

        private void StartUpdateChecks()
        {
            // 标记“本次启动成功”（宽限期结束），之后若下次启动崩溃即判失败回退
            var startedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            // The tick stops the timer first, so the marker is written once, about eight seconds
            // after startup.
            startedTimer.Tick += (s, args) =>
            {
                startedTimer.Stop();
                try { RollbackGuard.MarkStarted(AppDomain.CurrentDomain.BaseDirectory); }
                catch (Exception ex) { LogService.Error("标记启动成功失败", ex); }
            };
            startedTimer.Start();

            // 启动时静默检查更新
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // The short delay lets the main window finish showing before the check runs;
                    // any failure is logged as info and ignored.
                    await System.Threading.Tasks.Task.Delay(1500);
                    await UpdateService.Instance.CheckAsync(true);
                }
                catch (Exception ex)
                {
                    LogService.Info("启动时检查更新跳过：" + ex.Message);
                }
            }));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LogService.Info("应用退出，ExitCode=" + e.ApplicationExitCode);
            base.OnExit(e);
        }

        private static void WriteCrash(Exception exception)
        {
            LogService.Error("未处理异常", exception);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            WriteCrash(e.Exception);
            try
            {
                DialogService.Error("程序异常", e.Exception.Message);
            }
            catch
            {
                MessageBox.Show(e.Exception.Message, "程序异常", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Marking the exception handled keeps the app alive, and the MessageBox fallback
            // covers a failure of the custom dialog itself.
            e.Handled = true;
        }

        private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so any other value is logged as a generic
            // placeholder exception.
            WriteCrash(e.ExceptionObject as Exception ?? new Exception("未知异常"));
        }
    }
}
