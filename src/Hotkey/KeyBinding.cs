/*
 * Holds one key as a Windows virtual-key code plus three modifier flags, matches bindings against
 * each other for hotkey lookup, and formats them for display. SameAs treats an unassigned binding
 * as matching nothing, and ToString builds names from KeyName's ranges and table.
 */
using Newtonsoft.Json;

namespace Zallanor.Hotkey
{
    // Một phím (mã phím ảo Windows) kèm các phím bổ trợ; Vk = 0 là ô chưa gán.
    public sealed class KeyBinding
    {
        public int Vk;
        public bool Alt;
        public bool Ctrl;
        public bool Shift;

        /// <summary>
        /// Derived from Vk, so it is left out of the JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty
        {
            get { return Vk == 0; }
        }

        // Cùng phím và cùng phím bổ trợ; ô trống không trùng với gì.
        public bool SameAs(KeyBinding other)
        {
            // Only this side is tested for emptiness, but an empty other has Vk 0 and cannot equal
            // a non-empty Vk. Every modifier must match: Alt+Q against Alt+Shift+Q is false.
            return other != null && !IsEmpty && Vk == other.Vk && Alt == other.Alt && Ctrl == other.Ctrl && Shift == other.Shift;
        }

        public KeyBinding Clone()
        {
            return new KeyBinding { Vk = Vk, Alt = Alt, Ctrl = Ctrl, Shift = Shift };
        }

        // Shift, Ctrl, Alt (cả trái/phải) và hai phím Windows.
        public static bool IsModifierKey(int vk)
        {
            return vk == 0x10 || vk == 0x11 || vk == 0x12 || (vk >= 0xA0 && vk <= 0xA5) || vk == 0x5B || vk == 0x5C;
        }

        // Dạng hiển thị: "Ctrl + F5", "Alt + Q", "Num 7".
        public override string ToString()
        {
            if (IsEmpty) return "";
            // Modifiers are always listed Ctrl, Alt, Shift, whatever order they were pressed in;
            // Alt with Vk 0x51 gives Alt + Q.
            return (Ctrl ? "Ctrl + " : "") + (Alt ? "Alt + " : "") + (Shift ? "Shift + " : "") + KeyName(Vk);
        }

        static string KeyName(int vk)
        {
            // Digit and letter codes equal their characters, so 0x51 prints Q.
            if ((vk >= 0x30 && vk <= 0x39) || (vk >= 0x41 && vk <= 0x5A)) return ((char)vk).ToString();
            // Numpad codes 0x60..0x69 become Num 0..Num 9; 0x67 prints Num 7.
            if (vk >= 0x60 && vk <= 0x69) return "Num " + (vk - 0x60);
            // F keys start at 0x70 for F1, so 0x87 prints F24.
            if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x6F);
            switch (vk)
            {
                case 0x08: return "Backspace";
                case 0x09: return "Tab";
                case 0x13: return "Pause";
                case 0x14: return "Caps Lock";
                case 0x1B: return "Esc";
                case 0x20: return "Space";
                case 0x21: return "Page Up";
                case 0x22: return "Page Down";
                case 0x23: return "End";
                case 0x24: return "Home";
                case 0x25: return "Left";
                case 0x26: return "Up";
                case 0x27: return "Right";
                case 0x28: return "Down";
                case 0x2C: return "Print Screen";
                case 0x2D: return "Insert";
                case 0x2E: return "Delete";
                case 0x6A: return "Num *";
                case 0x6B: return "Num +";
                case 0x6D: return "Num -";
                case 0x6E: return "Num .";
                case 0x6F: return "Num /";
                case 0x90: return "Num Lock";
                case 0x91: return "Scroll Lock";
                case 0xBA: return ";";
                case 0xBB: return "=";
                case 0xBC: return ",";
                case 0xBD: return "-";
                case 0xBE: return ".";
                case 0xBF: return "/";
                case 0xC0: return "`";
                case 0xDB: return "[";
                case 0xDC: return "\\";
                case 0xDD: return "]";
                case 0xDE: return "'";
                // Any other code shows as a decimal number; 0xE8 prints Phím 232.
                default: return "Phím " + vk;
            }
        }
    }
}
