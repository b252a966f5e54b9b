/*
 * Installs or removes a camera mod file plus an ini holding the camera distance in a game folder,
 * and inspects running game processes. Apply is the entry point: it removes both files when
 * disabled or when Smart App Control is on, and starts a one-time background Download when the
 * local copy beside the executable is missing. Otherwise it copies the mod only if its bytes
 * differ, then rewrites the ini. _downloading and _downloadError are shared between Apply and the
 * download task under Sync, and the task raises DownloadFinished at its end so the caller can run
 * Apply again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Zallanor.Hotkey
{
    // Bộ chỉnh camera MobaZCam.mix: cài vào thư mục game kèm độ cao (MobaZCam.ini), tải về một lần từ máy chủ.
    public static class War3Camera
    {
        /// <summary>
        /// Downloading and DownloadFailed are returned only while the local copy is missing; Failed
        /// comes with the exception message in error.
        /// </summary>
        public enum InstallStatus { Removed, Installed, NoFolder, Failed, BlockedBySac, Downloading, DownloadFailed, BlockedByAv }

        // Game đang chạy: mã tiến trình, thư mục và giờ mở (UTC).
        public sealed class War3Process
        {
            public int Id;
            public string Folder;
            public DateTime StartUtc;
        }

        const string MixName = "MobaZCam.mix";
        const string IniName = "MobaZCam.ini";
        /// <summary>
        /// Names are matched by Process.GetProcessesByName, which takes names without the .exe
        /// extension.
        /// </summary>
        static readonly string[] ProcessNames = { "war3", "Warcraft III", "Frozen Throne" };

        static readonly object Sync = new object();
        /// <summary>
        /// _downloading stops a second Apply from starting another download; _downloadError, once
        /// set, makes each Apply report DownloadFailed until the switch is turned off. Both are
        /// touched only under Sync.
        /// </summary>
        static bool _downloading;
        static string _downloadError;

        // Tải xong (thành công hay không); HotkeyPanel gọi lại Apply.
        public static event Action DownloadFinished;

        // Thư mục hotkey cạnh zallanor.exe, nơi giữ bản tải về.
        static string SourceFolder
        {
            // Falls back to the app domain base directory when the assembly location yields no
            // directory.
            get { return Path.Combine(Path.GetDirectoryName(typeof(War3Camera).Assembly.Location) ?? AppDomain.CurrentDomain.BaseDirectory, "hotkey"); }
        }

        /// <summary>
        /// Keeps the distance within 1000..3000: Clamp(500) is 1000, Clamp(5000) is 3000, and 1800
        /// stays 1800.
        /// </summary>
        public static int Clamp(int distance)
        {
            return Math.Max(1000, Math.Min(3000, distance));
        }

        // Game đầu tiên đang chạy mà đọc được đường dẫn; null khi không có.
        public static War3Process FindRunning()
        {
            var all = new List<Process>();
            foreach (string name in ProcessNames)
            {
                // A failure for one name is ignored, so the remaining names are still searched.
                try { all.AddRange(Process.GetProcessesByName(name)); }
                catch { }
            }
            War3Process found = null;
            foreach (Process p in all)
            {
                try
                {
                    // Once a match is found the remaining processes are not queried but still
                    // reach Dispose below; a process whose path cannot be read is skipped and the
                    // next one is tried.
                    string path = found == null ? ImagePath(p.Id) : null;
                    if (path != null)
                        found = new War3Process { Id = p.Id, Folder = Path.GetDirectoryName(path), StartUtc = p.StartTime.ToUniversalTime() };
                }
                catch { }
                p.Dispose();
            }
            return found;
        }

        // MobaZCam.mix có trong danh sách module của game (đọc được cả tiến trình 32-bit); lỗi = chưa nạp.
        public static bool IsLoadedBy(War3Process game)
        {
            if (game == null) return false;
            try
            {
                // Asking for both module kinds lets a 64-bit caller list the modules of a 32-bit
                // game.
                IntPtr snap = CreateToolhelp32Snapshot(SnapModule | SnapModule32, game.Id);
                if (snap == InvalidHandle) return false;
                try
                {
                    // dwSize must be set before Module32FirstW, which rejects an entry whose size
                    // field does not match the structure.
                    var entry = new ModuleEntry32 { dwSize = (uint)Marshal.SizeOf(typeof(ModuleEntry32)) };
                    for (bool ok = Module32FirstW(snap, ref entry); ok; ok = Module32NextW(snap, ref entry))
                        if (string.Equals(entry.szModule, MixName, StringComparison.OrdinalIgnoreCase)) return true;
                }
                finally
                {
                    NativeMethods.CloseHandle(snap);
                }
            }
            catch { }
            return false;
        }

        public static InstallStatus Apply(string folder, bool enabled, int distance, out string error)
        {
            error = null;
            try
            {
                if (!enabled)
                {
                    // Tắt công tắc cũng xoá lỗi tải đã nhớ.
                    lock (Sync) _downloadError = null;
                    if (!string.IsNullOrEmpty(folder)) Remove(folder);
                    return InstallStatus.Removed;
                }
                if (string.IsNullOrEmpty(folder)) return InstallStatus.NoFolder;
                // Checked before any download, so with Smart App Control on a previous install is
                // removed and nothing is fetched.
                if (SmartAppControlOn())
                {
                    Remove(folder);
                    return InstallStatus.BlockedBySac;
                }

                string source = Path.Combine(SourceFolder, MixName);
                if (!File.Exists(source))
                {
                    // The check and the flag update happen under one lock, so concurrent Apply
                    // calls start at most one download.
                    lock (Sync)
                    {
                        if (_downloadError != null)
                        {
                            error = _downloadError;
                            return InstallStatus.DownloadFailed;
                        }
                        if (!_downloading)
                        {
                            _downloading = true;
                            string url = ToolPackages.Server + "hotkey/" + MixName;
                            // Not awaited: Apply returns Downloading at once, and the task later
                            // raises DownloadFinished.
                            Task.Run(() => Download(url, source));
                        }
                    }
                    return InstallStatus.Downloading;
                }

                byte[] data = File.ReadAllBytes(source);
                string mix = Path.Combine(folder, MixName);
                // Comparing the full bytes skips rewriting an identical mod file; the ini below is
                // still rewritten on every call.
                if (!File.Exists(mix) || !File.ReadAllBytes(mix).SequenceEqual(data))
                {
                    File.WriteAllBytes(mix, data);
                    // Diệt virus xoá file ngay sau khi ghi.
                    if (!File.Exists(mix)) return InstallStatus.BlockedByAv;
                }
                // For a distance of 500 this writes distance=1000 followed by CRLF.
                File.WriteAllText(Path.Combine(folder, IniName), "distance=" + Clamp(distance) + "\r\n");
                return InstallStatus.Installed;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only IO and access errors become Failed; any other exception reaches the caller.
                error = ex.Message;
                return InstallStatus.Failed;
            }
        }

        static void Remove(string folder)
        {
            // Missing files are skipped, so removing from a folder with nothing installed does
            // nothing.
            foreach (string name in new[] { MixName, IniName })
            {
                string path = Path.Combine(folder, name);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        // Tải vào tên tạm rồi đổi tên; lỗi được nhớ cho đến khi tắt công tắc.
        static async Task Download(string url, string target)
        {
            try
            {
                byte[] data;
                using (var http = new HttpClient())
                    data = await http.GetByteArrayAsync(url).ConfigureAwait(false);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Writing under a side name means the real name appears only once the data is
                // complete, so Apply never copies a half-written file.
                string temp = target + ".download";
                File.WriteAllBytes(temp, data);
                // File.Move throws when the destination exists, hence the delete first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(temp, target);
            }
            catch (Exception ex)
            {
                HotkeyLog.Write("Camera", "Tai MobaZCam.mix that bai: " + url, ex);
                lock (Sync) _downloadError = ex.Message;
            }
            // The flag is cleared after success or failure, and the event is raised afterwards on
            // a background thread, so handlers that touch UI must marshal to the UI thread.
            lock (Sync) _downloading = false;
            // Copying the event to a local avoids a handler being removed between the null check
            // and the call.
            Action finished = DownloadFinished;
            if (finished != null) finished();
        }

        // Smart App Control của Windows 11 đang bật; đọc lỗi = tắt.
        static bool SmartAppControlOn()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Policy"))
                {
                    object value = key == null ? null : key.GetValue("VerifiedAndReputablePolicyState");
                    // Only an int value of 1 counts as on; a missing key, another value or type,
                    // or a read error all mean off.
                    return value is int && (int)value == 1;
                }
            }
            catch
            {
                return false;
            }
        }

        static string ImagePath(int pid)
        {
            // Limited-information access is enough for QueryFullProcessImageName.
            IntPtr process = NativeMethods.OpenProcess(ProcessQueryLimitedInformation, false, (uint)pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                var name = new StringBuilder(1024);
                int size = name.Capacity;
                // size goes in as the buffer capacity and comes back as the number of characters
                // written, so ToString(0, size) yields just the path; a path longer than 1024
                // characters makes the call fail and gives null.
                return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString(0, size) : null;
            }
            finally
            {
                NativeMethods.CloseHandle(process);
            }
        }

        // OpenProcess và CloseHandle ở NativeMethods; các hàm còn thiếu ở đây.
        const uint ProcessQueryLimitedInformation = 0x1000;
        const uint SnapModule = 0x8;
        const uint SnapModule32 = 0x10;
        /// <summary>
        /// The value CreateToolhelp32Snapshot returns on failure, which is not IntPtr.Zero.
        /// </summary>
        static readonly IntPtr InvalidHandle = new IntPtr(-1);

        /// <summary>
        /// Unicode layout of MODULEENTRY32W; szModule holds only the module file name, which is
        /// what IsLoadedBy compares.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ModuleEntry32
        {
            public uint dwSize;
            public uint th32ModuleID;
            public uint th32ProcessID;
            public uint GlblcntUsage;
            public uint ProccntUsage;
            public IntPtr modBaseAddr;
            public uint modBaseSize;
            public IntPtr hModule;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szModule;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExePath;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateToolhelp32Snapshot(uint flags, int pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool Module32FirstW(IntPtr snapshot, ref ModuleEntry32 entry);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool Module32NextW(IntPtr snapshot, ref ModuleEntry32 entry);
    }
}
