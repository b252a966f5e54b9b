/*
 * Sets the resolution stored in the current user's game video registry key to the largest display
 * mode of a chosen aspect ratio. Apply normalizes the tag, and for 4:3 or 16:9 gathers the primary
 * display's current mode and its distinct supported sizes through EnumDisplaySettings, lets Pick
 * choose one, and writes width and height as DWORDs. ReadGame reads those values back. The queries
 * return null or an empty list rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Zallanor.Hotkey
{
    // Độ phân giải của Warcraft III (registry) theo khung hình 4:3 / 16:9 mà màn hình hỗ trợ.
    public static class War3Screen
    {
        const string VideoKey = @"Software\Blizzard Entertainment\Warcraft III\Video";
        /// <summary>
        /// Mode number that asks EnumDisplaySettings for the mode now in use rather than an entry
        /// of the mode list.
        /// </summary>
        const int ENUM_CURRENT_SETTINGS = -1;

        public sealed class Mode
        {
            public int Width;
            public int Height;

            public override string ToString()
            {
                return Width + "x" + Height;
            }
        }

        // "4:3" và "16:9" giữ nguyên, còn lại là "game".
        public static string Normalize(string tag)
        {
            return tag == "4:3" || tag == "16:9" ? tag : "game";
        }

        // Độ phân giải game đang đặt, hoặc null.
        public static Mode ReadGame()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(VideoKey))
                {
                    if (key == null) return null;
                    // as int? gives null for a missing value or one stored as another type, such
                    // as a string, and the check below then returns null.
                    int? w = key.GetValue("reswidth") as int?;
                    int? h = key.GetValue("resheight") as int?;
                    if (w == null || h == null || w <= 0 || h <= 0) return null;
                    return new Mode { Width = w.Value, Height = h.Value };
                }
            }
            catch
            {
                return null;
            }
        }

        // Chế độ hiện tại của màn hình chính, hoặc null.
        public static Mode CurrentDisplay()
        {
            try
            {
                DEVMODE dm = NewDevMode();
                if (!EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dm) || dm.dmPelsWidth <= 0 || dm.dmPelsHeight <= 0) return null;
                return new Mode { Width = dm.dmPelsWidth, Height = dm.dmPelsHeight };
            }
            catch
            {
                return null;
            }
        }

        // Các cặp rộng x cao khác nhau mà màn hình chính hỗ trợ.
        public static List<Mode> SupportedModes()
        {
            List<Mode> modes = new List<Mode>();
            try
            {
                DEVMODE dm = NewDevMode();
                // Indexes run from 0 until the call returns false, reusing dm with dmSize kept
                // from NewDevMode. Sizes repeat for different refresh rates or colour depths and
                // the Exists test drops the repeats, so 1920x1080 at 60 Hz and at 144 Hz become
                // one entry.
                for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
                {
                    int w = dm.dmPelsWidth, h = dm.dmPelsHeight;
                    if (w > 0 && h > 0 && !modes.Exists(m => m.Width == w && m.Height == h))
                        modes.Add(new Mode { Width = w, Height = h });
                }
            }
            catch { }
            return modes;
        }

        // Chế độ lớn nhất (cùng khung hình nên so chiều rộng) đúng khung hình aspect và vừa màn hình;
        // display null: cỡ nào cũng được.
        public static Mode Pick(string aspect, Mode display, List<Mode> modes)
        {
            // A null display only lifts the size limit; null modes or any other aspect tag give
            // null.
            if (modes == null || (aspect != "4:3" && aspect != "16:9")) return null;
            int aw = aspect == "4:3" ? 4 : 16, ah = aspect == "4:3" ? 3 : 9;
            Mode best = null;
            foreach (Mode m in modes)
            {
                // Exact cross-multiplication: 1920x1080 passes for 16:9 (1920*9 = 1080*16 =
                // 17280), but 1366x768 fails (12294 against 12288), so near-ratios are not taken.
                if (m.Width * ah != m.Height * aw) continue;
                if (display != null && (m.Width > display.Width || m.Height > display.Height)) continue;
                // For 16:9 with display 1920x1080 and modes 1280x720, 1920x1080 and 2560x1440,
                // 2560 is wider than the display and skipped, so the result is 1920x1080.
                if (best == null || m.Width > best.Width) best = m;
            }
            return best;
        }

        // Ghi độ phân giải cho 4:3 / 16:9 vào registry của game; "game" không đổi gì.
        public static bool Apply(string aspect, out Mode applied, out string error)
        {
            applied = null;
            error = null;
            aspect = Normalize(aspect);
            // Returns true with applied still null, which tells the caller nothing was written.
            if (aspect == "game") return true;
            Mode mode = Pick(aspect, CurrentDisplay(), SupportedModes());
            if (mode == null)
            {
                error = "màn hình không có độ phân giải " + aspect + " phù hợp.";
                return false;
            }
            try
            {
                // CreateSubKey opens the key, or creates it when the game has never stored video
                // settings.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(VideoKey))
                {
                    key.SetValue("reswidth", mode.Width, RegistryValueKind.DWord);
                    key.SetValue("resheight", mode.Height, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                HotkeyLog.Write("ManHinh", "Ghi do phan giai that bai: " + ex.Message, ex);
                error = "lỗi ghi registry: " + ex.Message;
                return false;
            }
            applied = mode;
            return true;
        }

        static DEVMODE NewDevMode()
        {
            DEVMODE dm = new DEVMODE();
            // EnumDisplaySettings reads dmSize to learn which structure it was given, so it is set
            // before any call.
            dm.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            return dm;
        }

        /// <summary>
        /// The ANSI entry point matches the DEVMODEA layout below; a null device name means the
        /// display of the calling thread.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        // DEVMODEA, 156 byte.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }
    }
}
