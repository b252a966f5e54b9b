/*
 * Backs a settings tab that edits one HotkeySettings object, saves it, hands it to the shared
 * HotkeyEngine, and rebuilds its status text from engine state and from what it finds on disk.
 * Init must run once before anything else: it loads settings, resolves the game folder, builds the
 * key cells in code, fills checkboxes under the _hkLoading guard, and subscribes to engine and
 * download events that Shutdown later removes. Game-folder changes go through RefreshWar3, which
 * re-resolves the folder and then reinstalls the camera add-on, rebuilds the map list and
 * schedules a CustomKeys write. Every key edit ends in CommitHotkeys. CustomKeys writes are
 * debounced through one DispatcherTimer and run off the UI thread, and tool cards find, download
 * with an expected size and SHA-256 digest, and launch external programs elevated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Zallanor.Hotkey;
using Microsoft.Win32;
using Path = System.IO.Path;
using KeyBinding = Zallanor.Hotkey.KeyBinding;

namespace Zallanor
{
    /// <summary>
    /// Tab phím tắt: đổi phím ô đồ / phím kỹ năng của Warcraft III trong game,
    /// tạo CustomKeys.txt cho các map đã chọn, phím kỹ năng cũng có thể bấm theo vị trí ô,
    /// chỉnh độ cao camera và độ phân giải Warcraft III dùng khi mở, mở các công cụ phím tắt đi kèm.
    /// Nếu game chạy bằng quyền Administrator thì zallanor cũng phải chạy bằng quyền Administrator.
    /// </summary>
    public partial class HotkeyPanel : UserControl
    {
        /// <summary>
        /// Cell codes share one int space. Item slots use 0 to 5, skill cells add this base, and
        /// the camera key uses HkCameraCode. For example, skill 3 is code 103 and reads Skills[3].
        /// HkGet, HkSet and each cell button's Tag rely on this layout.
        /// </summary>
        private const int HkSkillBase = 100;
        /// <summary>
        /// Kept above the skill range so it never maps into Skills; HkGet and HkSet test it before
        /// the slot and skill ranges.
        /// </summary>
        private const int HkCameraCode = 200;
        /// <summary>
        /// Height shown as the game's own camera height when the camera switch is off, and the
        /// value the Default button restores.
        /// </summary>
        private const int CamDefaultDistance = 1650;
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER that War3FolderFromRegistry reads.
        /// </summary>
        private const string War3RegKey = @"Software\Blizzard Entertainment\Warcraft III";
        /// <summary>
        /// Access right passed to OpenProcess; QueryFullProcessImageName accepts a handle opened
        /// with this limited right.
        /// </summary>
        private const uint ProcessQueryLimitedInformation = 0x1000;
        /// <summary>
        /// ShowWindow command that brings a minimized tool window back before it is focused.
        /// </summary>
        private const int SwRestore = 9;
        /// <summary>
        /// Win32 error code Process.Start reports when the elevation prompt is declined;
        /// HkToolOpen_Click turns it into a hint rather than an error.
        /// </summary>
        private const int ErrorCancelled = 1223;
        /// <summary>
        /// Enter is never captured as a hotkey; Panel_PreviewKeyDown ignores this virtual-key code.
        /// </summary>
        private const int VkReturn = 0x0D;

        /// <summary>
        /// Owner for every dialog; its Activated event triggers a full recheck of folder and status
        /// lines.
        /// </summary>
        private Window _owner;
        /// <summary>
        /// Together with _closed, this makes Init single-shot and turns later handlers into no-ops
        /// after Shutdown.
        /// </summary>
        private bool _inited;
        private bool _closed;
        /// <summary>
        /// Follows the latest SetRoom call, including null. _war3RoomId keeps the last non-empty
        /// room, so the map family is still known between rooms.
        /// </summary>
        private string _roomId;
        private string _war3RoomId;
        /// <summary>
        /// Set while code writes IsChecked values, so Checked handlers do not treat them as user
        /// edits and save half-loaded settings.
        /// </summary>
        private bool _hkLoading;
        /// <summary>
        /// Resolved install folder or null; _war3Source holds the explanation shown under it on the
        /// card.
        /// </summary>
        private string _war3Folder;
        private string _war3Source;
        /// <summary>
        /// Last folder announced through War3FolderChanged, so the event fires once per real
        /// change.
        /// </summary>
        private string _war3FolderNotified;
        /// <summary>
        /// Stays false until InitScreen finishes; _camReady plays the same role for InitCamera.
        /// Both block their handlers and status updates before the controls hold loaded values.
        /// </summary>
        private bool _scrReady;
        private string _scrError;
        private bool _camReady;
        /// <summary>
        /// Raised while SetCameraDistance moves the slider itself, so the slider's ValueChanged
        /// does not call back into SetCameraDistance.
        /// </summary>
        private bool _camSync;
        private string _camInstallError;
        /// <summary>
        /// Latest text from the engine's CameraNote event, appended to the installed-camera status.
        /// It is cleared when the camera switch flips.
        /// </summary>
        private string _camNote;
        /// <summary>
        /// One shared debounce timer for CustomKeys writes; _hkApplying marks a write in progress.
        /// </summary>
        private DispatcherTimer _hkApplyTimer;
        private bool _hkApplying;
        /// <summary>
        /// Suppresses HkMap_Changed while BuildHotkeyMapList creates checkboxes whose IsChecked is
        /// already set.
        /// </summary>
        private bool _hkMapListLoading;

        /// <summary>
        /// Working copy of all settings. Init replaces it with HotkeySettings.Load, and each edit
        /// saves it.
        /// </summary>
        private HotkeySettings _hk = new HotkeySettings();
        /// <summary>
        /// Keyed by cell code and filled by AddHotkeyCell. _hkKeys holds the text block that shows
        /// each bound key.
        /// </summary>
        private readonly Dictionary<int, Button> _hkButtons = new Dictionary<int, Button>();
        private readonly Dictionary<int, TextBlock> _hkKeys = new Dictionary<int, TextBlock>();
        /// <summary>
        /// Code of the cell waiting for a key press, or -1 when none is capturing.
        /// </summary>
        private int _hkCapturing = -1;
        /// <summary>
        /// Read once at construction. An elevated process never shows the Administrator restart
        /// card.
        /// </summary>
        private readonly bool _hkSelfElevated = HotkeyEngine.IsProcessElevated();
        /// <summary>
        /// Time the game's resolution setting last changed. A game process started before this
        /// needs a restart; MinValue means no change was made yet.
        /// </summary>
        private DateTime _scrChangedUtc = DateTime.MinValue;
        private War3Camera.InstallStatus _camInstall = War3Camera.InstallStatus.Removed;
        /// <summary>
        /// Tools with a download in flight; used to disable their button and ignore repeat clicks.
        /// </summary>
        private readonly HashSet<HotkeyTool> _hkToolBusy = new HashSet<HotkeyTool>();
        /// <summary>
        /// Last download error per tool, shown on its card until the next attempt removes it.
        /// </summary>
        private readonly Dictionary<HotkeyTool, string> _hkToolError = new Dictionary<HotkeyTool, string>();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public HotkeyPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once after the control exists; repeat calls and calls after Shutdown return at
        /// once. Without an owner, the control's own window is used.
        /// </summary>
        public void Init(Window owner)
        {
            if (_inited || _closed) return;
            _inited = true;
            _owner = owner ?? Window.GetWindow(this);
            // Settings load before the folder is resolved because ResolveWar3Folder reads, and may
            // overwrite, the saved folder.
            _hk = HotkeySettings.Load();
            ResolveWar3Folder();
            UpdateWar3Card();

            // Creates six item-slot cells with codes 0 to 5, each labelled with its number and the
            // matching SlotTargetNames entry, so that array must have at least six entries.
            for (int i = 0; i < 6; i++)
                AddHotkeyCell(hkSlotGrid, i, "Ô " + (i + 1) + " · " + HotkeySettings.SlotTargetNames[i], "Bấm để đổi phím cho ô đồ " + (i + 1));
            if (HkSkillFeature)
            {
                // Twelve skill cells fill the 4-column grid as three rows. For example, index 6 is
                // labelled row 6/4+1 = 2, column 6%4+1 = 3.
                for (int i = 0; i < 12; i++)
                    AddHotkeyCell(hkSkillGrid, HkSkillBase + i, HkSkillNames[i], "Hàng " + (i / 4 + 1) + ", cột " + (i % 4 + 1) + " của bảng lệnh. Bấm để gán phím.");
            }
            hkSkillCard.Visibility = HkSkillFeature ? Visibility.Visible : Visibility.Collapsed;
            hkSkillApplyCard.Visibility = HkSkillFeature ? Visibility.Visible : Visibility.Collapsed;
            BuildHotkeyToolList();

            // Control states are written under _hkLoading so HkOption_Changed, HkSkillMode_Checked
            // and HkClickMethod_Checked do not save or re-apply during loading.
            _hkLoading = true;
            hkEnabled.IsChecked = _hk.Enabled;
            hkPauseChat.IsChecked = _hk.PauseInChat;
            hkBlockWin.IsChecked = _hk.BlockWinKey;
            hkLockMouse.IsChecked = _hk.LockMouse;
            hkModeAuto.IsChecked = _hk.SkillMode == "auto";
            hkModeKeys.IsChecked = _hk.SkillMode == "customkeys";
            hkModeClick.IsChecked = _hk.SkillMode == "click";
            hkClickPost.IsChecked = _hk.ClickMethod == "post";
            hkClickFast.IsChecked = _hk.ClickMethod == "fast";
            _hkLoading = false;

            // Cells are drawn once the settings are loaded. With the skill feature off, any
            // CustomKeys file in the game folder is removed in the background.
            RefreshHotkeySlots();
            if (HkSkillFeature)
            {
                UpdateSkillWarning();
                BuildHotkeyMapList();
            }
            else
            {
                RemoveMobazCustomKeys(_war3Folder);
            }

            // Subscribed here and removed in Shutdown; the handler posts to the UI thread.
            HotkeyEngine.Instance.StateChanged += OnEngineStateChanged;
            // Click mode is set before the first Apply, so the engine starts with the right mode
            // for the remembered room.
            HotkeyEngine.Instance.SkillClickActive = HkSkillFeature && _hk.Enabled && UseSkillClick(CurrentRoomFamily());
            // InitCamera adds the camera key cell and InitScreen may write the game's resolution.
            // Both run before the engine first receives the settings.
            InitCamera();
            InitScreen();
            HotkeyEngine.Instance.Apply(_hk);
            UpdateHotkeyStatus();
            // Each activation of the owner rechecks folder and status, since the game may have
            // been started or closed in the meantime.
            if (_owner != null) _owner.Activated += Owner_Activated;
            // A room passed through SetRoom before Init is acted on here.
            if (_war3RoomId != null && HkSkillFeature && _hk.Enabled) ScheduleSkillApply();
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread it re-posts itself through the Dispatcher
        /// and returns.
        /// </summary>
        public void SetRoom(string roomId)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetRoom(roomId)));
                return;
            }
            // Blank or null ids only clear _roomId; the last real room stays in _war3RoomId.
            // Example: " war3-lod " is stored as "war3-lod".
            string room = string.IsNullOrWhiteSpace(roomId) ? null : roomId.Trim();
            _roomId = room;
            if (room == null) return;
            _war3RoomId = room;
            // A room set before Init is only remembered; Init schedules the write for it later.
            if (!_inited || _closed) return;

            // Entering a room rechecks the folder and reinstalls the camera add-on. When no game
            // is running, it also rewrites the fixed aspect's resolution so the next launch uses
            // it.
            RefreshWar3();
            EnsureCameraInstalled();
            if (_hk.ScreenAspect != "game" && War3Camera.FindRunning() == null) ApplyScreenAspect();
            if (HkSkillFeature)
            {
                HotkeyEngine.Instance.SkillClickActive = _hk.Enabled && UseSkillClick(CurrentRoomFamily());
                if (_hk.Enabled) ScheduleSkillApply();
            }
        }

        public void Shutdown()
        {
            // Idempotent: a second call returns at once.
            if (_closed) return;
            _closed = true;
            // Cancels the pending CustomKeys write and removes every singleton and static event
            // handler, so the engine and War3Camera keep no reference to this panel.
            if (_hkApplyTimer != null) _hkApplyTimer.Stop();
            HotkeyEngine.Instance.StateChanged -= OnEngineStateChanged;
            HotkeyEngine.Instance.CameraNote -= OnCameraNote;
            War3Camera.DownloadFinished -= OnCameraDownloadFinished;
            if (_owner != null) _owner.Activated -= Owner_Activated;
            // Saved only after Init, since before that _hk holds defaults rather than loaded
            // settings.
            if (_inited) _hk.Save();
            HotkeyEngine.Instance.Shutdown();
        }

        private void Owner_Activated(object sender, EventArgs e)
        {
            if (_closed) return;
            RefreshWar3();
            UpdateScreenStatus();
            UpdateCameraStatus();
            UpdateHotkeyStatus();
        }

        /// <summary>
        /// Becoming visible rebuilds the lists that depend on disk contents and running processes.
        /// </summary>
        private void Panel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!_inited || _closed || !IsVisible) return;
            RefreshWar3();
            if (HkSkillFeature) BuildHotkeyMapList();
            BuildHotkeyToolList();
            UpdateScreenStatus();
            UpdateCameraStatus();
            UpdateHotkeyStatus();
        }

        /// <summary>
        /// The engine may raise this off the UI thread, so the redraw is posted to the Dispatcher
        /// and skipped once closed.
        /// </summary>
        private void OnEngineStateChanged(HotkeyState state)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_closed) UpdateHotkeyStatus();
            }));
        }

        /// <summary>
        /// True only for a non-blank folder containing war3.exe. Invalid path characters or IO
        /// errors count as not a game folder.
        /// </summary>
        internal static bool IsWar3Folder(string folder)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder, "war3.exe"));
            }
            catch
            {
            }
            return false;
        }

        public string War3Folder
        {
            get { return _war3Folder; }
        }

        public event Action<string> War3FolderChanged;
        public event Action<string> War3FolderPicked;

        /// <summary>
        /// Opens the same war3.exe picker as the card's button, for callers outside the panel.
        /// </summary>
        public void ChooseWar3()
        {
            HkChooseWar3_Click(this, null);
        }

        /// <summary>
        /// Compares folders after converting both to full paths without a trailing backslash,
        /// ignoring case. Two empty values are equal and one empty value never matches; if
        /// conversion throws, the raw strings are compared. Example: C:\Games\War3\ equals
        /// c:\games\war3.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b);
            try
            {
                a = Path.GetFullPath(a).TrimEnd('\\');
                b = Path.GetFullPath(b).TrimEnd('\\');
            }
            catch
            {
            }
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the folder in fixed priority: a running game, then the saved folder, then
        /// paket.xml beside the executable, then the registry. Each candidate must contain
        /// war3.exe, and null means nothing qualified.
        /// </summary>
        private void ResolveWar3Folder()
        {
            string folder = null;
            string source = null;
            War3Camera.War3Process running = War3Camera.FindRunning();
            if (running != null && IsWar3Folder(running.Folder))
            {
                folder = running.Folder;
                // A running game's folder is saved only when the user never picked one or picked
                // the same one. A game running from elsewhere is used for now without overwriting
                // the user's choice.
                if (!_hk.War3FolderChosen || SamePath(_hk.War3Folder, folder))
                {
                    source = "Theo Warcraft III đang mở.";
                    // Saving only on a real difference avoids a settings write on every refresh.
                    if (!SamePath(_hk.War3Folder, folder))
                    {
                        _hk.War3Folder = folder;
                        _hk.Save();
                    }
                }
                else
                {
                    source = "Theo Warcraft III đang mở (khác thư mục bạn đã chọn; tắt game thì zallanor dùng lại thư mục đã chọn).";
                }
            }
            else if (IsWar3Folder(_hk.War3Folder))
            {
                folder = _hk.War3Folder;
                source = _hk.War3FolderChosen ? "Thư mục bạn đã chọn." : "Thư mục của Warcraft III mở lần trước.";
            }
            else if ((folder = War3FolderFromPaket()) != null)
            {
                source = "Lấy từ file paket.xml cạnh zallanor.exe.";
            }
            else if ((folder = War3FolderFromRegistry()) != null)
            {
                source = "Lấy từ cài đặt của Warcraft III (registry).";
            }

            // Converted to one full-path form so SamePath comparisons and the displayed exe path
            // agree; a path that cannot be converted is kept as is.
            if (folder != null)
            {
                try
                {
                    folder = Path.GetFullPath(folder).TrimEnd('\\');
                }
                catch
                {
                }
            }
            _war3Folder = folder;
            _war3Source = source;
        }

        /// <summary>
        /// Reads the first settings/war3 element of paket.xml; a missing file, missing element or
        /// any parse or IO failure gives null.
        /// </summary>
        private static string War3FolderFromPaket()
        {
            try
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "paket.xml");
                if (!File.Exists(file)) return null;

                // DTD processing is prohibited and no resolver is set, so the file cannot pull in
                // external entities.
                var doc = new System.Xml.XmlDocument { XmlResolver = null };
                var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
                using (var reader = System.Xml.XmlReader.Create(file, settings))
                    doc.Load(reader);

                var node = doc.SelectSingleNode("settings/war3") as System.Xml.XmlElement;
                if (node == null) return null;
                string value = node.GetAttribute("value");
                // Falls back to the element's first attribute when there is no non-empty value
                // attribute.
                if (string.IsNullOrEmpty(value) && node.Attributes.Count > 0) value = node.Attributes[0].Value;
                value = (value ?? string.Empty).Trim();
                if (value.Length == 0) return null;

                // The value may name the folder itself or a file inside it; for a file, its
                // directory is used. Example: a value ending in war3.exe gives the folder holding
                // it.
                string folder = Directory.Exists(value) ? value : Path.GetDirectoryName(value);
                return IsWar3Folder(folder) ? folder : null;
            }
            catch
            {
                return null;
            }
        }

        private static string War3FolderFromRegistry()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(War3RegKey))
                {
                    if (key == null) return null;
                    // Tries InstallPath, then InstallPathX; the first value that points at a
                    // folder with war3.exe wins.
                    foreach (string name in new[] { "InstallPath", "InstallPathX" })
                    {
                        string folder = (key.GetValue(name) as string ?? string.Empty).Trim();
                        if (IsWar3Folder(folder)) return folder;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Re-resolves the folder and redraws the card. The heavier follow-up runs only when the
        /// folder actually changed, including a change to or from null.
        /// </summary>
        private void RefreshWar3()
        {
            string previous = _war3Folder;
            ResolveWar3Folder();
            UpdateWar3Card();
            if (SamePath(previous, _war3Folder)) return;

            EnsureCameraInstalled();
            if (HkSkillFeature)
            {
                BuildHotkeyMapList();
                if (_hk.Enabled) ScheduleSkillApply();
            }
            else
            {
                RemoveMobazCustomKeys(_war3Folder);
            }
            UpdateScreenStatus();
        }

        private void UpdateWar3Card()
        {
            // Fills the game card from _war3Folder and _war3Source, swapping the check and warning
            // icons.
            bool found = _war3Folder != null;
            string exe = found ? Path.Combine(_war3Folder, "war3.exe") : null;
            hkWar3Title.Text = found ? "Đã tìm thấy Warcraft III" : "Chưa tìm thấy Warcraft III";
            hkWar3Path.Text = found ? exe : "Bấm \"Chọn war3.exe...\" rồi chọn file war3.exe trong thư mục cài game.";
            hkWar3Path.ToolTip = found ? exe : null;
            hkWar3Source.Text = found ? _war3Source : "Cần war3.exe để tải map, cài bộ chỉnh camera. Phím ô đồ dùng được cả khi chưa chọn.";
            hkWar3OkIcon.Visibility = found ? Visibility.Visible : Visibility.Collapsed;
            hkWar3WarnIcon.Visibility = found ? Visibility.Collapsed : Visibility.Visible;

            // Fires only when the folder differs from the last one announced. Both start as null,
            // so a panel that never finds the game raises nothing.
            if (!SamePath(_war3FolderNotified, _war3Folder))
            {
                _war3FolderNotified = _war3Folder;
                var handler = War3FolderChanged;
                if (handler != null) handler(_war3Folder);
            }
        }

        /// <summary>
        /// Lets the user point at war3.exe. The choice is saved and marked as chosen, which stops a
        /// running game in another folder from overwriting it.
        /// </summary>
        private void HkChooseWar3_Click(object sender, RoutedEventArgs e)
        {
            if (!_inited || _closed) return;
            var dialog = new OpenFileDialog
            {
                Title = "Chọn file war3.exe trong thư mục cài Warcraft III",
                Filter = "Warcraft III (war3.exe)|war3.exe",
                FileName = "war3.exe",
                CheckFileExists = true,
                Multiselect = false,
                DereferenceLinks = true
            };
            try
            {
                // Starts in the current folder when it still exists; a failure here only loses the
                // starting directory.
                if (_war3Folder != null && Directory.Exists(_war3Folder)) dialog.InitialDirectory = _war3Folder;
            }
            catch
            {
            }
            // A cancelled dialog gives false or null, and both end the handler.
            if (!(_owner != null ? dialog.ShowDialog(_owner) : dialog.ShowDialog()).GetValueOrDefault()) return;

            string file = dialog.FileName;
            string folder = Path.GetDirectoryName(file);
            // The filter does not stop other names typed into the box, so the name and folder are
            // checked again here.
            if (!string.Equals(Path.GetFileName(file), "war3.exe", StringComparison.OrdinalIgnoreCase) || !IsWar3Folder(folder))
            {
                MessageDialog.Info(_owner, "File bạn chọn không phải war3.exe:\n" + file + "\nHãy chọn đúng file war3.exe trong thư mục cài Warcraft III.", true);
                return;
            }

            // The folder is stored before RefreshWar3 so resolution sees it. War3FolderPicked
            // fires afterwards, even when a game running from elsewhere keeps priority.
            _hk.War3Folder = folder;
            _hk.War3FolderChosen = true;
            _hk.Save();
            RefreshWar3();
            var picked = War3FolderPicked;
            if (picked != null) picked(folder);

            // A game running from a different folder still wins in ResolveWar3Folder, so the user
            // is told which folder is in use.
            War3Camera.War3Process running = War3Camera.FindRunning();
            if (running != null && !SamePath(running.Folder, folder))
                MessageDialog.Info(_owner, "Warcraft III đang mở từ thư mục khác (" + running.Folder + "). zallanor dùng thư mục của game đang mở; tắt game thì zallanor dùng thư mục bạn vừa chọn.", false);
        }

        private static void RemoveMobazCustomKeys(string folder)
        {
            // Runs CustomKeysBuilder.Remove on a pool thread without awaiting it; a null folder
            // does nothing.
            if (folder != null) Task.Run(() => CustomKeysBuilder.Remove(folder));
        }

        /// <summary>
        /// Maps a code to its binding: the camera code is tested first, codes below HkSkillBase
        /// read Slots, and the rest read Skills. Example: code 4 reads Slots[4] and code 111 reads
        /// Skills[11].
        /// </summary>
        private KeyBinding HkGet(int code)
        {
            if (code == HkCameraCode) return _hk.CameraKey;
            if (code < HkSkillBase) return _hk.Slots[code];
            return _hk.Skills[code - HkSkillBase];
        }

        /// <summary>
        /// Inverse of HkGet over the same code ranges.
        /// </summary>
        private void HkSet(int code, KeyBinding binding)
        {
            if (code == HkCameraCode)
            {
                _hk.CameraKey = binding;
                return;
            }
            if (code >= HkSkillBase)
            {
                _hk.Skills[code - HkSkillBase] = binding;
                return;
            }
            _hk.Slots[code] = binding;
        }

        /// <summary>
        /// Builds one clickable cell whose Tag carries its code. The key text block is stored so
        /// RefreshHotkeySlots can update it without rebuilding the grid.
        /// </summary>
        private void AddHotkeyCell(UniformGrid grid, int code, string label, string tooltip)
        {
            var keyText = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var labelText = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(0, 3, 0, 0),
                Foreground = (Brush)FindResource("B.Subtle"),
                Text = label,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var content = new StackPanel();
            content.Children.Add(keyText);
            content.Children.Add(labelText);

            var button = new Button
            {
                Style = (Style)FindResource("Hotkey.Slot"),
                Content = content,
                Tag = code,
                ToolTip = tooltip
            };
            button.Click += HkSlot_Click;
            // Losing focus while capturing ends capture, so a key pressed elsewhere is not taken
            // as the new binding.
            button.LostKeyboardFocus += (s, ev) =>
            {
                if (_hkCapturing == (int)((FrameworkElement)s).Tag) StopHotkeyCapture();
            };
            _hkButtons[code] = button;
            _hkKeys[code] = keyText;
            grid.Children.Add(button);
        }

        /// <summary>
        /// Redraws every cell. The capturing cell shows a prompt in the accent colour, an empty
        /// binding shows a dash in a subtle colour, and the rest show their key.
        /// </summary>
        private void RefreshHotkeySlots()
        {
            foreach (var pair in _hkKeys)
            {
                int code = pair.Key;
                KeyBinding binding = HkGet(code);
                bool capturing = code == _hkCapturing;
                pair.Value.Text = capturing ? "Nhấn phím" : binding.IsEmpty ? "—" : binding.ToString();
                pair.Value.Foreground = (Brush)FindResource(capturing ? "B.Accent" : binding.IsEmpty ? "B.Subtle" : "B.Text");
                _hkButtons[code].BorderBrush = (Brush)FindResource(capturing ? "B.Accent" : "B.Border");
            }
        }

        private void HkSlot_Click(object sender, RoutedEventArgs e)
        {
            int code = (int)((FrameworkElement)sender).Tag;
            // Clicking the capturing cell again cancels capture; clicking another cell moves
            // capture to it.
            _hkCapturing = _hkCapturing == code ? -1 : code;
            RefreshHotkeySlots();
        }

        private void StopHotkeyCapture()
        {
            _hkCapturing = -1;
            RefreshHotkeySlots();
        }

        private void Panel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled at preview level for the whole panel, so while a cell captures, no key
            // reaches other controls.
            if (_hkCapturing < 0) return;
            e.Handled = true;

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey; IME input
            // is unwrapped the same way. Example: Alt+Q arrives as System with SystemKey Q.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            ModifierKeys mods = Keyboard.Modifiers;
            // Plain Escape cancels. Plain Backspace or Delete clears the cell and commits.
            if (key == Key.Escape && mods == ModifierKeys.None)
            {
                StopHotkeyCapture();
                return;
            }
            if ((key == Key.Back || key == Key.Delete) && mods == ModifierKeys.None)
            {
                HkSet(_hkCapturing, new KeyBinding());
                CommitHotkeys();
                StopHotkeyCapture();
                return;
            }

            int vk = KeyInterop.VirtualKeyFromKey(key);
            // Ignores lone modifier keys, Enter, keys with no virtual-key code and any combination
            // with a Windows key, and capture stays active.
            if (vk == 0 || KeyBinding.IsModifierKey(vk) || vk == VkReturn || (mods & ModifierKeys.Windows) != 0) return;

            var binding = new KeyBinding
            {
                Vk = vk,
                Alt = (mods & ModifierKeys.Alt) != 0,
                Ctrl = (mods & ModifierKeys.Control) != 0,
                Shift = (mods & ModifierKeys.Shift) != 0
            };
            // The engine's pause key cannot be bound. The cell shows a hint and keeps capturing.
            if (HotkeyEngine.IsPauseKey(binding))
            {
                _hkKeys[_hkCapturing].Text = "Phím tạm tắt";
                return;
            }
            // Skill cells accept only what IsValidSkillKey allows; slots and the camera key have
            // no such limit.
            if (_hkCapturing >= HkSkillBase && _hkCapturing != HkCameraCode && !HotkeySettings.IsValidSkillKey(binding))
            {
                _hkKeys[_hkCapturing].Text = "Chỉ chữ/số";
                return;
            }

            // Any other cell holding the same binding receives the capturing cell's old one, so
            // keys swap rather than duplicate. Example: slot 1 on Numpad7 and slot 2 on Numpad8;
            // pressing Numpad7 for slot 2 leaves slot 1 on Numpad8. An empty old binding leaves
            // the other cell empty.
            foreach (int code in _hkKeys.Keys.ToList())
            {
                if (code != _hkCapturing && HkGet(code).SameAs(binding))
                    HkSet(code, HkGet(_hkCapturing).Clone());
            }
            HkSet(_hkCapturing, binding);
            CommitHotkeys();
            StopHotkeyCapture();
        }

        /// <summary>
        /// Common end of every edit: saves, hands the settings to the engine, redraws cells and
        /// both status lines, and with the skill feature on, checks clashes and schedules a write.
        /// </summary>
        private void CommitHotkeys()
        {
            _hk.Save();
            HotkeyEngine.Instance.Apply(_hk);
            RefreshHotkeySlots();
            UpdateHotkeyStatus();
            UpdateCameraStatus();
            if (HkSkillFeature)
            {
                UpdateSkillWarning();
                ScheduleSkillApply();
            }
        }

        private void HkOption_Changed(object sender, RoutedEventArgs e)
        {
            // Shared by the four option checkboxes. The null checks cover Checked events raised
            // while the named controls are still being created.
            if (!_inited || _hkLoading || hkEnabled == null || hkPauseChat == null || hkBlockWin == null || hkLockMouse == null) return;
            // Flipping the main switch clears any pause and records that the user chose the
            // enabled state.
            if (sender == hkEnabled)
            {
                HotkeyEngine.Instance.SetPaused(false);
                _hk.EnabledChosen = true;
            }
            // All four options are read back, whichever box changed.
            _hk.Enabled = hkEnabled.IsChecked.GetValueOrDefault();
            _hk.PauseInChat = hkPauseChat.IsChecked.GetValueOrDefault();
            _hk.BlockWinKey = hkBlockWin.IsChecked.GetValueOrDefault();
            _hk.LockMouse = hkLockMouse.IsChecked.GetValueOrDefault();
            CommitHotkeys();
        }

        /// <summary>
        /// Restores the default slot keys. A camera or skill key equal to any default is cleared
        /// first, so defaults never end up duplicated. Expects DefaultSlots to return six bindings.
        /// </summary>
        private void HkReset_Click(object sender, RoutedEventArgs e)
        {
            if (!_inited) return;
            var defaults = HotkeySettings.DefaultSlots();
            foreach (var d in defaults)
                if (_hk.CameraKey.SameAs(d)) _hk.CameraKey = new KeyBinding();

            for (int c = 0; c < 6; c++)
            {
                for (int j = 0; j < 12; j++)
                    if (_hk.Skills[j].SameAs(defaults[c])) _hk.Skills[j] = new KeyBinding();
                _hk.Slots[c] = defaults[c];
            }
            CommitHotkeys();
        }

        /// <summary>
        /// Applies the preset cell by cell, skipping empty entries. Any slot or other skill already
        /// holding that key is cleared, so the preset key is left in one place only.
        /// </summary>
        private void HkSkillPreset_Click(object sender, RoutedEventArgs e)
        {
            if (!_inited) return;
            var preset = HotkeySettings.QwerSkills();
            for (int i = 0; i < 12; i++)
            {
                if (preset[i].IsEmpty) continue;
                for (int s = 0; s < 6; s++)
                    if (_hk.Slots[s].SameAs(preset[i])) _hk.Slots[s] = new KeyBinding();
                for (int j = 0; j < 12; j++)
                    if (j != i && _hk.Skills[j].SameAs(preset[i])) _hk.Skills[j] = new KeyBinding();
                _hk.Skills[i] = preset[i];
            }
            CommitHotkeys();
        }

        private void HkSkillClear_Click(object sender, RoutedEventArgs e)
        {
            if (!_inited) return;
            // Replaces every skill binding with an empty set.
            _hk.Skills = HotkeySettings.EmptySkills();
            CommitHotkeys();
        }

        /// <summary>
        /// Takes the grid layout for all skills and clears slot bindings that clash with it; the
        /// camera key is left unchanged.
        /// </summary>
        private void HkSkillGrid_Click(object sender, RoutedEventArgs e)
        {
            if (!_inited) return;
            var grid = HotkeySettings.GridSkills();
            foreach (KeyBinding binding in grid)
            {
                for (int s = 0; s < 6; s++)
                    if (_hk.Slots[s].SameAs(binding)) _hk.Slots[s] = new KeyBinding();
            }
            _hk.Skills = grid;
            CommitHotkeys();
        }

        /// <summary>
        /// Chooses title, text and dot colour from engine state. A failed keyboard hook while
        /// enabled and running overrides the state. Returns early if the controls do not exist yet.
        /// </summary>
        private void UpdateHotkeyStatus()
        {
            if (hkStatusTitle == null) return;
            HotkeyEngine engine = HotkeyEngine.Instance;
            string title, text, color;
            if (_hk.Enabled && engine.IsRunning && !engine.HookInstalled)
            {
                title = "Không bật được phím tắt";
                color = "#FFF85149";
                text = "Windows từ chối bộ bắt phím. Hãy thử chạy zallanor bằng quyền Administrator.";
            }
            else
            {
                switch (engine.State)
                {
                    case HotkeyState.Waiting:
                        title = "Đang chờ Warcraft III";
                        color = "#FFE3B341";
                        text = "Phím tắt sẽ tự hoạt động khi bạn chuyển vào cửa sổ game. Bấm Ctrl + F5 trong game để tạm tắt khi cần gõ chữ.";
                        break;
                    case HotkeyState.Active:
                        title = "Đang hoạt động trong Warcraft III";
                        color = "#FF3FB950";
                        text = (HkSkillFeature ? "Phím ô đồ và phím kỹ năng bên dưới đang được dùng trong game." : "Phím ô đồ bên dưới đang được dùng trong game.") + " Bấm Ctrl + F5 để tạm tắt khi cần gõ chữ.";
                        break;
                    case HotkeyState.Paused:
                        title = "Đã tạm tắt phím tắt";
                        color = "#FF58A6FF";
                        text = "Phím đi thẳng vào game, gõ chữ không bị đổi. Bấm Ctrl + F5 trong game hoặc nút Bật lại để dùng tiếp.";
                        break;
                    case HotkeyState.Chatting:
                        title = "Đang gõ chat";
                        color = "#FFF5A15E";
                        text = "Tạm dừng các phím không kèm Alt/Ctrl. Enter để gửi hoặc Esc để đóng chat.";
                        break;
                    case HotkeyState.NeedAdmin:
                        title = "Bị Windows chặn";
                        color = "#FFF85149";
                        text = "Warcraft III đang chạy bằng quyền Administrator. Hãy chạy lại zallanor bằng quyền Administrator.";
                        break;
                    default:
                        title = "Phím tắt đang tắt";
                        color = "#FF7D8A97";
                        text = "Bật công tắc bên phải để dùng phím tắt khi chơi.";
                        break;
                }
            }

            hkStatusTitle.Text = title;
            hkStatusText.Text = text;
            hkDot.Background = (Brush)new BrushConverter().ConvertFromString(color);
            // The restart card shows only when hotkeys are on, this process is not elevated, and
            // either the engine reports NeedAdmin or the game window runs elevated.
            bool needAdmin = !_hkSelfElevated && (engine.State == HotkeyState.NeedAdmin || War3RunsElevated());
            hkAdminCard.Visibility = _hk.Enabled && needAdmin ? Visibility.Visible : Visibility.Collapsed;
            hkPauseBtn.Visibility = _hk.Enabled ? Visibility.Visible : Visibility.Collapsed;
            hkPauseBtn.Content = engine.Paused ? "Bật lại (Ctrl + F5)" : "Tạm tắt (Ctrl + F5)";
        }

        /// <summary>
        /// Finds the game window by class name and asks the engine whether it runs elevated; any
        /// failure counts as not elevated.
        /// </summary>
        private static bool War3RunsElevated()
        {
            try
            {
                IntPtr hwnd = NativeMethods.FindWindow("Warcraft III", null);
                return hwnd != IntPtr.Zero && HotkeyEngine.IsWindowElevated(hwnd);
            }
            catch
            {
                return false;
            }
        }

        private void HkPause_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the engine pause and redraws at once instead of waiting for StateChanged.
            HotkeyEngine.Instance.SetPaused(!HotkeyEngine.Instance.Paused);
            UpdateHotkeyStatus();
        }

        private void HkRestartAdmin_Click(object sender, RoutedEventArgs e)
        {
            // Starts a new elevated copy with --wait-pid and this process id, then closes. This
            // copy closes only after the start succeeded.
            if (!MessageDialog.Ask(_owner, "zallanor sẽ đóng rồi mở lại bằng quyền Administrator. Tiếp tục?", false)) return;
            try
            {
                Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location, "--wait-pid " + Process.GetCurrentProcess().Id)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                });
            }
            catch (Win32Exception)
            {
                // A Win32Exception, which includes a declined elevation prompt, returns quietly
                // and leaves this copy running.
                return;
            }
            catch (Exception ex)
            {
                MessageDialog.Info(_owner, "Không mở lại được zallanor bằng quyền Administrator: " + ex.Message, true);
                return;
            }

            // The engine stops before the window closes. With no window, the application is shut
            // down directly.
            HotkeyEngine.Instance.Shutdown();
            Window window = _owner ?? Window.GetWindow(this);
            if (window != null)
            {
                window.Close();
                return;
            }
            Application app = Application.Current;
            if (app != null) app.Shutdown();
        }

        private void InitScreen()
        {
            // Loads the aspect radios under _hkLoading, then marks the screen section ready for
            // its handlers.
            _hkLoading = true;
            scrGame.IsChecked = _hk.ScreenAspect == "game";
            scrSquare.IsChecked = _hk.ScreenAspect == "4:3";
            scrWide.IsChecked = _hk.ScreenAspect == "16:9";
            _hkLoading = false;
            _scrReady = true;
            // With a fixed aspect and no game running, the resolution is written now so the next
            // launch uses it; otherwise only the status is shown.
            if (_hk.ScreenAspect != "game" && War3Camera.FindRunning() == null)
            {
                ApplyScreenAspect();
                return;
            }
            UpdateScreenStatus();
        }

        private void ScrAspect_Checked(object sender, RoutedEventArgs e)
        {
            // Only the radio that becomes checked runs this, so one change saves once. War3Screen
            // normalises the Tag.
            if (!_scrReady || _hkLoading) return;
            _hk.ScreenAspect = War3Screen.Normalize((string)((FrameworkElement)sender).Tag);
            _hk.Save();
            ApplyScreenAspect();
        }

        /// <summary>
        /// Writes the mode for the chosen aspect and keeps any error for the status line. The
        /// change time is recorded only when width or height really differ from the game's previous
        /// setting.
        /// </summary>
        private void ApplyScreenAspect()
        {
            War3Screen.Mode before = War3Screen.ReadGame();
            War3Screen.Mode applied;
            string error;
            _scrError = War3Screen.Apply(_hk.ScreenAspect, out applied, out error) ? null : error;
            // Example: the game was set to 1024x768 and 1920x1080 is applied, so the time is
            // recorded. Applying the same mode again leaves _scrChangedUtc as it was.
            if (applied != null && (before == null || before.Width != applied.Width || before.Height != applied.Height))
                _scrChangedUtc = DateTime.UtcNow;
            UpdateScreenStatus();
        }

        private void UpdateScreenStatus()
        {
            // Shows the mode each radio would use and one status line. A game that started before
            // the last change gets a restart warning.
            if (!_scrReady || scrStatus == null) return;
            War3Screen.Mode display = War3Screen.CurrentDisplay();
            List<War3Screen.Mode> modes = War3Screen.SupportedModes();
            War3Screen.Mode square = War3Screen.Pick("4:3", display, modes);
            War3Screen.Mode wide = War3Screen.Pick("16:9", display, modes);
            War3Screen.Mode game = War3Screen.ReadGame();

            scrGameRes.Text = game != null ? game.ToString() : "Giữ nguyên";
            scrSquareRes.Text = square != null ? square.ToString() : string.Empty;
            scrWideRes.Text = wide != null ? wide.ToString() : string.Empty;

            bool warn = false;
            string displayText = display == null ? string.Empty : " (màn hình của bạn " + display + ")";
            string text;
            if (_scrError != null)
            {
                text = "Không ghi được cài đặt màn hình của Warcraft III: " + _scrError;
                warn = true;
            }
            else if (_hk.ScreenAspect == "game")
            {
                text = "zallanor không đổi độ phân giải" + (game == null ? "." : "; game đang đặt " + game + ".") + displayText;
            }
            else
            {
                War3Screen.Mode target = _hk.ScreenAspect == "4:3" ? square : wide;
                text = "Warcraft III sẽ chạy " + (target != null ? target.ToString() : "?") + " (" + _hk.ScreenAspect + ")" + displayText + ".";
                War3Camera.War3Process running = War3Camera.FindRunning();
                // A StartUtc earlier than the recorded change means the game read the old setting.
                // With no change yet, MinValue makes this false.
                if (running != null && running.StartUtc < _scrChangedUtc)
                {
                    text += " Warcraft III đang mở: tắt hẳn game rồi mở lại để đổi khung hình.";
                    warn = true;
                }
            }
            scrStatus.Text = text;
            scrStatus.Foreground = (Brush)FindResource(warn ? "B.Warning" : "B.Text2");
        }

        private void InitCamera()
        {
            // Adds the camera key cell to the shared cell dictionaries, so capture, swapping and
            // HkGet cover it like the other cells.
            AddHotkeyCell(camKeyGrid, HkCameraCode, "Áp dụng camera", "Bấm để đổi phím áp dụng ngay độ cao camera trong trận");
            // Switch and text are loaded under _hkLoading. The events subscribed below are removed
            // again in Shutdown.
            _hkLoading = true;
            camEnabled.IsChecked = _hk.CameraEnabled;
            camSlider.Value = _hk.CameraDistance;
            camValue.Text = _hk.CameraDistance.ToString();
            _hkLoading = false;
            _camReady = true;
            RefreshHotkeySlots();
            HotkeyEngine.Instance.CameraNote += OnCameraNote;
            War3Camera.DownloadFinished += OnCameraDownloadFinished;
            EnsureCameraInstalled();
        }

        private void OnCameraNote(string note)
        {
            // Posted to the UI thread since the engine may raise it elsewhere; ignored after
            // Shutdown.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closed) return;
                _camNote = note;
                UpdateCameraStatus();
            }));
        }

        private void OnCameraDownloadFinished()
        {
            // When War3Camera finishes a download, installation is retried on the UI thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_closed) EnsureCameraInstalled();
            }));
        }

        /// <summary>
        /// Installs or updates the camera add-on for the current folder. With the camera off and no
        /// folder, nothing is called and the previous status is kept.
        /// </summary>
        private void EnsureCameraInstalled()
        {
            string folder = _war3Folder;
            if (_hk.CameraEnabled || folder != null)
                _camInstall = War3Camera.Apply(folder, _hk.CameraEnabled, _hk.CameraDistance, out _camInstallError);
            UpdateCameraStatus();
        }

        /// <summary>
        /// Builds the status from _camInstall. Only the installed case mentions the apply key, a
        /// running game that has not loaded the add-on, and the latest engine note.
        /// </summary>
        private void UpdateCameraStatus()
        {
            if (!_camReady || camStatus == null) return;
            int distance = _hk.CameraDistance;
            bool warn = false;
            string text;
            if (!_hk.CameraEnabled)
            {
                text = "Đang tắt: camera giữ độ cao của game (" + CamDefaultDistance + "). Bật công tắc để dùng độ cao " + distance + ".";
            }
            else if (_camInstall == War3Camera.InstallStatus.NoFolder)
            {
                text = "Chưa tìm thấy thư mục Warcraft III (chọn ở khung Warcraft III phía trên) nên chưa cài được bộ chỉnh camera (MobaZCam.mix).";
                warn = true;
            }
            else if (_camInstall == War3Camera.InstallStatus.Failed)
            {
                text = "Không cài được bộ chỉnh camera vào thư mục game (" + _camInstallError + "). Hãy tắt Warcraft III rồi bật lại công tắc.";
                warn = true;
            }
            else if (_camInstall == War3Camera.InstallStatus.BlockedBySac)
            {
                text = "Windows 11 đang bật Smart App Control nên bộ chỉnh camera (MobaZCam.mix) sẽ chặn Warcraft III khởi động. zallanor đã tạm gỡ để bạn vào game bình thường (camera giữ độ cao " + CamDefaultDistance + "). Muốn chỉnh độ cao camera: Windows Security > App & browser control > Smart App Control > Off, rồi mở lại zallanor.";
                warn = true;
            }
            else if (_camInstall == War3Camera.InstallStatus.Downloading)
            {
                text = "Đang tải bộ chỉnh camera (MobaZCam.mix, 6 KB)...";
            }
            else if (_camInstall == War3Camera.InstallStatus.DownloadFailed)
            {
                text = "Không tải được bộ chỉnh camera (" + _camInstallError + "). Kiểm tra mạng rồi tắt / bật lại công tắc.";
                warn = true;
            }
            else if (_camInstall == War3Camera.InstallStatus.BlockedByAv)
            {
                text = "Phần mềm diệt virus đã xoá bộ chỉnh camera (MobaZCam.mix) khỏi thư mục Warcraft III. Đây là báo nhầm: plugin chỉ đổi độ cao camera mặc định của game. Muốn dùng: khôi phục file trong phần mềm diệt virus (Restore) và thêm thư mục Warcraft III vào danh sách tin cậy, rồi tắt / bật lại công tắc.";
                warn = true;
            }
            else
            {
                string key = _hk.CameraKey.IsEmpty ? null : _hk.CameraKey.ToString();
                text = "Camera " + distance + ": mọi trận mở ở độ cao này" + (key != null ? "; đổi số lúc đang chơi thì bấm " + key + " để áp dụng ngay." : ".");
                War3Camera.War3Process running = War3Camera.FindRunning();
                if (running != null && !War3Camera.IsLoadedBy(running))
                {
                    text += " Warcraft III đang mở chưa nạp bộ chỉnh camera: hãy tắt hẳn game rồi mở lại.";
                    warn = true;
                }
                if (!string.IsNullOrEmpty(_camNote)) text = text + "\n" + _camNote;
            }
            camStatus.Text = text;
            camStatus.Foreground = (Brush)FindResource(warn ? "B.Warning" : "B.Text2");
        }

        /// <summary>
        /// Central setter for the height: clamps the value, updates the text box and slider, and
        /// commits only when the stored height changes.
        /// </summary>
        private void SetCameraDistance(int value)
        {
            int distance = War3Camera.Clamp(value);
            camValue.Text = distance.ToString();
            // The slider holds doubles, so it moves only when it is off by more than half a unit.
            // _camSync stops its ValueChanged from calling back here.
            if (Math.Abs(camSlider.Value - distance) > 0.5)
            {
                _camSync = true;
                camSlider.Value = distance;
                _camSync = false;
            }
            if (_hk.CameraDistance != distance)
            {
                _hk.CameraDistance = distance;
                CommitHotkeys();
                // The add-on is reinstalled with the new height only while the camera is on.
                if (_hk.CameraEnabled) EnsureCameraInstalled();
            }
            UpdateCameraStatus();
        }

        private void CamSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_camReady || _hkLoading || _camSync) return;
            // Example: a slider value of 1649.6 rounds to 1650.
            SetCameraDistance((int)Math.Round(e.NewValue));
        }

        private void CamValue_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed text containing anything other than digits.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void CamValue_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the typed value. Escape restores the stored value without committing.
            if (e.Key == Key.Return)
            {
                CommitCameraText();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                camValue.Text = _hk.CameraDistance.ToString();
                e.Handled = true;
            }
        }

        private void CamValue_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CommitCameraText();
        }

        private void CommitCameraText()
        {
            if (!_camReady) return;
            int value;
            // Text that does not parse as an int, such as an empty box, falls back to the current
            // height.
            if (!int.TryParse((camValue.Text ?? string.Empty).Trim(), out value)) value = _hk.CameraDistance;
            SetCameraDistance(value);
        }

        private void CamDefault_Click(object sender, RoutedEventArgs e)
        {
            if (!_camReady) return;
            SetCameraDistance(CamDefaultDistance);
        }

        private void CamOption_Changed(object sender, RoutedEventArgs e)
        {
            // Records the switch as the user's choice. The note is cleared and the add-on
            // reinstalled only when the value really flips; settings are committed either way.
            if (!_camReady || _hkLoading) return;
            bool wasEnabled = _hk.CameraEnabled;
            _hk.CameraEnabled = camEnabled.IsChecked.GetValueOrDefault();
            _hk.CameraChosen = true;
            if (_hk.CameraEnabled != wasEnabled)
            {
                _camNote = null;
                EnsureCameraInstalled();
            }
            CommitHotkeys();
        }

        /// <summary>
        /// Rounds the package size to whole kilobytes with a minimum of 1. Example: 248808 bytes
        /// becomes 243 KB, and 100 bytes shows as 1 KB.
        /// </summary>
        private static string ToolSizeText(HotkeyTool tool)
        {
            return Math.Max(1, (int)Math.Round(tool.PackageSize / 1024d)) + " KB";
        }

        /// <summary>
        /// Returns the full image path of a process, or null if it cannot be opened or queried. The
        /// handle is closed in every case.
        /// </summary>
        private static string ProcessImagePath(int pid)
        {
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                var name = new StringBuilder(1024);
                // Passed in as the buffer capacity in characters; on success it comes back as the
                // length written.
                int size = name.Capacity;
                return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString(0, size) : null;
            }
            finally
            {
                CloseHandle(process);
            }
        }

        /// <summary>
        /// Tools live in a hotkey folder beside the assembly, with the base directory used when the
        /// assembly path has no directory.
        /// </summary>
        private static string HkToolsFolder
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(typeof(HotkeyPanel).Assembly.Location) ?? AppDomain.CurrentDomain.BaseDirectory, "hotkey");
            }
        }

        /// <summary>
        /// Searches the tools folder and its subfolders for the tool's pattern and returns the name
        /// that sorts last, ignoring case. Gives null when the folder is missing or the search
        /// fails. Example: tool1.exe and tool2.exe give tool2.exe, but tool10.exe sorts before
        /// tool9.exe.
        /// </summary>
        private static string FindHotkeyTool(HotkeyTool tool)
        {
            try
            {
                if (!Directory.Exists(HkToolsFolder)) return null;
                return Directory.GetFiles(HkToolsFolder, tool.Pattern, SearchOption.AllDirectories)
                    .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches running processes by file name, then checks the image path against the full path
        /// so copies elsewhere do not count. Non-matching processes are disposed; the caller
        /// disposes the one returned.
        /// </summary>
        private static Process FindRunningTool(string exePath)
        {
            try
            {
                string fullPath = Path.GetFullPath(exePath);
                foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)))
                {
                    try
                    {
                        if (string.Equals(ProcessImagePath(process.Id), fullPath, StringComparison.OrdinalIgnoreCase))
                            return process;
                    }
                    catch
                    {
                    }
                    process.Dispose();
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Extracts the file's associated icon as a frozen bitmap. Any failure returns null, and
        /// the card then draws its keyboard icon.
        /// </summary>
        private static ImageSource ToolIcon(string exePath)
        {
            try
            {
                using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath))
                {
                    BitmapSource bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds every tool card on each call, from the file on disk, a running process, the
        /// busy set and the stored error.
        /// </summary>
        private void BuildHotkeyToolList()
        {
            if (hkToolList == null) return;
            hkToolList.Children.Clear();
            foreach (HotkeyTool tool in HkTools)
            {
                string path = FindHotkeyTool(tool);
                bool running = false;
                if (path != null)
                {
                    Process process = FindRunningTool(path);
                    running = process != null;
                    if (process != null) process.Dispose();
                }

                var card = new Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(12, 10, 10, 10),
                    CornerRadius = new CornerRadius(10),
                    Background = (Brush)FindResource("B.Bg"),
                    BorderBrush = (Brush)FindResource("B.Border"),
                    BorderThickness = new Thickness(1)
                };
                var dock = new DockPanel { LastChildFill = true };
                bool busy = _hkToolBusy.Contains(tool);
                string error;
                _hkToolError.TryGetValue(tool, out error);

                // The button text follows state: downloading, missing, already running or ready.
                // It is disabled while downloading.
                var open = new Button
                {
                    Content = busy ? "Đang tải..." : path == null ? "Tải và mở" : running ? "Mở lại" : "Mở",
                    MinWidth = 84,
                    Height = 34,
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Style = (Style)FindResource(running ? "Btn.Secondary" : "Btn.Primary"),
                    Tag = tool,
                    IsEnabled = !busy,
                    ToolTip = path != null ? "Mở bằng quyền Administrator\n" + path : "Tải về (" + ToolSizeText(tool) + ") rồi mở bằng quyền Administrator"
                };
                open.Click += HkToolOpen_Click;
                DockPanel.SetDock(open, Dock.Right);
                dock.Children.Add(open);

                ImageSource iconSource = path != null ? ToolIcon(path) : null;
                FrameworkElement icon;
                if (iconSource != null)
                {
                    icon = new Image { Source = iconSource, Width = 32, Height = 32 };
                }
                else
                {
                    icon = new Border
                    {
                        Width = 32,
                        Height = 32,
                        CornerRadius = new CornerRadius(8),
                        Background = (Brush)FindResource("B.Raised"),
                        Child = new System.Windows.Shapes.Path
                        {
                            Style = (Style)FindResource("Icon"),
                            Data = (Geometry)FindResource("I.Keyboard"),
                            HorizontalAlignment = HorizontalAlignment.Center
                        }
                    };
                }
                icon.VerticalAlignment = VerticalAlignment.Top;
                icon.Margin = new Thickness(0, 2, 12, 0);
                DockPanel.SetDock(icon, Dock.Left);
                dock.Children.Add(icon);

                var info = new StackPanel();
                info.Children.Add(new TextBlock
                {
                    Text = tool.Name,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("B.Text")
                });
                info.Children.Add(new TextBlock
                {
                    Text = tool.Description,
                    FontSize = 12,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("B.Muted")
                });
                // An error shows only while the tool is still missing; once the file is found, the
                // card hides the error.
                if (path == null && error != null)
                {
                    info.Children.Add(new TextBlock
                    {
                        Text = error,
                        FontSize = 11,
                        Margin = new Thickness(0, 4, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = (Brush)FindResource("B.Warning")
                    });
                }
                else if (path == null)
                {
                    info.Children.Add(new TextBlock
                    {
                        Text = busy ? "Đang tải về máy (" + ToolSizeText(tool) + ")..." : "Chưa có trên máy: bấm \"Tải và mở\" (" + ToolSizeText(tool) + ").",
                        FontSize = 11,
                        Margin = new Thickness(0, 4, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = (Brush)FindResource("B.Muted")
                    });
                }
                else if (running)
                {
                    info.Children.Add(new TextBlock
                    {
                        Text = "● Đang chạy",
                        FontSize = 11,
                        Margin = new Thickness(0, 4, 0, 0),
                        Foreground = (Brush)FindResource("B.Success")
                    });
                }
                dock.Children.Add(info);
                card.Child = dock;
                hkToolList.Children.Add(card);
            }
        }

        /// <summary>
        /// Downloads the tool if missing, focuses it if it is already running, and otherwise starts
        /// it elevated. Being async void, it catches and shows every failure here.
        /// </summary>
        private async void HkToolOpen_Click(object sender, RoutedEventArgs e)
        {
            var tool = (HotkeyTool)((FrameworkElement)sender).Tag;
            string path = FindHotkeyTool(tool);
            if (path == null)
            {
                // The busy set blocks a second download of the same tool while the first is in
                // flight.
                if (_hkToolBusy.Contains(tool)) return;
                _hkToolBusy.Add(tool);
                _hkToolError.Remove(tool);
                BuildHotkeyToolList();

                string err;
                try
                {
                    // The package name goes with its expected size and SHA-256 digest. A non-null
                    // result is an error message.
                    err = await ToolPackages.InstallAsync(tool.Package, tool.PackageSize, tool.PackageSha256, HkToolsFolder);
                    if (err == null)
                    {
                        // After a 1.5-second pause the file is searched again. If it cannot be
                        // found, the error points at antivirus removal.
                        await Task.Delay(1500);
                        path = FindHotkeyTool(tool);
                        if (path == null)
                            err = "Phần mềm diệt virus đã xoá " + tool.Name + " ngay sau khi tải (báo nhầm hay gặp với công cụ phím tắt). Muốn dùng: khôi phục file trong phần mềm diệt virus (Restore) và thêm thư mục " + HkToolsFolder + " vào danh sách tin cậy, rồi bấm lại.";
                    }
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
                finally
                {
                    // Busy is cleared even on failure, so the button works again.
                    _hkToolBusy.Remove(tool);
                }

                // The panel may have shut down during the download; then nothing else is touched.
                if (_closed) return;
                if (err != null)
                {
                    _hkToolError[tool] = err;
                    BuildHotkeyToolList();
                    MessageDialog.Info(_owner, "Không tải được " + tool.Name + ": " + err, true);
                    return;
                }
                BuildHotkeyToolList();
            }

            // A running copy is restored and brought to the front instead of starting a second
            // one. A copy without a main window is reported as possibly in the tray.
            Process running = FindRunningTool(path);
            if (running != null)
            {
                IntPtr hwnd = running.MainWindowHandle;
                running.Dispose();
                if (hwnd != IntPtr.Zero)
                {
                    ShowWindow(hwnd, SwRestore);
                    SetForegroundWindow(hwnd);
                }
                else
                {
                    MessageDialog.Info(_owner, tool.Name + " đang chạy. Có thể nó đang ẩn ở khay hệ thống (góc phải thanh Taskbar, cạnh đồng hồ).", false);
                }
                return;
            }

            // For hotkey tools, when this panel's hotkeys are on, the user may turn them off.
            // Unchecking the box runs HkOption_Changed, which unpauses, saves and commits.
            if (tool.IsHotkey && _hk.Enabled && MessageDialog.Ask(_owner, "Phím tắt của zallanor đang bật và có thể trùng phím với " + tool.Name + ".\nTắt phím tắt của zallanor trước khi mở?", false))
                hkEnabled.IsChecked = false;

            try
            {
                // Started through the shell with the runas verb, so Windows shows the elevation
                // prompt; the working directory is the tool's folder.
                Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(path)
                });
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                MessageDialog.Info(_owner, tool.Name + " cần chạy bằng quyền Administrator. Hãy bấm \"Có\" (Yes) trong hộp thoại của Windows để mở.", false);
                return;
            }
            catch (Exception ex)
            {
                MessageDialog.Info(_owner, "Không mở được " + tool.Name + ": " + ex.Message, true);
                return;
            }

            // A one-shot timer rebuilds the cards two seconds later, so the started tool shows as
            // running.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, ev) =>
            {
                timer.Stop();
                if (!_closed) BuildHotkeyToolList();
            };
            timer.Start();
        }

        private void UpdateSkillWarning()
        {
            // HkCmdCells and HkCmdKeys are read in pairs. A command cell with no binding keeps the
            // game's letter, so any skill bound to that letter is flagged. Example: cell 0 is
            // empty and some skill is bound to M, so a warning names cell 0.
            if (hkSkillWarn == null) return;
            var warnings = new List<string>();
            for (int i = 0; i < HkCmdCells.Length; i++)
            {
                int cell = HkCmdCells[i];
                if (!_hk.Skills[cell].IsEmpty) continue;
                for (int j = 0; j < 12; j++)
                {
                    string key = CustomKeysBuilder.KeyText(_hk.Skills[j]);
                    if (key == HkCmdKeys[i])
                        warnings.Add("phím " + key + " trùng phím \"" + HkSkillNames[cell] + "\" (" + key + ") của game");
                }
            }
            hkSkillWarn.Text = warnings.Count == 0 ? string.Empty : "Lưu ý: " + string.Join("; ", warnings) + ". Hãy gán phím cho ô đó hoặc đổi sang phím khác.";
            hkSkillWarn.Visibility = warnings.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BuildHotkeyMapList()
        {
            // Lists the maps found in the folder as checkboxes, saved choices first. Saved paths
            // that no longer exist are dropped.
            if (hkMapList == null) return;
            _hkMapListLoading = true;
            hkMapList.Items.Clear();

            string folder = _war3Folder;
            List<string> found = folder == null ? new List<string>() : CustomKeysBuilder.FindMaps(folder);
            _hk.SkillMaps = _hk.SkillMaps.Where(File.Exists).ToList();
            // On the first run with maps present, the first found map of each family (imba, lod,
            // dota) is preselected. The choices are then put in the order found and saved as made.
            if (!_hk.SkillMapsChosen && found.Count > 0)
            {
                foreach (string family in new[] { "imba", "lod", "dota" })
                {
                    string map = found.FirstOrDefault(m => MapFamily(m) == family);
                    if (map != null && !_hk.SkillMaps.Contains(map)) _hk.SkillMaps.Add(map);
                }
                _hk.SkillMapsChosen = true;
                _hk.SkillMaps = found.Where(m => _hk.SkillMaps.Contains(m)).ToList();
                _hk.Save();
            }

            // Chosen maps come first, followed by the remaining found maps, with 60 entries at
            // most.
            List<string> maps = _hk.SkillMaps.Concat(found.Where(m => !_hk.SkillMaps.Contains(m))).Take(60).ToList();
            foreach (string map in maps)
            {
                var check = new CheckBox
                {
                    Style = (Style)FindResource("Check"),
                    Content = new TextBlock { Text = Path.GetFileNameWithoutExtension(map), TextTrimming = TextTrimming.CharacterEllipsis },
                    ToolTip = map,
                    Tag = map,
                    Margin = new Thickness(0, 4, 12, 4),
                    FontSize = 13,
                    IsChecked = _hk.SkillMaps.Contains(map)
                };
                check.Checked += HkMap_Changed;
                check.Unchecked += HkMap_Changed;
                hkMapList.Items.Add(check);
            }
            hkMapEmpty.Visibility = maps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _hkMapListLoading = false;
        }

        /// <summary>
        /// Classifies a map by file name, testing imba, then lod, then dota. Example: a name
        /// containing both dota and lod counts as lod.
        /// </summary>
        private static string MapFamily(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            if (name.Contains("imba")) return "imba";
            if (name.Contains("lod")) return "lod";
            if (name.Contains("dota")) return "dota";
            return null;
        }

        private void HkMap_Changed(object sender, RoutedEventArgs e)
        {
            // Rebuilds the chosen list from the checkboxes in display order, which also sets
            // priority, then saves and schedules a write.
            if (_hkMapListLoading) return;
            _hk.SkillMaps = hkMapList.Items.OfType<CheckBox>()
                .Where(c => c.IsChecked.GetValueOrDefault())
                .Select(c => (string)c.Tag)
                .ToList();
            _hk.SkillMapsChosen = true;
            _hk.Save();
            ScheduleSkillApply();
        }

        private void HkMapsRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The explicit rebuild also covers an unchanged folder, since RefreshWar3 rebuilds the
            // list only when the folder changed.
            if (!_inited) return;
            RefreshWar3();
            BuildHotkeyMapList();
        }

        private void HkSkillMode_Checked(object sender, RoutedEventArgs e)
        {
            // The Tag holds auto, customkeys or click. The engine gets the new mode and a write is
            // scheduled.
            if (!_inited || _hkLoading) return;
            _hk.SkillMode = (string)((FrameworkElement)sender).Tag;
            _hk.Save();
            HotkeyEngine.Instance.Apply(_hk);
            ScheduleSkillApply();
        }

        private void HkClickMethod_Checked(object sender, RoutedEventArgs e)
        {
            if (!_inited || _hkLoading) return;
            _hk.ClickMethod = (string)((FrameworkElement)sender).Tag;
            _hk.Save();
            HotkeyEngine.Instance.Apply(_hk);
            ScheduleSkillApply();
        }

        /// <summary>
        /// click always uses click mode and customkeys never does; auto uses it only for the lod
        /// family. Example: auto in a dota room gives false.
        /// </summary>
        private bool UseSkillClick(string family)
        {
            if (_hk.SkillMode == "click") return true;
            if (_hk.SkillMode == "customkeys") return false;
            return family == "lod";
        }

        private void HkApply_Click(object sender, RoutedEventArgs e)
        {
            // Cancels any pending debounced write and runs one now. The task is discarded because
            // ApplySkillKeysAsync reports its own errors.
            if (!_inited) return;
            if (_hkApplyTimer != null) _hkApplyTimer.Stop();
            var ignored = ApplySkillKeysAsync();
        }

        /// <summary>
        /// Debounces writes: each call restarts an 800 ms timer, so edits in quick succession lead
        /// to a single write 800 ms after the last one.
        /// </summary>
        private void ScheduleSkillApply()
        {
            if (_closed) return;
            if (_hkApplyTimer == null)
            {
                _hkApplyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
                _hkApplyTimer.Tick += (s, e) =>
                {
                    _hkApplyTimer.Stop();
                    if (!_closed)
                    {
                        var ignored = ApplySkillKeysAsync();
                    }
                };
            }
            _hkApplyTimer.Stop();
            _hkApplyTimer.Start();
        }

        /// <summary>
        /// Maps a room id to a map family. Listed ids match exactly after trimming and
        /// lower-casing, and some are forced to null; other ids match by substring, lod before imba
        /// before dota. Example: war3-dota2 gives dota, and war3-lodx gives lod.
        /// </summary>
        internal static string RoomFamily(string roomId)
        {
            if (string.IsNullOrWhiteSpace(roomId)) return null;
            string id = roomId.Trim().ToLowerInvariant();
            switch (id)
            {
                case "war3-dota":
                case "war3-dota2":
                    return "dota";
                case "war3-lod2":
                case "war3-lod":
                    return "lod";
                case "war3-imba":
                    return "imba";
                case "war3-dday":
                case "war3-khac":
                case "war3-xhero":
                case "war3-thienkiem":
                case "war3-legiontd":
                case "war3-farmtd":
                case "war3-divide":
                case "war3-pokemon":
                    return null;
                default:
                    if (id.Contains("lod")) return "lod";
                    if (id.Contains("imba")) return "imba";
                    if (id.Contains("dota")) return "dota";
                    return null;
            }
        }

        private string CurrentRoomFamily()
        {
            return RoomFamily(_war3RoomId);
        }

        private async Task ApplySkillKeysAsync()
        {
            // A write already running reschedules instead of overlapping. Otherwise this sets the
            // engine's click mode, then removes the CustomKeys file when hotkeys are off or click
            // mode is on, or else builds it from the chosen maps.
            if (_hkApplying)
            {
                ScheduleSkillApply();
                return;
            }
            string family = CurrentRoomFamily();
            bool clickMode = _hk.Enabled && UseSkillClick(family);
            HotkeyEngine.Instance.SkillClickActive = clickMode;
            string clickText = (family == "lod" && _hk.SkillMode == "auto" ? "Phòng LoD: phím" : "Phím") + " kỹ năng đang bấm theo vị trí ô (" + (_hk.ClickMethod == "fast" ? "bấm nhanh" : "bấm ngầm") + "), có hiệu lực ngay.";
            string folder = _war3Folder;
            // Without a folder only the status changes; the engine's click mode was already set
            // above.
            if (folder == null)
            {
                hkSkillStatus.Text = clickMode ? clickText : "Chưa tìm thấy thư mục Warcraft III nên chưa tạo được CustomKeys.txt.";
                return;
            }

            _hkApplying = true;
            hkApplyBtn.IsEnabled = false;
            try
            {
                if (!_hk.Enabled)
                {
                    await Task.Run(() => CustomKeysBuilder.Remove(folder));
                    hkSkillStatus.Text = "Phím tắt đang tắt: đã gỡ CustomKeys.txt của zallanor (nếu có), game dùng phím gốc.";
                    return;
                }
                if (clickMode)
                {
                    await Task.Run(() => CustomKeysBuilder.Remove(folder));
                    hkSkillStatus.Text = clickText + " Đã gỡ CustomKeys.txt của zallanor để game giữ phím gốc.";
                    return;
                }

                hkSkillStatus.Text = "Đang đọc map và tạo CustomKeys.txt…";
                // Maps of the room's family go first so they win conflicts. Example: family lod
                // with choices DotA then LoD gives LoD then DotA; with no family the order is
                // kept.
                List<string> maps = _hk.SkillMaps.Where(m => family != null && MapFamily(m) == family)
                    .Concat(_hk.SkillMaps.Where(m => family == null || MapFamily(m) != family))
                    .ToList();
                // Bindings are cloned and the folder captured before Task.Run, so UI edits made
                // during the build do not reach the worker.
                List<KeyBinding> skills = _hk.Skills.Select(b => b.Clone()).ToList();
                CustomKeysResult result = await Task.Run(() => CustomKeysBuilder.Apply(folder, maps, skills));

                string message = result.Message;
                // The status adds the preferred map when one of the room's family leads, otherwise
                // the number of conflicts, and then at most two problems.
                if (family != null && maps.Count > 0 && MapFamily(maps[0]) == family)
                    message = message + " Ưu tiên map " + Path.GetFileNameWithoutExtension(maps[0]) + " theo phòng đang vào.";
                else if (result.Conflicts > 0)
                    message = message + " Có " + result.Conflicts + " kỹ năng trùng mã giữa các map đã chọn: map đứng trên được ưu tiên.";
                if (result.Problems.Count > 0)
                    message = message + " " + string.Join(" ", result.Problems.Take(2));
                hkSkillStatus.Text = message;
            }
            catch (Exception ex)
            {
                hkSkillStatus.Text = "Không tạo được CustomKeys.txt: " + ex.Message;
            }
            finally
            {
                // The flag and the button are reset however the write ends.
                _hkApplying = false;
                hkApplyBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Turns the whole skill section on or off: the cells, cards, map list and CustomKeys
        /// writes all depend on this flag.
        /// </summary>
        private static readonly bool HkSkillFeature = false;
        /// <summary>
        /// Labels for the 12 skill cells in row order, four per row. Indexes 0 to 4 and 7 are also
        /// the command cells in HkCmdCells.
        /// </summary>
        private static readonly string[] HkSkillNames = { "Di chuyển", "Dừng", "Giữ vị trí", "Tấn công", "Tuần tra", "Hàng 2 · ô 2", "Hàng 2 · ô 3", "Nâng kỹ năng", "Kỹ năng 1", "Kỹ năng 2", "Kỹ năng 3", "Kỹ năng 4" };

        /// <summary>
        /// Tools shown on the tools card. Pattern locates the installed executable, and Package,
        /// PackageSize and PackageSha256 are passed to ToolPackages.InstallAsync.
        /// </summary>
        private static readonly HotkeyTool[] HkTools =
        {
            new HotkeyTool
            {
                Name = "AucT Hotkeys Tool",
                Pattern = "AHT*.exe",
                Description = "Đổi phím ô đồ, phím kỹ năng (bấm theo ô), tự bật auto-cast, chat nhanh, hiện thanh máu.",
                Package = "aht-2.9.4.1.zip",
                PackageSize = 248808,
                PackageSha256 = "B3012A51244385B3F801AD4436D8398EDB1CFA7DBDFE314461A541A47EA00679"
            },
            new HotkeyTool
            {
                Name = "Garena Total",
                Pattern = "GarenaTotal.exe",
                Description = "War3 Hotkey kiểu Garena: ô đồ, kỹ năng, hotkey Invoker, khoá chuột chế độ cửa sổ, chat nhanh.",
                Package = "garena-total-5.8.6.zip",
                PackageSize = 724561,
                PackageSha256 = "0C5148EAA7077EC3E584567D5F7533CBD73DAD1B9B871768CCE983D459BECA8B"
            },
            new HotkeyTool
            {
                Name = "Fullscreenizer",
                Pattern = "fullscreenizer*.exe",
                IsHotkey = false,
                Description = "Đưa Warcraft III chế độ cửa sổ lên toàn màn hình không viền: Alt + Tab nhanh, không bị thu nhỏ khi chuyển cửa sổ.",
                Package = "fullscreenizer.zip",
                PackageSize = 702984,
                PackageSha256 = "3DE4FC0230671193E84CAB45BC7C37876F1D3FDD67A705783D705EC990ECDB4D"
            }
        };

        /// <summary>
        /// Command cells with a fixed game letter, index-aligned with HkCmdKeys: cell 0 pairs with
        /// M, and cell 7 pairs with O.
        /// </summary>
        private static readonly int[] HkCmdCells = { 0, 1, 2, 3, 4, 7 };
        private static readonly string[] HkCmdKeys = { "M", "S", "H", "A", "P", "O" };

        /// <summary>
        /// Wraps a WPF window's handle as a Windows Forms owner; a null window gives a zero handle.
        /// </summary>
        private sealed class Win32Owner : System.Windows.Forms.IWin32Window
        {
            private readonly IntPtr _handle;
            public Win32Owner(Window w) { _handle = w == null ? IntPtr.Zero : new WindowInteropHelper(w).Handle; }
            public IntPtr Handle { get { return _handle; } }
        }

        /// <summary>
        /// Static description of one downloadable tool. IsHotkey defaults to true and marks tools
        /// whose keys may clash with this panel's hotkeys.
        /// </summary>
        private sealed class HotkeyTool
        {
            public string Name;
            public string Description;
            public string Pattern;
            public string Package;
            public long PackageSize;
            public string PackageSha256;
            public bool IsHotkey = true;
        }
    }
}
