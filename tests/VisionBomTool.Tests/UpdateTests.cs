/*
 * Tests the update pipeline from end to end. ReleaseServer serves a signed manifest and packages
 * over HTTPS from a folder in the fresh home. UpdateService and UpdateClient check for and
 * download releases, and PackageInstaller verifies each package, unpacks it into a version folder
 * under UpdatePaths.AppDirectory and records which folder is current. Program.Main, the launcher,
 * starts the current folder, and RollbackGuard and UpdateState count starts that never reach
 * MarkStarted. The constructor saves settings that point at the server and sets a process-wide
 * certificate callback, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UpdateServer;
using VIsionBomTool.Services;
using VisionBomTool.Update;
using Xunit;

namespace VisionBomTool.Tests
{
    /// <summary>Online update, release signing and the launcher, with the release-server stand-in.</summary>
    public sealed class UpdateTests : IDisposable
    {
        private readonly string _home = TestHome.Fresh();
        private readonly ReleaseServer _server;

        public UpdateTests()
        {
            // Port 0 lets the server take a free port; ManifestUrl is read back from it.
            _server = new ReleaseServer(Path.Combine(_home, "releases"), 0);
            // This test alone trusts the stand-in's certificate.
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, errors) => certificate != null && certificate.GetCertHashString() == _server.Certificate.Thumbprint;
            // UpdateSettings.Load and UpdateService read these saved settings.
            new UpdateSettings { ManifestUrl = _server.ManifestUrl, TimeoutSeconds = 10, AutoCheck = true }.Save();
        }

        public void Dispose()
        {
            // Resetting the global callback keeps later tests from accepting this certificate.
            ServicePointManager.ServerCertificateValidationCallback = null;
            _server.Dispose();
        }

        private string Package(string name, params string[] entries)
        {
            string path = Path.Combine(_home, name);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (string entry in entries)
                {
                    // Each entry holds its own name as text, so every file has content that can be
                    // told apart.
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
                }
            }
            return path;
        }

        private ReleaseInfo Publish(string zip, string version)
        {
            // The manifest is signed with this key, and the signature check in the client must
            // accept it.
            string key = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dev-private-key.xml"));
            // The notes text given here is what ReleaseNotes reports after a check.
            return _server.Publish(zip, version, "修复若干问题", key);
        }

        /// <summary>Records every report at once, unlike Progress, which posts them later.</summary>
        private sealed class Recorder : IProgress<double>
        {
            public readonly List<double> Values = new List<double>();

            public void Report(double value)
            {
                // Report may be called from the download's own thread, so adding to the list is
                // locked.
                lock (Values) Values.Add(value);
            }
        }

        [Fact]
        public async Task NewerSignedReleaseIsInstalledAndCanBeSkipped()
        {
            ReleaseInfo release = Publish(Package("pkg.zip", "VIsionBomTool.exe", "lib/a.dll"), "9.9.0");
            UpdateService update = UpdateService.Instance;

            // Passing false asks for the check that ignores a skipped version; true is the
            // start-up check.
            await update.CheckAsync(false);
            Assert.True(update.HasUpdate, update.LastError);
            Assert.Equal("v9.9.0", update.LatestVersionText);
            Assert.Equal("修复若干问题", update.ReleaseNotes);

            var progress = new Recorder();
            string directory = await update.InstallAsync(progress, CancellationToken.None);

            // The install folder is named after the version plus the first eight characters of the
            // package's SHA-256.
            string name = "9.9.0_" + release.Sha256.Substring(0, 8);
            Assert.Equal(Path.Combine(UpdatePaths.AppDirectory, name), directory);
            Assert.Equal(name, UpdatePaths.ReadCurrent());
            Assert.True(File.Exists(Path.Combine(directory, "lib", "a.dll")));
            // The last progress value reported is 100.
            Assert.Equal(100, progress.Values[progress.Values.Count - 1]);

            // The skip hides the version from the start-up check, not from the window's own check.
            update.SkipThisVersion();
            await update.CheckAsync(true);
            Assert.False(update.HasUpdate);
            // The start-up check still sets Latest; it only stops reporting the skipped version as
            // an update.
            Assert.Equal("9.9.0", update.Latest.Version);
            await update.CheckAsync(false);
            Assert.True(update.HasUpdate, update.LastError);
        }

        [Fact]
        public void TamperedManifestAndBadPackagesAreRefused()
        {
            Publish(Package("pkg.zip", "VIsionBomTool.exe"), "9.9.0");
            string manifestPath = Path.Combine(_home, "releases", "manifest.json");
            // The version text is changed without signing the manifest again, so the signature no
            // longer matches.
            File.WriteAllText(manifestPath, File.ReadAllText(manifestPath).Replace("9.9.0", "9.9.1"));

            UpdateCheckResult check = UpdateClient.Check(UpdateSettings.Load(), new Version(1, 0, 0), null);
            Assert.False(check.HasUpdate);
            Assert.Equal("清单签名校验失败，已忽略该更新。", check.Error);

            // A recorded current folder lets the failed installs below show that they leave the
            // pointer alone.
            UpdatePaths.WriteCurrent("1.0.0_current");
            Directory.CreateDirectory(Path.Combine(UpdatePaths.AppDirectory, "1.0.0_current"));
            // The entry "../escape.txt" would land outside the unpack folder; Install throws, and
            // no file appears under Root.
            string evil = Package("evil.zip", "VIsionBomTool.exe", "../escape.txt");
            // The hash and size match the package, so the refusal comes from the entry path alone.
            var evilRelease = new ReleaseInfo { Version = "9.9.2", Sha256 = UpdateClient.Sha256File(evil), Size = new FileInfo(evil).Length };
            Assert.Throws<InvalidDataException>(() => PackageInstaller.Install(evil, evilRelease, 3));
            Assert.False(File.Exists(Path.Combine(UpdatePaths.Root, "escape.txt")));

            string good = Package("good.zip", "VIsionBomTool.exe");
            // This hash does not match the package, so Install throws before anything changes.
            var wrongHash = new ReleaseInfo { Version = "9.9.3", Sha256 = new string('0', 64) };
            Assert.Throws<InvalidDataException>(() => PackageInstaller.Install(good, wrongHash, 3));
            Assert.Equal("1.0.0_current", UpdatePaths.ReadCurrent());

            // Cleanup keeps the current folder however old it is.
            foreach (string old in new[] { "0.1.0_a", "0.2.0_b", "0.3.0_c" })
            {
                Directory.CreateDirectory(Path.Combine(UpdatePaths.AppDirectory, old));
            }
            // The current folder is made the oldest of the five, so only its status as current can
            // keep it.
            Directory.SetLastWriteTimeUtc(Path.Combine(UpdatePaths.AppDirectory, "1.0.0_current"), DateTime.UtcNow.AddDays(-30));
            // Cleanup keeps two folders in all, and the current one is always among them.
            PackageInstaller.CleanupOldVersions(2);
            Assert.Equal(2, Directory.GetDirectories(UpdatePaths.AppDirectory).Length);
            Assert.True(Directory.Exists(Path.Combine(UpdatePaths.AppDirectory, "1.0.0_current")));
        }

        /// <summary>A stand-in program: a script that notes in its folder that it ran.</summary>
        private static string InstallFakeApp(string name, DateTime written)
        {
            string directory = Path.Combine(UpdatePaths.AppDirectory, name);
            Directory.CreateDirectory(directory);
            string exe = Path.Combine(directory, UpdatePaths.AppExeName);
            // The script appends to $PWD, so a marker inside this folder shows that the launcher
            // started it with this folder as its working directory.
            File.WriteAllText(exe, "#!/bin/sh\necho ran >> \"$PWD/ran.txt\"\n");
            // The script must be executable for the launcher to start it; SetUnixFileMode works
            // only on Unix.
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The write time ranks the folders, so the newest one that is not current is the
            // target of a rollback.
            Directory.SetLastWriteTimeUtc(directory, written);
            return directory;
        }

        private static void WaitForRun(string directory, int times)
        {
            string marker = Path.Combine(directory, "ran.txt");
            // The launcher does not wait for the program, so this polls up to 100 times 50 ms,
            // about 5 seconds.
            for (int i = 0; i < 100 && (!File.Exists(marker) || File.ReadAllLines(marker).Length < times); i++) Thread.Sleep(50);
            Assert.Equal(times, File.ReadAllLines(marker).Length);
        }

        [Fact]
        public void LauncherStartsCurrentVersionAndRollsBackAfterFailedStarts()
        {
            string older = InstallFakeApp("1.0.0_aaaaaaaa", DateTime.UtcNow.AddDays(-10));
            string previous = InstallFakeApp("1.1.0_bbbbbbbb", DateTime.UtcNow.AddDays(-1));
            string current = InstallFakeApp("1.2.0_cccccccc", DateTime.UtcNow);
            UpdatePaths.WriteCurrent("1.2.0_cccccccc");

            // Main returns 0 once it has started the current version.
            Assert.Equal(0, VisionBomTool.Update.Program.Main(new string[0]));
            WaitForRun(current, 1);
            // The marker stays in the folder until the program calls MarkStarted; a marker still
            // there at the next start counts as a failed start.
            Assert.True(File.Exists(Path.Combine(current, UpdatePaths.LaunchingMarker)));
            Assert.NotNull(UpdateService.Instance.LauncherPath);

            // The second start never reached MarkStarted either, so the third goes back.
            VisionBomTool.Update.Program.Main(new string[0]);
            WaitForRun(current, 2);
            VisionBomTool.Update.Program.Main(new string[0]);
            // After the failed starts, the launcher moves to 1.1.0, the newest other folder, and
            // never touches the older 1.0.0.
            WaitForRun(previous, 1);
            Assert.Equal("1.1.0_bbbbbbbb", UpdatePaths.ReadCurrent());
            Assert.False(File.Exists(Path.Combine(older, "ran.txt")));

            // A start that reached MarkStarted clears the count.
            RollbackGuard.MarkStarted(previous);
            Assert.False(File.Exists(Path.Combine(previous, UpdatePaths.LaunchingMarker)));
            // MarkStarted deletes the marker and sets the version's failure count back to 0.
            Assert.Equal(0, UpdateState.Load().GetFailureCount("1.1.0_bbbbbbbb"));
        }
    }
}
