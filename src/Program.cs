using System;
using System.Diagnostics;
using System.Reflection;

namespace Zallanor
{
    public static class Program
    {
        // Phiên bản hiển thị trên thanh tiêu đề, ví dụ 1.0.0.
        public static string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Bản mở lại bằng quyền Administrator (--wait-pid <pid>) chờ bản cũ đóng hẳn rồi mới chạy.
            int i = Array.IndexOf(args, "--wait-pid");
            int pid;
            if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out pid))
            {
                try
                {
                    using (Process old = Process.GetProcessById(pid)) old.WaitForExit();
                }
                catch { }
            }

            var app = new App();
            app.InitializeComponent();
            app.Run(new MainWindow());
        }
    }
}
