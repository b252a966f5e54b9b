/*
 * Appends timestamped lines to zallanor.log in the application-data folder, creating the folder on
 * each write; every failure is swallowed, so callers never get an exception from logging.
 */
using System;
using System.IO;

namespace Zallanor.Hotkey
{
    // Nhật ký của zallanor trong thư mục dữ liệu ứng dụng; ghi lỗi không bao giờ làm hỏng chương trình.
    public static class HotkeyLog
    {
        /// <summary>
        /// Serializes appends from the hook thread and other threads so lines do not interleave.
        /// </summary>
        static readonly object Sync = new object();

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zallanor"); }
        }

        public static void Write(string area, string message)
        {
            Write(area, message, null);
        }

        public static void Write(string area, string message, Exception ex)
        {
            try
            {
                // A line holds the timestamp, the bracketed area and the message; with an
                // exception, its full ToString text follows on new lines.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + area + "] " + message
                    + (ex != null ? Environment.NewLine + ex : "") + Environment.NewLine;
                lock (Sync)
                {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(Path.Combine(Folder, "zallanor.log"), line);
                }
            }
            catch { }
        }
    }
}
