/*
 * Coordinates the in-app update flow through one shared instance. CheckAsync asks UpdateClient for
 * the newest release and keeps it with its package URL. InstallAsync downloads that package and
 * passes it to PackageInstaller, and SkipThisVersion records the release as skipped. The busy
 * flags, Latest and LastError are the state a window binds to, and every change is followed by
 * StateChanged. InstallAsync works only after a check has found an update, since it uses the
 * release and URL that the check stored.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VisionBomTool.Update;

namespace VIsionBomTool.Services
{
    /// <summary>
    /// 程序内的在线更新：检查清单、下载并安装到版本目录、跳过版本。状态变化经 StateChanged 通知
    /// （可能来自后台线程，订阅方自行切回 UI 线程）。
    /// </summary>
    public sealed class UpdateService
    {
        /// <summary>
        /// The constructor is private, so every caller shares this instance and sees the same check
        /// results.
        /// </summary>
        public static readonly UpdateService Instance = new UpdateService();

        /// <summary>
        /// Set together with Latest by any check that returns a release, and read by InstallAsync.
        /// </summary>
        private string _packageUrl;

        private UpdateService()
        {
        }

        public event EventHandler StateChanged;

        public bool HasUpdate { get; private set; }

        public bool IsChecking { get; private set; }

        public bool IsInstalling { get; private set; }

        /// <summary>The release of the last successful check, also when it is not newer.</summary>
        public ReleaseInfo Latest { get; private set; }

        public string LastError { get; private set; }

        /// <summary>
        /// The assembly version is what releases are compared against; CurrentVersionText shows
        /// only its first three parts and drops the revision.
        /// </summary>
        private static Version CurrentVersion
        {
            get { return typeof(UpdateService).Assembly.GetName().Version; }
        }

        public string CurrentVersionText
        {
            get { return "v" + CurrentVersion.ToString(3); }
        }

        public string LatestVersionText
        {
            get { return Latest == null ? string.Empty : "v" + Latest.Version; }
        }

        public string ReleaseNotes
        {
            get { return Latest == null ? null : Latest.Notes; }
        }

        public string SizeText
        {
            get { return Latest == null ? "-" : Latest.SizeText; }
        }

        /// <summary>The launcher registered by its last start; null when none is known.</summary>
        public string LauncherPath
        {
            get { return UpdatePaths.ReadLauncher(); }
        }

        /// <summary>A silent check (at start-up) does nothing while automatic checks are off.</summary>
        public async Task CheckAsync(bool silent)
        {
            // Settings load on a worker thread. With silent set and AutoCheck off, the method
            // returns before touching any state or raising StateChanged.
            UpdateSettings settings = await Task.Run(() => UpdateSettings.Load());
            if (silent && !settings.AutoCheck)
            {
                return;
            }
            IsChecking = true;
            RaiseStateChanged();
            try
            {
                // Network work and state-file writes run off the calling thread; the last-check
                // time is saved after every check that returns, whether it found anything or not.
                UpdateCheckResult result = await Task.Run(() =>
                {
                    UpdateState state = UpdateState.Load();
                    // A skipped version is hidden from the silent start-up check alone.
                    UpdateCheckResult checkResult = UpdateClient.Check(settings, CurrentVersion, silent ? state.SkippedVersion : null);
                    state.LastCheckUtc = DateTime.UtcNow.ToString("o");
                    state.Save();
                    return checkResult;
                });
                LastError = result.Error;
                // A result without a release leaves the Latest and URL from an earlier check in
                // place, while HasUpdate and LastError are still replaced.
                if (result.Release != null)
                {
                    Latest = result.Release;
                    _packageUrl = result.PackageUrl;
                }
                HasUpdate = result.HasUpdate;
                LogService.Info(result.Error == null
                    ? "检查更新完成：最新 " + LatestVersionText + (HasUpdate ? "，可升级" : "")
                    : "检查更新失败：" + result.Error);
            }
            finally
            {
                // The flag is cleared and the event raised even when the check throws, so a bound
                // busy indicator cannot stay on; the exception still reaches the caller.
                IsChecking = false;
                RaiseStateChanged();
            }
        }

        /// <summary>
        /// Downloads the checked package and installs it; returns the installed folder. Progress is
        /// reported as a percentage (0 to 100).
        /// </summary>
        public async Task<string> InstallAsync(IProgress<double> progress, CancellationToken token)
        {
            // Latest and the URL are copied into locals first, so a check that finishes during the
            // install cannot change what gets downloaded.
            ReleaseInfo release = Latest;
            string url = _packageUrl;
            if (!HasUpdate || release == null)
            {
                throw new InvalidOperationException("没有可安装的更新。");
            }
            IsInstalling = true;
            RaiseStateChanged();
            try
            {
                string directory = await Task.Run(() =>
                {
                    string zipPath = Path.Combine(UpdatePaths.PackagesDirectory, PackageInstaller.BuildDirectoryName(release) + ".zip");
                    UpdateClient.Download(url, zipPath, progress == null ? null : new PercentProgress(progress), token);
                    return PackageInstaller.Install(zipPath, release, 3);
                }, token);
                LogService.Info("更新已安装：" + directory);
                return directory;
            }
            finally
            {
                IsInstalling = false;
                RaiseStateChanged();
            }
        }

        /// <summary>
        /// Records Latest's version and clears HasUpdate. Only the silent start-up check passes the
        /// saved version to UpdateClient, so a manual check still reports it.
        /// </summary>
        public void SkipThisVersion()
        {
            if (Latest == null)
            {
                return;
            }
            UpdateState state = UpdateState.Load();
            state.SkippedVersion = Latest.Version;
            state.Save();
            HasUpdate = false;
            LogService.Info("已跳过版本 " + Latest.Version);
            RaiseStateChanged();
        }

        private void RaiseStateChanged()
        {
            // The delegate is copied first, so an unsubscribe on another thread between the null
            // check and the call cannot lead to a call on null.
            EventHandler handler = StateChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>UpdateClient.Download reports 0 to 1; the window shows a percentage.</summary>
        private sealed class PercentProgress : IProgress<double>
        {
            private readonly IProgress<double> _inner;

            public PercentProgress(IProgress<double> inner)
            {
                _inner = inner;
            }

            public void Report(double value)
            {
                // Example: 0.25 from the download reaches the window as 25.
                _inner.Report(value * 100);
            }
        }
    }
}
