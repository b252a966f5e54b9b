/*
 * Tests War3Camera.Apply, which installs or removes the MobaZCam add-on and its distance setting
 * in a game folder and reports an InstallStatus. The add-on is copied from a hotkey folder next to
 * the War3Camera assembly. When it is missing there, it is fetched from ZALLANOR_SERVER in the
 * background. The static DownloadFinished event then sets _finished, so a test can wait before
 * calling Apply again.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using Zallanor.Hotkey;

namespace Zallanor.Tests
{
    [Collection("Server")]
    public class War3CameraTests : IDisposable
    {
        readonly string _oldServer = Environment.GetEnvironmentVariable("ZALLANOR_SERVER");
        readonly string _game = Path.Combine(Path.GetTempPath(), "zcam-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This file is deleted in the constructor and in Dispose, so each test starts without a
        /// cached add-on.
        /// </summary>
        readonly string _source = Path.Combine(Path.GetDirectoryName(typeof(War3Camera).Assembly.Location), "hotkey", "MobaZCam.mix");
        readonly ManualResetEventSlim _finished = new ManualResetEventSlim();
        static readonly byte[] Addon = { 0x4D, 0x5A, 1, 2, 3 };

        public War3CameraTests()
        {
            Directory.CreateDirectory(_game);
            if (File.Exists(_source)) File.Delete(_source);
            War3Camera.DownloadFinished += OnFinished;
        }

        public void Dispose()
        {
            War3Camera.DownloadFinished -= OnFinished;
            string error;
            War3Camera.Apply(null, false, 0, out error);
            if (File.Exists(_source)) File.Delete(_source);
            Directory.Delete(_game, true);
            Environment.SetEnvironmentVariable("ZALLANOR_SERVER", _oldServer);
        }

        void OnFinished()
        {
            _finished.Set();
        }

        War3Camera.InstallStatus Apply(bool enabled, out string error)
        {
            // 5000 is above the allowed range, so installs made through this helper write the
            // clamped distance 3000.
            return War3Camera.Apply(_game, enabled, 5000, out error);
        }

        [Fact]
        public void OnInstallsAddonWithDistanceAndOffRemovesBoth()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_source));
            File.WriteAllBytes(_source, Addon);
            // A stale add-on already in the game folder must be replaced by the source copy.
            File.WriteAllBytes(Path.Combine(_game, "MobaZCam.mix"), new byte[] { 9 });
            string error;

            Assert.Equal(War3Camera.InstallStatus.Installed, Apply(true, out error));
            Assert.Null(error);
            Assert.Equal(Addon, File.ReadAllBytes(Path.Combine(_game, "MobaZCam.mix")));
            Assert.Equal("distance=3000", File.ReadAllText(Path.Combine(_game, "MobaZCam.ini")).Trim());

            Assert.Equal(War3Camera.InstallStatus.Removed, Apply(false, out error));
            // Turning the camera off removes both the add-on and its ini file, leaving the folder
            // empty.
            Assert.Empty(Directory.GetFiles(_game));
        }

        [Fact]
        public void OnWithoutFolderGivesNoFolder()
        {
            string error;
            Assert.Equal(War3Camera.InstallStatus.NoFolder, War3Camera.Apply(null, true, 1650, out error));
            // A null folder and an empty folder both give NoFolder.
            Assert.Equal(War3Camera.InstallStatus.NoFolder, War3Camera.Apply("", true, 1650, out error));
        }

        [Fact]
        public void MissingAddonIsDownloadedThenInstalled()
        {
            using (var server = new LoopbackServer())
            {
                server.Add("hotkey/MobaZCam.mix", Addon);
                Environment.SetEnvironmentVariable("ZALLANOR_SERVER", server.Base);
                string error;

                // The first call only starts the download. After the finished event, the second
                // call finds the cached source and installs it.
                Assert.Equal(War3Camera.InstallStatus.Downloading, Apply(true, out error));
                Assert.True(_finished.Wait(10000));
                Assert.Equal(War3Camera.InstallStatus.Installed, Apply(true, out error));
                Assert.Equal(Addon, File.ReadAllBytes(_source));
                Assert.Equal(Addon, File.ReadAllBytes(Path.Combine(_game, "MobaZCam.mix")));
            }
        }

        [Fact]
        public void FailedDownloadIsRememberedUntilTurnedOff()
        {
            using (var server = new LoopbackServer())
            {
                Environment.SetEnvironmentVariable("ZALLANOR_SERVER", server.Base);
                string error;

                // The server has no file registered, so the download fails with a 404.
                Assert.Equal(War3Camera.InstallStatus.Downloading, Apply(true, out error));
                Assert.True(_finished.Wait(10000));
                // The event is reset so the later Wait blocks for the next download instead of
                // returning at once on this signal.
                _finished.Reset();
                Assert.Equal(War3Camera.InstallStatus.DownloadFailed, Apply(true, out error));
                Assert.Contains("404", error);
                // The failure is remembered: repeated calls report DownloadFailed rather than
                // Downloading again, and no source file appears.
                Assert.Equal(War3Camera.InstallStatus.DownloadFailed, Apply(true, out error));
                Assert.False(File.Exists(_source));

                // Tắt rồi bật lại thì tải lại.
                Assert.Equal(War3Camera.InstallStatus.Removed, Apply(false, out error));
                Assert.Equal(War3Camera.InstallStatus.Downloading, Apply(true, out error));
                Assert.True(_finished.Wait(10000));
            }
        }

        [Theory]
        [InlineData(999, 1000)]
        [InlineData(3001, 3000)]
        [InlineData(1650, 1650)]
        public void ClampKeepsSliderRange(int value, int expected)
        {
            // Clamp keeps distances between 1000 and 3000: 999 rises to 1000, 3001 drops to 3000,
            // and 1650 is kept.
            Assert.Equal(expected, War3Camera.Clamp(value));
        }
    }
}
