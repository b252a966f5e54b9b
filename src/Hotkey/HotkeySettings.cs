using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Zallanor.Hotkey
{
    // Cài đặt của thẻ Phím tắt, lưu dạng JSON trong thư mục dữ liệu ứng dụng (zallanor\hotkeys.json).
    public sealed class HotkeySettings
    {
        public bool Enabled = true;
        public bool EnabledChosen;
        public bool PauseInChat = true;
        public bool BlockWinKey = true;
        public bool LockMouse;
        public KeyBinding[] Slots = DefaultSlots();
        public KeyBinding[] Skills = EmptySkills();
        public KeyBinding CameraKey = new KeyBinding();
        public bool CameraEnabled;
        public bool CameraChosen;
        public int CameraDistance = 1650;
        public string SkillMode = "auto";
        public string ClickMethod = "post";
        public List<string> SkillMaps = new List<string>();
        public bool SkillMapsChosen;
        public string War3Folder;
        public bool War3FolderChosen;
        public string ScreenAspect = "game";

        // Phím ô đồ của game theo thứ tự ô 1..6.
        public static readonly string[] SlotTargetNames = { "Num 7", "Num 8", "Num 4", "Num 5", "Num 1", "Num 2" };

        static string FilePath
        {
            get { return Path.Combine(HotkeyLog.Folder, "hotkeys.json"); }
        }

        public static HotkeySettings Load()
        {
            HotkeySettings s = null;
            try
            {
                if (File.Exists(FilePath))
                    s = JsonConvert.DeserializeObject<HotkeySettings>(File.ReadAllText(FilePath, Encoding.UTF8));
            }
            catch (Exception ex) { HotkeyLog.Write("PhimTat", "Doc cai dat that bai: " + ex.Message, ex); }
            if (s == null) return new HotkeySettings();

            // Danh sách thiếu hoặc ngắn: chỗ trống thành phím rỗng.
            s.Slots = Fill(s.Slots, 6);
            s.Skills = Fill(s.Skills, 12);
            if (s.CameraKey == null) s.CameraKey = new KeyBinding();
            if (s.SkillMaps == null) s.SkillMaps = new List<string>();
            // Người chơi chưa tự chọn thì dùng mặc định.
            if (!s.EnabledChosen) s.Enabled = true;
            if (!s.CameraChosen) s.CameraEnabled = false;
            return s;
        }

        static KeyBinding[] Fill(KeyBinding[] list, int count)
        {
            var result = new KeyBinding[count];
            for (int i = 0; i < count; i++)
                result[i] = list != null && i < list.Length && list[i] != null ? list[i] : new KeyBinding();
            return result;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(HotkeyLog.Folder);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented), new UTF8Encoding(false));
            }
            catch (Exception ex) { HotkeyLog.Write("PhimTat", "Luu cai dat that bai: " + ex.Message, ex); }
        }

        // Alt + Q W / A S / Z X: cùng hình 2x3 của ô đồ.
        public static KeyBinding[] DefaultSlots()
        {
            return new[] { AltKey('Q'), AltKey('W'), AltKey('A'), AltKey('S'), AltKey('Z'), AltKey('X') };
        }

        static KeyBinding AltKey(char c)
        {
            return new KeyBinding { Vk = c, Alt = true };
        }

        // Q W E R trên bốn ô "Kỹ năng" (hàng cuối của bảng lệnh).
        public static KeyBinding[] QwerSkills()
        {
            return Skills12("        QWER");
        }

        // Theo lưới bảng lệnh: Q W E R / A S D F / Z X C V.
        public static KeyBinding[] GridSkills()
        {
            return Skills12("QWERASDFZXCV");
        }

        public static KeyBinding[] EmptySkills()
        {
            return Skills12("            ");
        }

        static KeyBinding[] Skills12(string keys)
        {
            var result = new KeyBinding[12];
            for (int i = 0; i < 12; i++) result[i] = new KeyBinding { Vk = keys[i] == ' ' ? 0 : keys[i] };
            return result;
        }

        // Phím kỹ năng phải ghi được vào CustomKeys.txt: một chữ cái hoặc chữ số, không kèm phím bổ trợ.
        public static bool IsValidSkillKey(KeyBinding binding)
        {
            return CustomKeysBuilder.KeyText(binding) != null;
        }
    }
}
