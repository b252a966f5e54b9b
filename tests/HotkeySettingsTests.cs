/*
 * Round-trips HotkeySettings through its JSON file and checks how Load repairs broken or short
 * files, along with the KeyBinding helpers. The constructor points XDG_CONFIG_HOME at a fresh
 * temporary folder so that HotkeyLog.Folder, where the file lives, resolves inside it. Dispose
 * restores the old value and deletes the folder. Each test therefore starts with no settings file
 * unless it writes one.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zallanor.Hotkey;

namespace Zallanor.Tests
{
    public class HotkeySettingsTests : IDisposable
    {
        /// <summary>
        /// A new random folder name per test instance, so no test reads a file another test wrote.
        /// </summary>
        readonly string _home = Path.Combine(Path.GetTempPath(), "zallanor-settings-" + Guid.NewGuid().ToString("N"));
        readonly string _oldHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public HotkeySettingsTests()
        {
            // Thư mục dữ liệu ứng dụng trên Linux theo XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldHome);
            // Errors are ignored here because a test that never wrote a file never created the
            // folder.
            try { Directory.Delete(_home, true); } catch { }
        }

        static string SettingsFile
        {
            get { return Path.Combine(HotkeyLog.Folder, "hotkeys.json"); }
        }

        [Fact]
        public void SavedSettingsLoadBack()
        {
            // With no file yet, Load returns defaults: enabled, with slot 1 bound to Alt + Q.
            var s = HotkeySettings.Load();
            Assert.True(s.Enabled);
            Assert.Equal("Alt + Q", s.Slots[0].ToString());
            s.Enabled = false;
            // EnabledChosen marks the off switch as the player's own choice. Without it, a saved
            // false loads back as true, as the short-list test below shows.
            s.EnabledChosen = true;
            s.Slots[2] = new KeyBinding { Vk = 0x67 };
            s.Skills = HotkeySettings.GridSkills();
            s.CameraKey = new KeyBinding { Vk = 0x74, Ctrl = true, Shift = true };
            s.CameraDistance = 2200;
            s.SkillMaps.Add(@"C:\War3\Maps\DotA.w3x");
            s.ScreenAspect = "16:9";
            s.Save();

            var t = HotkeySettings.Load();
            Assert.False(t.Enabled);
            Assert.Equal("Num 7", t.Slots[2].ToString());
            Assert.Equal("V", t.Skills[11].ToString());
            Assert.Equal("Ctrl + Shift + F5", t.CameraKey.ToString());
            Assert.Equal(2200, t.CameraDistance);
            Assert.Equal(new[] { @"C:\War3\Maps\DotA.w3x" }, t.SkillMaps);
            Assert.Equal("16:9", t.ScreenAspect);
        }

        [Fact]
        public void BrokenFileGivesDefaults()
        {
            Directory.CreateDirectory(HotkeyLog.Folder);
            // Truncated JSON makes Load fall back to full defaults instead of failing.
            File.WriteAllText(SettingsFile, "{ \"Enabled\": fal");
            var s = HotkeySettings.Load();
            Assert.True(s.Enabled);
            Assert.Equal(6, s.Slots.Length);
            Assert.Equal("Alt + X", s.Slots[5].ToString());
        }

        [Fact]
        public void ShortListsLoadWithEmptyBindings()
        {
            Directory.CreateDirectory(HotkeyLog.Folder);
            // The file holds two slots, one of them null, plus null skill and camera entries. Load
            // pads the slots to six and the skills to twelve, using empty bindings.
            File.WriteAllText(SettingsFile, "{ \"Enabled\": false, \"Slots\": [ { \"Vk\": 81, \"Alt\": true }, null ], \"Skills\": null, \"CameraKey\": null }");
            var s = HotkeySettings.Load();
            // Người chơi chưa tự tắt phím tắt nên vẫn bật theo mặc định.
            Assert.True(s.Enabled);
            Assert.Equal(6, s.Slots.Length);
            Assert.Equal("Alt + Q", s.Slots[0].ToString());
            Assert.True(s.Slots[1].IsEmpty && s.Slots[5].IsEmpty);
            Assert.Equal(12, s.Skills.Length);
            Assert.True(s.Skills[0].IsEmpty);
            Assert.True(s.CameraKey.IsEmpty);
        }

        [Fact]
        public void SameAsNeedsKeyAndModifiers()
        {
            var altQ = new KeyBinding { Vk = 'Q', Alt = true };
            Assert.True(altQ.SameAs(altQ.Clone()));
            Assert.False(altQ.SameAs(new KeyBinding { Vk = 'Q' }));
            Assert.False(altQ.SameAs(new KeyBinding { Vk = 'Q', Alt = true, Shift = true }));
            // Two empty bindings are never the same, so an empty binding matches nothing.
            Assert.False(new KeyBinding().SameAs(new KeyBinding()));
        }

        [Theory]
        [InlineData('Q', false, true)]
        [InlineData('7', false, true)]
        [InlineData('Q', true, false)]
        [InlineData(0x70, false, false)]
        [InlineData(0, false, false)]
        public void SkillKeyIsLetterOrDigitAlone(int vk, bool shift, bool valid)
        {
            // A lone letter or digit is valid. Adding Shift makes it invalid, and a
            // non-alphanumeric code or zero always fails.
            Assert.Equal(valid, HotkeySettings.IsValidSkillKey(new KeyBinding { Vk = vk, Shift = shift }));
        }

        [Fact]
        public void ToStringForms()
        {
            Assert.Equal("Ctrl + F5", new KeyBinding { Vk = 0x74, Ctrl = true }.ToString());
            Assert.Equal("Num 1", new KeyBinding { Vk = 0x61 }.ToString());
            Assert.Equal("F8", new KeyBinding { Vk = 0x77 }.ToString());
            Assert.Equal("Alt + Space", new KeyBinding { Vk = 0x20, Alt = true }.ToString());
            // SlotTargetNames must equal the display names of these six codes in this order. The
            // first and last codes are the ones slots 1 and 6 send by default in the engine tests.
            Assert.Equal(HotkeySettings.SlotTargetNames, new[] { 0x67, 0x68, 0x64, 0x65, 0x61, 0x62 }.Select(v => new KeyBinding { Vk = v }.ToString()).ToArray());
        }
    }
}
