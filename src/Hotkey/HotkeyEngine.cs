/*
 * Remaps keys while the game window is in front. A background thread installs a low-level keyboard
 * hook and a 250 ms timer, and each physical key-down runs through OnKey, which refreshes the
 * foreground window, asks Decide what to do, then sends a numpad slot key, posts a camera message
 * or does nothing. Apply replaces the settings in one piece from the caller's thread while the
 * hook thread reads them. State is computed from shared volatile flags and announced through
 * StateChanged from whichever thread noticed the change. Stop ends the thread by posting WM_QUIT,
 * and the thread removes its own hook and timer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Zallanor.Hotkey
{
    // Bộ bắt phím toàn hệ thống (WH_KEYBOARD_LL) trên luồng riêng; chỉ đổi phím khi cửa sổ Warcraft III ở trước.
    public sealed class HotkeyEngine
    {
        // Việc cần làm với một lần nhấn phím.
        internal enum KeyAction { Pass, Swallow, TogglePause, Send, Camera }

        const string GameClass = "Warcraft III";
        const int WhKeyboardLl = 13;
        const int WmKeyUp = 0x101, WmSysKeyUp = 0x105;
        const uint WmTimer = 0x113, WmQuit = 0x12;
        const int LlkhfInjected = 0x10;
        const int VkReturn = 0x0D, VkEscape = 0x1B, VkF5 = 0x74, VkLWin = 0x5B, VkRWin = 0x5C;
        const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12;
        const int VkLShift = 0xA0, VkRShift = 0xA1, VkLControl = 0xA2, VkRControl = 0xA3, VkLMenu = 0xA4, VkRMenu = 0xA5;
        // Phím không dùng, chen vào trước khi nhả Alt để Windows không mở menu cửa sổ.
        const int VkMask = 0xE8;
        const uint KeyEventfExtended = 1, KeyEventfKeyUp = 2;
        const uint TokenQuery = 8, ProcessQueryLimitedInformation = 0x1000;
        const int TokenElevation = 20, ErrorAccessDenied = 5;

        // Num 7, Num 8, Num 4, Num 5, Num 1, Num 2 (HotkeySettings.SlotTargetNames).
        static readonly int[] SlotVk = { 0x67, 0x68, 0x64, 0x65, 0x61, 0x62 };

        static readonly HotkeyEngine _instance = new HotkeyEngine();

        readonly object _sync = new object();
        /// <summary>
        /// Kept in a field so the delegate handed to SetWindowsHookEx stays reachable for the
        /// garbage collector while Windows keeps calling it.
        /// </summary>
        readonly NativeMethods.HookProc _proc;
        readonly ManualResetEvent _started = new ManualResetEvent(false);
        /// <summary>
        /// One flag per virtual key, indexed 0..255 by the low byte of vkCode; true means the
        /// key-down was swallowed, so its repeats and key-up must be swallowed too.
        /// </summary>
        readonly bool[] _swallowed = new bool[256];
        // Bản sao cài đặt, thay nguyên cả đối tượng mỗi lần Apply.
        volatile HotkeySettings _settings = new HotkeySettings();
        Thread _thread;
        /// <summary>
        /// _threadId is where Stop posts WM_QUIT; _camMsg is the registered message id used by
        /// SendCamera.
        /// </summary>
        uint _threadId, _camMsg;
        volatile bool _running, _hooked, _paused, _chatting, _needAdmin;
        volatile IntPtr _game;
        /// <summary>
        /// Last foreground handle seen by Track, used only to skip repeat class-name and elevation
        /// checks; this field, _selfElevated, _clipped and _lastDown are touched only on the hook
        /// thread.
        /// </summary>
        IntPtr _foreground;
        bool _selfElevated, _clipped;
        int _lastDown;
        /// <summary>
        /// Last reported state, guarded by _sync in UpdateState.
        /// </summary>
        HotkeyState _state = HotkeyState.Off;

        public event Action<HotkeyState> StateChanged;
        public event Action<string> CameraNote;

        internal HotkeyEngine()
        {
            _proc = OnHook;
        }

        public static HotkeyEngine Instance
        {
            get { return _instance; }
        }

        // Phần kỹ năng đang tắt: chỉ giữ giá trị.
        public bool SkillClickActive;

        public bool IsRunning
        {
            get { return _running; }
        }

        public bool HookInstalled
        {
            get { return _hooked; }
        }

        public HotkeyState State
        {
            get { return _state; }
        }

        public bool Paused
        {
            get { return _paused; }
        }

        // Ctrl + F5, không kèm phím bổ trợ khác.
        public static bool IsPauseKey(KeyBinding key)
        {
            // Exact match only: Ctrl+Shift+F5 or Ctrl+Alt+F5 returns false.
            return key != null && key.Vk == VkF5 && key.Ctrl && !key.Alt && !key.Shift;
        }

        // Gọi mỗi lần sửa cài đặt: bật/tắt luồng bắt phím, đang chạy thì chỉ nhận cài đặt mới.
        public void Apply(HotkeySettings settings)
        {
            // Copying first keeps later edits to the caller's object, including its Slots and
            // CameraKey, away from the hook thread; the copy is published by one reference write
            // to the volatile field.
            HotkeySettings s = Snapshot(settings);
            // Otherwise a leftover chat flag would keep Compute reporting Chatting after chat
            // pausing is switched off.
            if (!s.PauseInChat) _chatting = false;
            _settings = s;
            if (s.Enabled) Start();
            else Stop();
            UpdateState();
        }

        public void SetPaused(bool paused)
        {
            // An outside pause change also ends chat mode, the same as the Ctrl+F5 path in Decide.
            _paused = paused;
            _chatting = false;
            UpdateState();
        }

        public void Shutdown()
        {
            Stop();
            UpdateState();
        }

        // Quyết định cho một lần nhấn phím (không gọi Win32); tự đổi cờ tạm tắt và chat.
        // sendVk: phím ô đồ cần gửi khi kết quả là Send.
        internal KeyAction Decide(HotkeySettings s, KeyBinding key, bool inGame, out int sendVk)
        {
            sendVk = 0;
            // Outside the game every key passes, the pause key included.
            if (!inGame) return KeyAction.Pass;
            if (IsPauseKey(key))
            {
                // The pause key is tested before the paused check so it can also resume; it
                // returns TogglePause, which OnKey swallows.
                _paused = !_paused;
                _chatting = false;
                return KeyAction.TogglePause;
            }
            // While paused every other key passes, the Windows keys included.
            if (_paused) return KeyAction.Pass;
            if (key.Vk == VkLWin || key.Vk == VkRWin) return s.BlockWinKey ? KeyAction.Swallow : KeyAction.Pass;
            if (s.PauseInChat)
            {
                // Enter mở/gửi chat, Esc đóng chat; cả hai vẫn vào game.
                if (key.Vk == VkReturn)
                {
                    // Each Enter flips the flag: Enter, typed text, Enter leaves _chatting false
                    // again.
                    _chatting = !_chatting;
                    return KeyAction.Pass;
                }
                if (key.Vk == VkEscape)
                {
                    _chatting = false;
                    return KeyAction.Pass;
                }
                // During chat, plain keys and Shift combinations go to the chat box, but Alt or
                // Ctrl combinations still reach slot matching, so Alt+Q still sends its slot key
                // mid-chat.
                if (_chatting && !key.Alt && !key.Ctrl) return KeyAction.Pass;
            }
            // First matching slot wins; with the default Alt+Q in slot 0, pressing Alt+Q gives
            // Send with sendVk 0x67. The loop stops at the shorter array, so at most six slots
            // count.
            for (int i = 0; i < s.Slots.Length && i < SlotVk.Length; i++)
            {
                if (s.Slots[i].SameAs(key))
                {
                    sendVk = SlotVk[i];
                    return KeyAction.Send;
                }
            }
            // The camera key is checked after the slots, so a binding shared with a slot always
            // goes to the slot.
            if (s.CameraEnabled && s.CameraKey.SameAs(key)) return KeyAction.Camera;
            return KeyAction.Pass;
        }

        static HotkeySettings Snapshot(HotkeySettings s)
        {
            var slots = new KeyBinding[s.Slots.Length];
            for (int i = 0; i < slots.Length; i++) slots[i] = s.Slots[i].Clone();
            // Only fields the engine reads are copied; skill and map fields keep their initial
            // values in the snapshot.
            return new HotkeySettings
            {
                Enabled = s.Enabled,
                PauseInChat = s.PauseInChat,
                BlockWinKey = s.BlockWinKey,
                LockMouse = s.LockMouse,
                Slots = slots,
                CameraKey = s.CameraKey.Clone(),
                CameraEnabled = s.CameraEnabled,
                CameraDistance = s.CameraDistance
            };
        }

        void Start()
        {
            // A running thread makes this a no-op, so Apply can call it on every settings change.
            if (_thread != null) return;
            // Set before the thread starts so Compute already reports something other than Off.
            _running = true;
            _started.Reset();
            _thread = new Thread(Run) { IsBackground = true, Name = "zallanor hotkeys" };
            _thread.Start();
            // Chờ cài xong bộ bắt phím để HookInstalled đúng ngay khi Apply trả về.
            _started.WaitOne(2000);
        }

        void Stop()
        {
            // The field is cleared first so a later Start can create a fresh thread.
            Thread thread = _thread;
            if (thread == null) return;
            _thread = null;
            // WM_QUIT makes GetMessage in Run return 0, so the loop ends and the finally block
            // removes the hook, timer and cursor clip on the hook thread itself.
            try { NativeMethods.PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero); }
            catch (Exception ex) { HotkeyLog.Write("PhimTat", "Dung luong bat phim that bai: " + ex.Message, ex); }
            // Waits at most 2 seconds; _running and _chatting are cleared after the wait either
            // way.
            thread.Join(2000);
            _running = false;
            _chatting = false;
        }

        // Luồng bắt phím: cài hook, hẹn giờ theo dõi cửa sổ trước, vòng nhận thông điệp đến WM_QUIT.
        void Run()
        {
            IntPtr hook = IntPtr.Zero;
            UIntPtr timer = UIntPtr.Zero;
            try
            {
                // Recorded for Stop, which needs this thread's id to post WM_QUIT.
                _threadId = NativeMethods.GetCurrentThreadId();
                _foreground = IntPtr.Zero;
                _game = IntPtr.Zero;
                _needAdmin = false;
                // Cached once per run; Track compares the game window's elevation against it.
                _selfElevated = IsProcessElevated();
                _camMsg = NativeMethods.RegisterWindowMessage("MobaZCam");
                // Thread id 0 hooks every thread on the desktop. Windows calls a low-level hook on
                // the thread that installed it, which is why this thread must keep pumping
                // messages below.
                hook = NativeMethods.SetWindowsHookEx(WhKeyboardLl, _proc, NativeMethods.GetModuleHandle(null), 0);
                if (hook == IntPtr.Zero) HotkeyLog.Write("PhimTat", "Windows tu choi bo bat phim, ma loi " + Marshal.GetLastWin32Error());
                _hooked = hook != IntPtr.Zero;
                // A timer without a window posts WM_TIMER to this thread's queue about every 250
                // ms, so focus changes and mouse locking are handled even when no key is pressed.
                timer = NativeMethods.SetTimer(IntPtr.Zero, UIntPtr.Zero, 250, IntPtr.Zero);
                // One check before signalling Start, so the state already reflects the current
                // foreground window when Apply returns.
                Track();
                _started.Set();
                NativeMethods.MSG msg;
                // GetMessage returns 0 on WM_QUIT and -1 on error, and both end the loop.
                while (NativeMethods.GetMessage(out msg, IntPtr.Zero, 0, 0) > 0)
                {
                    if (msg.message == WmTimer) Track();
                }
            }
            catch (Exception ex)
            {
                HotkeyLog.Write("PhimTat", "Luong bat phim bi loi: " + ex.Message, ex);
            }
            finally
            {
                try
                {
                    if (hook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(hook);
                    if (timer != UIntPtr.Zero) NativeMethods.KillTimer(IntPtr.Zero, timer);
                    Unclip();
                }
                catch (Exception ex) { HotkeyLog.Write("PhimTat", "Go bo bat phim that bai: " + ex.Message, ex); }
                _hooked = false;
                _game = IntPtr.Zero;
                // Set again so a Start still waiting is released at once when setup throws before
                // the first Set.
                _started.Set();
            }
        }

        // Xem cửa sổ trước có phải game không, khóa/nhả chuột, cập nhật trạng thái.
        void Track()
        {
            IntPtr fg = NativeMethods.GetForegroundWindow();
            // Class-name and elevation lookups run only when the foreground handle changes;
            // clipping below runs on every call.
            if (fg != _foreground)
            {
                _foreground = fg;
                var name = new StringBuilder(64);
                // A window counts as the game only when its class name equals GameClass exactly.
                bool game = fg != IntPtr.Zero && NativeMethods.GetClassName(fg, name, name.Capacity) > 0 && name.ToString() == GameClass;
                // NeedAdmin is raised only when the game is elevated and this process is not.
                _needAdmin = game && !_selfElevated && IsWindowElevated(fg);
                _game = game ? fg : IntPtr.Zero;
            }
            // Re-clipping on every tick follows a moved or resized game window; leaving the game
            // or turning LockMouse off releases the cursor.
            if (_game != IntPtr.Zero && _settings.LockMouse) Clip(_game);
            else Unclip();
            UpdateState();
        }

        void Clip(IntPtr hwnd)
        {
            NativeMethods.RECT r;
            var p = new NativeMethods.POINT();
            // GetClientRect gives the client area with origin 0,0, and ClientToScreen turns that
            // origin into screen coordinates.
            if (!NativeMethods.GetClientRect(hwnd, out r) || !NativeMethods.ClientToScreen(hwnd, ref p)) return;
            // Example: an 800x600 client area whose corner is at screen 100,50 clips to left 100,
            // top 50, right 900, bottom 650.
            r.Left += p.X;
            r.Right += p.X;
            r.Top += p.Y;
            r.Bottom += p.Y;
            // Records a successful clip, so Unclip only releases the cursor after this engine has
            // clipped it.
            _clipped = NativeMethods.ClipCursor(ref r);
        }

        void Unclip()
        {
            if (!_clipped) return;
            NativeMethods.ClipCursor(IntPtr.Zero);
            _clipped = false;
        }

        IntPtr OnHook(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                // KBDLLHOOKSTRUCT: vkCode ở đầu, flags ở byte 8.
                if (nCode >= 0 && OnKey((int)wParam, Marshal.ReadInt32(lParam) & 0xFF, Marshal.ReadInt32(lParam, 8)))
                    return (IntPtr)1;
            }
            catch (Exception ex)
            {
                HotkeyLog.Write("PhimTat", "Loi khi xu ly phim: " + ex.Message, ex);
            }
            // A negative nCode, a passed key or an exception all fall through here, so the key is
            // delivered as usual; returning 1 above blocks it.
            return NativeMethods.CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
        }

        // true: nuốt phím.
        bool OnKey(int msg, int vk, int flags)
        {
            // Injected input, including the keys SendSlot produces, is never remapped, so
            // synthetic presses cannot loop back through Decide.
            if ((flags & LlkhfInjected) != 0) return false;
            // A key-up is swallowed only when its key-down was, so the game never sees a release
            // without a press.
            if (msg == WmKeyUp || msg == WmSysKeyUp)
            {
                if (!_swallowed[vk]) return false;
                _swallowed[vk] = false;
                return true;
            }
            // Phím lặp của một phím đã nuốt: nuốt tiếp, không làm lại.
            bool repeat = vk == _lastDown && _swallowed[vk];
            // Updated on every key-down, so only auto-repeats of the most recent key count:
            // holding Alt+Q sends one slot key, not one per repeat.
            _lastDown = vk;
            if (repeat) return true;

            // Refreshing here covers the gap between the 250 ms timer ticks.
            Track();
            HotkeySettings s = _settings;
            // Modifiers are read live with the generic Alt, Ctrl and Shift codes, so left and
            // right sides match alike.
            var key = new KeyBinding { Vk = vk, Alt = IsDown(VkMenu), Ctrl = IsDown(VkControl), Shift = IsDown(VkShift) };
            int sendVk;
            KeyAction action = Decide(s, key, _game != IntPtr.Zero, out sendVk);
            // Decide may have flipped the pause or chat flags.
            UpdateState();
            if (action == KeyAction.Send) SendSlot(key, sendVk);
            else if (action == KeyAction.Camera) SendCamera(s.CameraDistance);
            // Every non-Pass result, TogglePause included, marks the key so its repeats and key-up
            // are swallowed.
            _swallowed[vk] = action != KeyAction.Pass;
            return _swallowed[vk];
        }

        // Nhả các phím bổ trợ của phím gán đang giữ, gửi phím ô đồ, rồi nhấn lại chúng.
        static void SendSlot(KeyBinding key, int target)
        {
            // Only the sides actually held are recorded, so releasing and re-pressing them
            // restores exactly what the player holds.
            var held = new List<int>();
            if (key.Alt) AddHeld(held, VkLMenu, VkRMenu);
            if (key.Ctrl) AddHeld(held, VkLControl, VkRControl);
            if (key.Shift) AddHeld(held, VkLShift, VkRShift);
            var inputs = new List<NativeMethods.INPUT>();
            // The mask tap goes first, so the Alt release that follows is no longer a bare Alt
            // press-and-release.
            if (key.Alt)
            {
                inputs.Add(Input(VkMask, false));
                inputs.Add(Input(VkMask, true));
            }
            // Example: Alt+Q with left Alt held and target 0x67 gives mask down, mask up, left Alt
            // up, 0x67 down, 0x67 up, left Alt down, six inputs in one SendInput call.
            foreach (int vk in held) inputs.Add(Input(vk, true));
            inputs.Add(Input(target, false));
            inputs.Add(Input(target, true));
            foreach (int vk in held) inputs.Add(Input(vk, false));
            NativeMethods.SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf(typeof(NativeMethods.INPUT)));
        }

        static void AddHeld(List<int> held, int left, int right)
        {
            if (IsDown(left)) held.Add(left);
            if (IsDown(right)) held.Add(right);
        }

        static bool IsDown(int vk)
        {
            // The high bit of the result is set while the key is down at the moment of the call.
            return (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;
        }

        static NativeMethods.INPUT Input(int vk, bool up)
        {
            // Type 1 is a keyboard input. The scan code comes from MapVirtualKey mapping type 0,
            // and the right Alt and Ctrl carry the extended flag to tell them from the left ones.
            var input = new NativeMethods.INPUT { type = 1 };
            input.ki.wVk = (ushort)vk;
            input.ki.wScan = (ushort)NativeMethods.MapVirtualKey((uint)vk, 0);
            input.ki.dwFlags = (up ? KeyEventfKeyUp : 0) | (vk == VkRMenu || vk == VkRControl ? KeyEventfExtended : 0);
            return input;
        }

        // Gửi độ cao camera cho add-on MobaZCam trong game.
        void SendCamera(int distance)
        {
            // The height travels as wParam of the registered message; PostMessage only queues it
            // and does not wait for the game to handle it.
            bool sent = NativeMethods.PostMessage(_game, _camMsg, (IntPtr)distance, IntPtr.Zero);
            if (!sent) HotkeyLog.Write("PhimTat", "Gui do cao camera that bai, ma loi " + Marshal.GetLastWin32Error());
            Action<string> note = CameraNote;
            // Listeners are called on the hook thread.
            if (note != null) note(sent ? "Đã gửi độ cao camera " + distance + " vào game." : "Không gửi được độ cao camera vào game.");
        }

        HotkeyState Compute()
        {
            // The order sets priority: Off, then NeedAdmin only while in the game, then Paused,
            // Waiting, Chatting or Active. Example: paused with no game window gives Paused, not
            // Waiting.
            if (!_running) return HotkeyState.Off;
            bool inGame = _game != IntPtr.Zero;
            if (inGame && _needAdmin) return HotkeyState.NeedAdmin;
            if (_paused) return HotkeyState.Paused;
            if (!inGame) return HotkeyState.Waiting;
            return _chatting ? HotkeyState.Chatting : HotkeyState.Active;
        }

        void UpdateState()
        {
            HotkeyState state = Compute();
            // Compute runs outside the lock; the lock only makes compare-and-store atomic between
            // the hook thread and callers of Apply, SetPaused and Shutdown.
            lock (_sync)
            {
                if (state == _state) return;
                _state = state;
            }
            // Raised after the lock is released, on whichever thread detected the change, often
            // the hook thread.
            Action<HotkeyState> handler = StateChanged;
            if (handler != null) handler(state);
        }

        // Tiến trình này có chạy quyền Administrator không; lỗi thì coi như không.
        public static bool IsProcessElevated()
        {
            try
            {
                // A null result from a denied token read counts as not elevated.
                return Elevated(NativeMethods.GetCurrentProcess()) == true;
            }
            catch
            {
                return false;
            }
        }

        // Cửa sổ thuộc tiến trình chạy quyền Administrator không. Bị từ chối quyền khi mình không
        // nâng quyền nghĩa là tiến trình kia nâng quyền; lỗi khác thì coi như không.
        public static bool IsWindowElevated(IntPtr hwnd)
        {
            try
            {
                uint pid;
                NativeMethods.GetWindowThreadProcessId(hwnd, out pid);
                // A pid of 0 means no owning process was found for the handle.
                if (pid == 0) return false;
                IntPtr process = NativeMethods.OpenProcess(ProcessQueryLimitedInformation, false, pid);
                bool? elevated;
                if (process == IntPtr.Zero)
                {
                    // Access denied is kept as unknown; any other open failure counts as not
                    // elevated.
                    elevated = Marshal.GetLastWin32Error() == ErrorAccessDenied ? (bool?)null : false;
                }
                else
                {
                    try { elevated = Elevated(process); }
                    finally { NativeMethods.CloseHandle(process); }
                }
                // Unknown is settled against this process: if it is not elevated and was denied,
                // the target is taken as elevated; if it is elevated and was denied, the answer is
                // false.
                return elevated ?? !IsProcessElevated();
            }
            catch
            {
                return false;
            }
        }

        // Token của tiến trình có nâng quyền không; null khi Windows từ chối quyền đọc token.
        static bool? Elevated(IntPtr process)
        {
            IntPtr token;
            if (!NativeMethods.OpenProcessToken(process, TokenQuery, out token))
                return Marshal.GetLastWin32Error() == ErrorAccessDenied ? (bool?)null : false;
            try
            {
                int value, size;
                // TokenElevation fills a 4-byte value that is nonzero for an elevated token; a
                // failed query reads as false.
                return NativeMethods.GetTokenInformation(token, TokenElevation, out value, 4, out size) && value != 0;
            }
            finally
            {
                NativeMethods.CloseHandle(token);
            }
        }
    }
}
