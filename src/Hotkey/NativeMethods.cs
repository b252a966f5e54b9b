/*
 * Gathers the Win32 declarations the hotkey code calls: keyboard hooks and a thread message loop,
 * timers, the foreground window and cursor clipping, synthesized key input, and process and token
 * queries. The structs use sequential layout so they match the native layouts these calls fill or
 * read. The class holds no state. Each method is a direct P/Invoke, so its return value and error
 * reporting are those of the Windows function it names.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Zallanor.Hotkey
{
    // Các hàm Win32 của bộ phím tắt.
    public static class NativeMethods
    {
        /// <summary>
        /// Callback shape for SetWindowsHookEx; the delegate instance passed there must stay
        /// referenced from managed code for as long as the hook is installed, or the garbage
        /// collector can reclaim it while Windows still calls it.
        /// </summary>
        internal delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Mirrors the Win32 MSG filled by GetMessage; the native POINT pt is flattened into ptX
        /// and ptY, which keeps the same sequential layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int ptX;
            public int ptY;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct POINT
        {
            public int X, Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct KEYBDINPUT
        {
            public ushort wVk;
            public ushort wScan;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        // INPUT bàn phím; Pad1/Pad2 bù phần MOUSEINPUT dài hơn trong union (cỡ đúng cả 32 và 64 bit).
        [StructLayout(LayoutKind.Sequential)]
        internal struct INPUT
        {
            /// <summary>
            /// Selects which union member is meant; only the keyboard member is declared here, so
            /// callers set this to the keyboard input type.
            /// </summary>
            public uint type;
            public KEYBDINPUT ki;
            public int Pad1;
            public int Pad2;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string cls, string title);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);

        [DllImport("user32.dll")]
        internal static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport("user32.dll")]
        internal static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Declared as int rather than bool because the result is positive for a normal message, 0
        /// once WM_QUIT is retrieved and -1 on error.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);

        [DllImport("user32.dll")]
        internal static extern bool PostThreadMessage(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// With a null hwnd the id argument is ignored and Windows returns a new timer id, which is
        /// the value KillTimer then needs.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern UIntPtr SetTimer(IntPtr hwnd, UIntPtr id, uint elapse, IntPtr func);

        [DllImport("user32.dll")]
        internal static extern bool KillTimer(IntPtr hwnd, UIntPtr id);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetClassName(IntPtr hwnd, StringBuilder name, int size);

        [DllImport("user32.dll")]
        internal static extern bool GetClientRect(IntPtr hwnd, out RECT rect);

        [DllImport("user32.dll")]
        internal static extern bool ClientToScreen(IntPtr hwnd, ref POINT point);

        [DllImport("user32.dll")]
        internal static extern bool ClipCursor(ref RECT rect);

        /// <summary>
        /// This overload lets IntPtr.Zero be passed, which releases the clipping; the ref RECT
        /// overload above confines the cursor to a rectangle in screen coordinates.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool ClipCursor(IntPtr rect);

        /// <summary>
        /// The sign bit of the result is set while the key is down, so callers test for a negative
        /// value.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern short GetAsyncKeyState(int vk);

        /// <summary>
        /// size must equal Marshal.SizeOf(typeof(INPUT)); the call returns how many inputs were
        /// inserted.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern uint SendInput(uint count, INPUT[] inputs, int size);

        [DllImport("user32.dll")]
        internal static extern uint MapVirtualKey(uint code, uint mapType);

        [DllImport("user32.dll")]
        internal static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint RegisterWindowMessage(string name);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetModuleHandle(string name);

        [DllImport("kernel32.dll")]
        internal static extern uint GetCurrentThreadId();

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll")]
        internal static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        /// <summary>
        /// The out int suits information classes whose answer is a single 32-bit value, with length
        /// then being 4.
        /// </summary>
        [DllImport("advapi32.dll")]
        internal static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length, out int returnLength);
    }
}
