using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Zallanor.Hotkey
{
    // Gói công cụ phím tắt tải từ máy chủ của zallanor.
    public static class ToolPackages
    {
        static readonly HttpClient Http = new HttpClient();

        // Địa chỉ máy chủ (kết thúc bằng "/"); biến môi trường ZALLANOR_SERVER thay địa chỉ mặc định.
        public static string Server
        {
            get
            {
                string s = Environment.GetEnvironmentVariable("ZALLANOR_SERVER");
                return string.IsNullOrWhiteSpace(s) ? "http://203.0.113.10/" : s.Trim();
            }
        }

        // Tải gói, kiểm tra kích thước và SHA-256 rồi giải nén vào folder/<tên gói>; null là xong, còn lại là lý do lỗi.
        public static async Task<string> InstallAsync(string package, long size, string sha256, string folder)
        {
            byte[] data;
            try
            {
                using (HttpResponseMessage resp = await Http.GetAsync(Server + "hotkey/" + package))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        HotkeyLog.Write("CongCu", "Tai " + package + " that bai: HTTP " + (int)resp.StatusCode);
                        return "máy chủ trả lỗi HTTP " + (int)resp.StatusCode + ", hãy thử lại sau hoặc báo admin.";
                    }
                    data = await resp.Content.ReadAsByteArrayAsync();
                }
            }
            catch (Exception ex)
            {
                HotkeyLog.Write("CongCu", "Tai " + package + " that bai: " + ex.Message, ex);
                return "không kết nối được máy chủ (" + ex.Message + "). Hãy kiểm tra mạng rồi thử lại.";
            }

            if (data.Length != size)
            {
                HotkeyLog.Write("CongCu", "Goi " + package + " sai kich thuoc: " + data.Length + " byte, can " + size);
                return "gói tải về không đủ hoặc sai kích thước, hãy thử lại.";
            }
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            if (!string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
            {
                HotkeyLog.Write("CongCu", "Goi " + package + " sai SHA-256: " + hash);
                return "gói tải về không khớp mã kiểm tra (SHA-256), hãy thử lại hoặc báo admin.";
            }

            // net48 không có ExtractToDirectory ghi đè: giải nén từng mục, thay file cũ.
            string dir = Path.Combine(folder, Path.GetFileNameWithoutExtension(package));
            using (var zip = new ZipArchive(new MemoryStream(data)))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string dest = Path.Combine(dir, entry.FullName);
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, true);
                }
            }
            HotkeyLog.Write("CongCu", "Da cai " + package + " vao " + dir);
            return null;
        }
    }
}
