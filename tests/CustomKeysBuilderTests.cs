/*
 * Tests CustomKeysBuilder and MpqArchive against archives built with MpqWriter inside a fresh
 * temporary folder. MakeGame writes a game archive with two command sections and two abilities,
 * one of them zlib-packed with a BOM. MakeMap wraps the W3a table in an encrypted map archive with
 * a chosen compression byte. The tests run Apply with the GridSkills layout and check the result
 * counts, the CustomKeys.txt text, the backup and restore of a player's own file, and loose name
 * lookup.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using Zallanor.Hotkey;

namespace Zallanor.Tests
{
    public class CustomKeysBuilderTests : IDisposable
    {
        /// <summary>
        /// Holds a new GUID per instance; xUnit creates an instance per test and calls Dispose
        /// after it, so tests never share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "zallanor-ck-" + Guid.NewGuid().ToString("N"));

        public CustomKeysBuilderTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static byte[] Utf8(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        // war3.mpq: lệnh để nguyên, kỹ năng nén zlib và có BOM.
        void MakeGame()
        {
            new MpqWriter()
                .Add(@"Units\CommandFunc.txt", Utf8("[CmdMove]\r\nButtonpos=0,0\r\n[CmdStop]\r\nButtonpos=1,0\r\n"))
                .Add(@"Units\HumanAbilityFunc.txt", Utf8("\uFEFF[AHbz]\nButtonpos=0,2\nResearchbuttonpos=0,0\n" +
                    "[AHwe]\nButtonpos=1,2\nUnbuttonpos=3,2\n// " + new string('-', 600) + "\n"), zlib: true)
                .Save(Path.Combine(dir, "war3.mpq"));
        }

        // war3map.w3a bản 2: AHwe dời sang ô 2,1; A000 mới dựa trên AHbz, không có trường vị trí.
        static byte[] W3a()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            Action<string> id = s => w.Write(Encoding.ASCII.GetBytes(s));
            // Each modification is written as field id, type, two zero ints, then the value (int
            // for type 0, float for 1, otherwise a UTF-8 string with a zero terminator) and a
            // trailing zero int.
            Action<string, int, object> mod = (f, type, v) =>
            {
                id(f); w.Write(type); w.Write(0); w.Write(0);
                if (v is int) w.Write((int)v); else if (v is float) w.Write((float)v);
                else { w.Write(Encoding.UTF8.GetBytes((string)v)); w.Write((byte)0); }
                w.Write(0);
            };
            // Version 2, then the original-object table: one object, AHwe with a zero new id and
            // four modifications, setting abpx to 2 and abpy to 1.
            w.Write(2);
            w.Write(1); id("AHwe"); id("\0\0\0\0"); w.Write(4);
            mod("anam", 3, new string('x', 700)); mod("abpx", 0, 2); mod("acdn", 1, 1.5f); mod("abpy", 0, 1);
            // Custom table: one new object A000 based on AHbz that changes only its name, so it
            // keeps the base ability's positions.
            w.Write(1); id("AHbz"); id("A000"); w.Write(1); mod("anam", 3, "Bao");
            return ms.ToArray();
        }

        string MakeMap(string name, byte method)
        {
            string p = Path.Combine(dir, name);
            // Method 0 stores the table zlib-packed; any other byte is written as the compression
            // method, which the bzip2 test uses.
            new MpqWriter().Add("war3map.w3a", W3a(), zlib: method == 0, encrypt: true, method: method).Save(p, true);
            return p;
        }

        [Fact]
        public void Apply_WritesKeysFromGameDataAndMap()
        {
            MakeGame();
            var r = CustomKeysBuilder.Apply(dir, new[] { MakeMap("test.w3x", 0) }, HotkeySettings.GridSkills());
            Assert.True(r.Ok, r.Message);
            Assert.Empty(r.Problems);
            // Five sections: CmdMove, CmdStop, AHbz, AHwe and A000; MapAbilities counts only the
            // new A000.
            Assert.Equal(5, r.Entries);
            Assert.Equal(1, r.MapAbilities);
            Assert.Equal(1, r.MapsRead);
            string text = File.ReadAllText(Path.Combine(dir, "CustomKeys.txt")).Replace("\r\n", "\n");
            Assert.StartsWith(CustomKeysBuilder.Marker, text);
            // The expected letters follow the grid: position 0,0 is Q, 1,0 is W, 0,2 is Z and 3,2
            // is V, and the map's 2,1 for AHwe gives D.
            Assert.Contains("[CmdMove]\nHotkey=Q\n\n", text);
            Assert.Contains("[CmdStop]\nHotkey=W\n\n", text);
            Assert.Contains("[AHbz]\nHotkey=Z\nResearchhotkey=Q\nUnhotkey=Z\n", text);
            Assert.Contains("[A000]\nHotkey=Z\nResearchhotkey=Q\nUnhotkey=Z\n", text);
            Assert.Contains("[AHwe]\nHotkey=D\nResearchhotkey=D\nUnhotkey=V\n", text);
        }

        [Fact]
        public void Apply_BacksUpPlayerFile_RemoveRestoresIt()
        {
            MakeGame();
            string file = Path.Combine(dir, "CustomKeys.txt"), backup = Path.Combine(dir, CustomKeysBuilder.BackupName);
            File.WriteAllText(file, "[AHbz]\nHotkey=B\n");
            // A null map list still builds keys from the game archive alone.
            Assert.True(CustomKeysBuilder.Apply(dir, null, HotkeySettings.GridSkills()).Ok);
            Assert.Equal("[AHbz]\nHotkey=B\n", File.ReadAllText(backup));
            Assert.True(CustomKeysBuilder.IsOurs(file));
            CustomKeysBuilder.Remove(dir);
            Assert.Equal("[AHbz]\nHotkey=B\n", File.ReadAllText(file));
            Assert.False(File.Exists(backup));
        }

        // Byte nén 0x10 (bzip2): kiểu nén chưa hỗ trợ.
        [Fact]
        public void Apply_MapPackedAnotherWay_IsReported()
        {
            MakeGame();
            var r = CustomKeysBuilder.Apply(dir, new[] { MakeMap("other.w3x", 0x10) }, HotkeySettings.GridSkills());
            Assert.True(r.Ok, r.Message);
            Assert.Equal(0, r.MapAbilities);
            Assert.Contains(r.Problems, p => p.StartsWith("other.w3x: không giải nén được dữ liệu kỹ năng"));
            // Without the map's A000 only the four game sections are written, and the unreadable
            // map is listed as a problem instead of failing Apply.
            Assert.Equal(4, r.Entries);
        }

        [Fact]
        public void Apply_FolderWithoutArchives_WritesNothing()
        {
            var r = CustomKeysBuilder.Apply(dir, null, HotkeySettings.GridSkills());
            Assert.False(r.Ok);
            Assert.Equal("Không đọc được dữ liệu kỹ năng nên chưa tạo CustomKeys.txt.", r.Message);
            Assert.Contains(r.Problems, p => p.StartsWith("Không đọc được dữ liệu gốc"));
            Assert.False(File.Exists(Path.Combine(dir, "CustomKeys.txt")));
        }

        [Fact]
        public void MpqArchive_FindsNamesLooselyAndRejectsOtherFiles()
        {
            MakeGame();
            using (var mpq = new MpqArchive(Path.Combine(dir, "war3.mpq")))
            {
                // Lookups ignore case and accept forward slashes in place of backslashes.
                Assert.StartsWith("[CmdMove]", mpq.ReadText("units/COMMANDFUNC.txt"));
                Assert.True(mpq.Contains(@"UNITS\humanabilityfunc.TXT"));
                Assert.False(mpq.Contains(@"Units\OrcAbilityFunc.txt"));
                Assert.Null(mpq.ReadFile(@"Units\OrcAbilityFunc.txt"));
            }
            string bad = Path.Combine(dir, "bad.w3x");
            // 2048 zero bytes hold no archive header, so the constructor throws instead of
            // returning an empty archive.
            File.WriteAllBytes(bad, new byte[2048]);
            Assert.Throws<InvalidDataException>(() => new MpqArchive(bad));
        }
    }
}
