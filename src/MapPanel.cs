/*
 * Shows a list of maps read from a text file on the server and downloads the chosen ones into the
 * game folder's Maps\Download directory. The list is fetched the first time the panel becomes
 * visible. Each later showing or folder change only rescans that directory to mark which maps are
 * already on disk. ShowList applies the search box filter and picks the status line from the
 * loading flags. Each MapItem holds its row's busy, progress, error and exists state, and raises
 * change notifications so its button updates while DownloadAsync runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zallanor.Hotkey;

namespace Zallanor
{
    public partial class MapPanel : UserControl
    {
        static readonly string ListUrl = ToolPackages.Server + "maptxt/mapAll.txt";
        static readonly string MapBaseUrl = ToolPackages.Server + "Map/";
        /// <summary>
        /// A 64 MB cap, checked against both the declared Content-Length and the running byte
        /// count, because the header may be absent.
        /// </summary>
        const long MaxMapBytes = 64L * 1024 * 1024;

        /// <summary>
        /// One shared client serves the list and every map download; the ten-minute timeout leaves
        /// room for large files on slow links.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// _loaded means a non-empty list arrived. _fetchFailed is set whenever loading ended with
        /// an empty list. _loading stops a second fetch from starting while one is in flight.
        /// </summary>
        bool _loaded, _loading, _fetchFailed;
        string _folder;
        List<MapItem> _all = new List<MapItem>();
        /// <summary>
        /// Base names of the .w3x files found on disk, compared case-insensitively.
        /// </summary>
        HashSet<string> _existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler ChooseRequested;

        public MapPanel()
        {
            InitializeComponent();
            UpdatePathInfo();
        }

        // War3Folder thay đổi (chọn war3.exe cho zallanor) – đừng bắt admin chọn lại.
        public void SetFolder(string folder)
        {
            _folder = folder;
            UpdatePathInfo();
            // Rescans only while shown; Panel_IsVisibleChanged rescans when the panel next
            // appears.
            if (IsVisible) RefreshExisting();
        }

        private void Panel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible) return;
            UpdatePathInfo();
            // A failed fetch leaves _loaded false, so the list is requested again each time the
            // panel is shown.
            if (!_loaded && !_loading) LoadListAsync();
            else RefreshExisting();
        }

        private async void LoadListAsync()
        {
            _loading = true;
            // Called before the request so the status line shows the loading message while it
            // runs.
            ShowList();
            string raw = null;
            try { raw = await Http.GetStringAsync(ListUrl); }
            catch (Exception ex) { HotkeyLog.Write("TaiMap", "Tai danh sach map that bai: " + ex.Message, ex); }
            // A failed request leaves raw null, which ParseList turns into an empty list, so a
            // network failure and an empty file both end with _fetchFailed set.
            _all = ParseList(raw);
            _loaded = _all.Count > 0;
            _fetchFailed = !_loaded;
            _loading = false;
            RefreshExisting();
        }

        // ===== Danh sách map =====
        // Dòng: "Tên map","tenfile.w3x" (có cả dòng chỉ có tên file).

        internal static List<MapItem> ParseList(string text)
        {
            var list = new List<MapItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in (text ?? "").Split('\n'))
            {
                // Splitting on newline alone leaves a trailing carriage return, which Trim
                // removes.
                var f = SplitCsv(raw.Trim());
                // Lines with a single field are skipped, so a line holding only a file name never
                // becomes an item.
                if (f.Count < 2) continue;
                string title = f[0].Trim(), file = f[1].Trim();
                // The first occurrence of a file name wins; a later line naming the same file in
                // different case is dropped.
                if (title.Length == 0 || !SafeFileName(file) || !seen.Add(file)) continue;
                list.Add(new MapItem { Title = title, File = file });
            }
            return list;
        }

        // Tách một dòng CSV; phần trích trong ngoặc kép được phép chứa dấu phẩy.
        internal static List<string> SplitCsv(string line)
        {
            var fields = new List<string>();
            if (string.IsNullOrEmpty(line)) return fields;
            var cur = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    // Inside quotes a doubled quote stands for one literal quote: "a""b" yields
                    // a"b.
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else cur.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { fields.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            // The last field is added after the loop, so "a," yields two fields, the second one
            // empty.
            fields.Add(cur.ToString());
            return fields;
        }

        // Tên map sẽ ghép vào đường dẫn máy chủ và thư mục Maps: chỉ chấp nhận tên file thuần.
        internal static bool SafeFileName(string name)
        {
            // Rejects separators and other invalid file-name characters so the name stays a single
            // path segment, both on the server and under Maps\Download. Names made only of dots,
            // such as "..", are refused.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 150) return false;
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            return name.Trim('.').Length > 0;
        }

        private void RefreshExisting()
        {
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_folder != null)
            {
                try
                {
                    // Only top-level .w3x files count, matched by name without extension against
                    // each item's File.
                    string dir = Path.Combine(_folder, "Maps", "Download");
                    if (Directory.Exists(dir))
                        foreach (string f in Directory.GetFiles(dir, "*.w3x"))
                            existing.Add(Path.GetFileNameWithoutExtension(f));
                }
                catch { }
            }
            _existing = existing;
            foreach (MapItem m in _all)
                if (!m.Busy) m.Exists = existing.Contains(m.File);
            ShowList();
        }

        private void ShowList()
        {
            string kw = (searchBox.Text ?? "").Trim();
            // The keyword may appear anywhere in the title or the file name, ignoring case. Both
            // branches build a new list, so ItemsSource always receives a fresh object.
            List<MapItem> shown = kw.Length == 0
                ? new List<MapItem>(_all)
                : _all.Where(m => m.Title.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0
                                  || m.File.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            mapList.ItemsSource = shown;
            UpdateCount();

            // Priority: loading first, then the fetch failure, then an empty search result.
            // Otherwise the status line is hidden.
            if (_loading) SetStatus("Đang tải danh sách map…");
            else if (!_loaded) SetStatus(_fetchFailed
                ? "Không tải được danh sách map. Hãy kiểm tra kết nối mạng rồi mở lại thẻ này."
                : "Đang tải danh sách map…");
            else if (shown.Count == 0) SetStatus("Không có map nào khớp với \"" + kw + "\".\nMap chưa có trong danh sách thì báo admin để cập nhật thêm.");
            else SetStatus(null);
        }

        private void UpdateCount()
        {
            if (!_loaded)
            {
                mapCount.Text = _loading ? "Đang tải danh sách map…" : "Chưa tải được danh sách map";
                return;
            }
            int have = _all.Count(m => m.Exists);
            // The count of maps already on disk is shown only once a folder is set.
            mapCount.Text = _all.Count + " map trên máy chủ" + (_folder != null ? " · máy bạn đã có " + have + " map" : "");
        }

        private void SetStatus(string text)
        {
            statusText.Text = text ?? "";
            statusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // ===== Thư mục lưu map =====

        private void UpdatePathInfo()
        {
            bool set = _folder != null;
            string dir = set ? Path.Combine(_folder, "Maps", "Download") : null;
            pathOkIcon.Visibility = set ? Visibility.Visible : Visibility.Collapsed;
            pathWarnIcon.Visibility = set ? Visibility.Collapsed : Visibility.Visible;
            saveInfo.Text = set ? "Map tải về lưu vào: " + dir : "Chưa chọn war3.exe. Hãy chọn trước khi tải map.";
            saveInfo.ToolTip = dir;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loaded) ShowList();
        }

        private void ChoosePath_Click(object sender, RoutedEventArgs e)
        {
            // The delegate is copied before the null check, so a handler removed in between cannot
            // cause a call on null.
            var h = ChooseRequested;
            if (h != null) h(this, EventArgs.Empty);
        }

        // ===== Tải map =====

        private sealed class MapError : Exception
        {
            /// <summary>
            /// Carries a message already worded for the user, which is shown as-is on the row.
            /// </summary>
            public MapError(string message) : base(message) { }
        }

        private async void MapDownload_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as MapItem;
            // Clicks on a busy row are ignored, so one item never runs two downloads at once.
            if (item == null || item.Busy) return;
            var owner = Window.GetWindow(this);

            if (_folder == null)
            {
                if (MessageDialog.Ask(owner, "Chưa chọn war3.exe nên zallanor chưa biết lưu map vào đâu.\nChọn file war3.exe bây giờ?", false))
                    ChoosePath_Click(this, null);
                // Checked again because the choose request may have set the folder through
                // SetFolder.
                if (_folder == null) return;
            }
            if (item.Exists
                && !MessageDialog.Ask(owner, "Máy bạn đã có " + item.FileName + ". Tải lại và thay file cũ?", false))
                return;

            await DownloadAsync(item, _folder);
        }

        private async Task DownloadAsync(MapItem item, string folder)
        {
            string dir = Path.Combine(folder, "Maps", "Download");
            string dst = Path.Combine(dir, item.File + ".w3x");
            // Data is written to a side file first, so a failed or partial download never
            // overwrites an existing map.
            string part = dst + ".fendafen-tai";
            string url = MapBaseUrl + Uri.EscapeDataString(item.File) + ".w3x";

            item.Error = null;
            // -1 marks unknown progress, so ButtonText shows no percentage yet.
            item.Progress = -1;
            item.Busy = true;
            // Set after the download completes, so an IOException from the delete or move is
            // reported as the map being in use rather than as a download failure.
            bool replacing = false;
            try
            {
                Directory.CreateDirectory(dir);
                // ResponseHeadersRead lets the size check run before any of the body is read.
                using (HttpResponseMessage resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                        throw new MapError("Máy chủ không còn map này, hãy báo admin.");
                    resp.EnsureSuccessStatusCode();
                    // -1 when the server sends no length; in that case no percentage is shown and
                    // the completeness check is skipped.
                    long total = resp.Content.Headers.ContentLength ?? -1;
                    // total >> 20 gives whole megabytes: 70,000,000 bytes shows as 66 MB.
                    if (total > MaxMapBytes) throw new MapError("Map quá lớn (" + (total >> 20) + " MB).");

                    using (Stream src = await resp.Content.ReadAsStreamAsync())
                    using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buf = new byte[81920];
                        var head = new byte[4];
                        int headLen = 0;
                        long got = 0;
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            // Collects the first four bytes even when they arrive across several
                            // reads.
                            for (int i = 0; i < n && headLen < 4; i++) head[headLen++] = buf[i];
                            got += n;
                            if (got > MaxMapBytes) throw new MapError("Map quá lớn.");
                            await fs.WriteAsync(buf, 0, n);
                            // Progress updates at most every 150 ms to limit notifications; for
                            // example, 30 MB received of 60 MB gives 50.
                            if (total > 0 && sw.ElapsedMilliseconds >= 150)
                            {
                                item.Progress = (int)(got * 100 / total);
                                sw.Restart();
                            }
                        }
                        // Rejects a body shorter or longer than the declared length.
                        if (total > 0 && got != total)
                            throw new MapError("Tải chưa trọn vẹn, hãy thử lại.");
                        // Có trang lỗi trả HTTP 200 – chỉ chấp nhận file là map thật (magic "HM3W").
                        if (headLen < 4 || Encoding.ASCII.GetString(head) != "HM3W")
                            throw new MapError("File tải về không phải map Warcraft III, hãy thử lại hoặc báo admin.");
                    }
                }

                replacing = true;
                if (File.Exists(dst))
                {
                    // Clears attributes such as read-only that would block File.Delete.
                    File.SetAttributes(dst, FileAttributes.Normal);
                    File.Delete(dst);
                }
                File.Move(part, dst);
                item.Exists = true;
                // Keeps the cached set in step with the disk without a full rescan.
                _existing.Add(item.File);
                HotkeyLog.Write("TaiMap", "Da tai " + item.File + ".w3x vao " + dir);
            }
            catch (MapError ex)
            {
                item.Error = ex.Message;
            }
            catch (UnauthorizedAccessException ex)
            {
                HotkeyLog.Write("TaiMap", "Khong ghi duoc " + dst + ": " + ex.Message, ex);
                item.Error = "Không ghi được vào " + dir + ". Hãy chạy zallanor bằng quyền Administrator (chuột phải, Run as administrator).";
            }
            catch (IOException ex)
            {
                HotkeyLog.Write("TaiMap", "Loi ghi " + dst + ": " + ex.Message, ex);
                item.Error = replacing
                    ? "Warcraft III đang dùng map này. Tắt game rồi tải lại."
                    : "Không tải hoặc ghi được map (" + ex.Message + "). Hãy thử lại.";
            }
            catch (Exception ex)
            {
                HotkeyLog.Write("TaiMap", "Tai " + url + " that bai: " + ex.Message, ex);
                item.Error = "Không tải được từ máy chủ map. Hãy kiểm tra mạng rồi thử lại.";
            }
            finally
            {
                // Removes the side file after any failure; after a successful move it no longer
                // exists. A failed delete is ignored.
                try { if (File.Exists(part)) File.Delete(part); } catch { }
                item.Busy = false;
                // Refreshes the on-disk count, which a successful download raises.
                UpdateCount();
            }
        }

        public sealed class MapItem : INotifyPropertyChanged
        {
            bool _exists, _busy;
            /// <summary>
            /// Starts at -1 to match the unknown-progress state that ButtonText uses.
            /// </summary>
            int _progress = -1;
            string _error;

            public string Title { get; set; }
            public string File { get; set; }
            public string FileName { get { return File + ".w3x"; } }
            public string SaveHint { get { return "Lưu vào Maps\\Download\\" + FileName; } }

            /// <summary>
            /// Each setter fires only on a real change, and also notifies the derived properties
            /// the row binds to, such as ButtonText.
            /// </summary>
            public bool Exists { get { return _exists; } set { if (_exists != value) { _exists = value; Changed("Exists", "ExistsVisibility", "ButtonText"); } } }
            public bool Busy { get { return _busy; } set { if (_busy != value) { _busy = value; Changed("Busy", "CanClick", "ButtonText"); } } }
            public int Progress { get { return _progress; } set { if (_progress != value) { _progress = value; Changed("Progress", "ButtonText"); } } }
            public string Error { get { return _error; } set { if (_error != value) { _error = value; Changed("Error", "ErrorVisibility"); } } }

            public bool CanClick { get { return !_busy; } }
            public string ButtonText
            {
                get
                {
                    // Busy with Progress 42 shows the percentage text; busy with -1 shows the
                    // plain downloading text.
                    if (_busy) return _progress < 0 ? "Đang tải…" : "Đang tải " + _progress + "%";
                    return _exists ? "Tải lại" : "Tải về";
                }
            }
            public Visibility ExistsVisibility { get { return _exists ? Visibility.Visible : Visibility.Collapsed; } }
            public Visibility ErrorVisibility { get { return string.IsNullOrEmpty(_error) ? Visibility.Collapsed : Visibility.Visible; } }

            public event PropertyChangedEventHandler PropertyChanged;
            void Changed(params string[] names)
            {
                var h = PropertyChanged;
                if (h == null) return;
                foreach (string n in names) h(this, new PropertyChangedEventArgs(n));
            }
        }
    }
}
