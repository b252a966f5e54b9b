/*
 * Tests ToolPackages.InstallAsync against a local HTTP server. The constructor builds a zip
 * holding one entry, bin/tool.exe with the text "new", and its SHA-256 in upper-case hex.
 * ZALLANOR_SERVER points at the server, and packages are served under hotkey/. Each test checks
 * the returned error string and what landed in a temporary folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;
using Zallanor.Hotkey;

namespace Zallanor.Tests
{
    /// <summary>
    /// The Server collection keeps this class and the camera tests from running in parallel, since
    /// both change the process-wide ZALLANOR_SERVER.
    /// </summary>
    [Collection("Server")]
    public class ToolPackagesTests : IDisposable
    {
        readonly string _oldServer = Environment.GetEnvironmentVariable("ZALLANOR_SERVER");
        readonly LoopbackServer _server = new LoopbackServer();
        readonly string _folder = Path.Combine(Path.GetTempPath(), "zallanor-tools-" + Guid.NewGuid().ToString("N"));
        readonly byte[] _zip;
        readonly string _sha;

        public ToolPackagesTests()
        {
            Environment.SetEnvironmentVariable("ZALLANOR_SERVER", _server.Base);
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(zip.CreateEntry("bin/tool.exe").Open()))
                    w.Write("new");
                _zip = ms.ToArray();
            }
            using (SHA256 sha = SHA256.Create())
                _sha = BitConverter.ToString(sha.ComputeHash(_zip)).Replace("-", "");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ZALLANOR_SERVER", _oldServer);
            _server.Dispose();
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task GoodPackage_UnpacksIntoOwnFolder_ReplacingOldFile()
        {
            _server.Add("hotkey/tool-1.0.zip", _zip);
            // The package unpacks under a folder named after the file without .zip. An existing
            // file there must be overwritten.
            string exe = Path.Combine(_folder, "tool-1.0", "bin", "tool.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "old");

            // Mã SHA-256 chữ thường vẫn khớp.
            string err = await ToolPackages.InstallAsync("tool-1.0.zip", _zip.Length, _sha.ToLowerInvariant(), _folder);

            Assert.Null(err);
            Assert.Equal("new", File.ReadAllText(exe));
        }

        [Theory]
        [InlineData(true, 1, false)]   // sai kích thước
        [InlineData(true, 0, true)]    // sai SHA-256
        [InlineData(false, 0, false)]  // 404
        public async Task BadDownload_ReturnsReason_UnpacksNothing(bool served, int sizeDelta, bool badDigest)
        {
            if (served) _server.Add("hotkey/tool-1.0.zip", _zip);
            // Flipping the first hex digit to 0, or to 1 when it already is 0, always gives a
            // wrong digest of the same length.
            string sha = badDigest ? (_sha[0] == '0' ? "1" : "0") + _sha.Substring(1) : _sha;

            string err = await ToolPackages.InstallAsync("tool-1.0.zip", _zip.Length + sizeDelta, sha, _folder);

            Assert.False(string.IsNullOrEmpty(err));
            // A failed download or check leaves no folder behind, not even an empty one.
            Assert.False(Directory.Exists(_folder));
        }
    }
}
