/*
 * Builds the Warcraft III custom hotkey file from up to twelve assigned skill keys laid out on a
 * 4x3 command grid. Apply drives the whole process: it turns the bindings into a grid of key
 * letters, reads base button positions from the game archives through LoadBase and ParseFunc, and
 * overlays each chosen map through LoadMap, which also decodes the map's binary ability data.
 * Build then writes one section for each id whose button cell holds a key. Before the write, the
 * player's own file is copied to a backup once. Remove later deletes only a file that starts with
 * Marker and moves that backup back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Zallanor.Hotkey
{
    // Tạo CustomKeys.txt cho Warcraft III từ phím kỹ năng người chơi đã gán.
    // Vị trí của lệnh được lấy từ chính dữ liệu của game và từ các map người chơi đã chọn.
    public static class CustomKeysBuilder
    {
        /// <summary>
        /// One decoded field modification from map ability data. Only integer values are kept,
        /// since every button position field is an integer.
        /// </summary>
        private sealed class ObjMod
        {
            /// <summary>
            /// Four-character field id, matched against the position field codes in ApplyW3a.
            /// </summary>
            public string Field;
            public int IntValue;
            /// <summary>
            /// False for float and string modifications, whose values are read past and dropped.
            /// </summary>
            public bool IsInt;
        }

        /// <summary>
        /// Written as the very first line of every generated file. IsOurs tests only whether the
        /// first line starts with it, which is how Remove and BackupUserFile tell generated files
        /// from the player's own.
        /// </summary>
        public const string Marker = "// FendaFen CustomKeys";
        /// <summary>
        /// The player's own file is kept under this name in the game folder, next to
        /// CustomKeys.txt.
        /// </summary>
        public const string BackupName = "CustomKeys.truoc-FendaFen.txt";

        // Các file .txt chứa vị trí nút của lệnh và kỹ năng.
        public static readonly string[] FuncFiles = new string[] {
            @"Units\CommandFunc.txt", @"Units\CommonAbilityFunc.txt", @"Units\HumanAbilityFunc.txt",
            @"Units\OrcAbilityFunc.txt", @"Units\UndeadAbilityFunc.txt", @"Units\NightElfAbilityFunc.txt",
            @"Units\NeutralAbilityFunc.txt", @"Units\ItemAbilityFunc.txt", @"Units\CampaignAbilityFunc.txt",
            @"Units\CommandStrings.txt", @"Units\CommonAbilityStrings.txt", @"Units\HumanAbilityStrings.txt",
            @"Units\OrcAbilityStrings.txt", @"Units\UndeadAbilityStrings.txt", @"Units\NightElfAbilityStrings.txt",
            @"Units\NeutralAbilityStrings.txt", @"Units\ItemAbilityStrings.txt", @"Units\CampaignAbilityStrings.txt",
        };

        // Đọc vị trí nút gốc từ các MPQ của game.
        public static Dictionary<string, ButtonInfo> LoadBase(string war3Folder, List<string> problems)
        {
            // Ids are matched case-insensitively, so sections that differ only in letter case
            // share one entry.
            var table = new Dictionary<string, ButtonInfo>(StringComparer.OrdinalIgnoreCase);
            var mpqs = new List<MpqArchive>();
            try
            {
                // Archives are tried in this order, and for each text file only the first archive
                // that holds it is parsed.
                foreach (var name in new[] { "War3Patch.mpq", "War3x.mpq", "war3.mpq" })
                {
                    var p = Path.Combine(war3Folder, name);
                    if (!File.Exists(p)) continue;
                    // An archive that fails to open is reported and skipped; the others are still
                    // read.
                    try { mpqs.Add(new MpqArchive(p)); }
                    catch (Exception ex) { problems.Add("Không mở được " + name + ": " + ex.Message); }
                }
                foreach (var f in FuncFiles)
                {
                    foreach (var mpq in mpqs)
                    {
                        var t = mpq.ReadText(f);
                        if (t == null) continue;
                        // All files feed one table. An id seen in several files keeps one entry,
                        // and a later position line overwrites an earlier one.
                        ParseFunc(t, table, false);
                        break; // file này đã được tìm thấy trong MPQ ưu tiên cao hơn
                    }
                }
            }
            finally { foreach (var m in mpqs) m.Dispose(); }
            // Missing archives are not reported on their own; only an empty result is, and the
            // empty table is still returned.
            if (table.Count == 0) problems.Add("Không đọc được dữ liệu gốc của Warcraft III (war3.mpq / War3x.mpq).");
            return table;
        }

        // Đọc [Mã] Buttonpos/Researchbuttonpos/Unbuttonpos từ chuỗi .txt của game.
        public static void ParseFunc(string text, Dictionary<string, ButtonInfo> table, bool fromMap)
        {
            // The section currently being filled. While it is null, position lines are ignored
            // until the next valid header.
            ButtonInfo cur = null;
            // Splitting on newline and then trimming also strips the trailing carriage return from
            // CRLF text.
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("//")) continue;
                if (line[0] == '[')
                {
                    int e = line.IndexOf(']');
                    // For "[]" or a header with no closing bracket the id is null, so the lines
                    // after it are dropped rather than attached to the previous section.
                    string id = e > 1 ? line.Substring(1, e - 1).Trim() : null;
                    if (string.IsNullOrEmpty(id)) { cur = null; continue; }
                    ButtonInfo b;
                    // An existing entry is reused, so a map overwrites only the position keys it
                    // states and keeps the rest from the base data.
                    if (!table.TryGetValue(id, out b)) { b = new ButtonInfo(); table[id] = b; }
                    // Any id a map mentions is flagged, even one it only repeats. Apply copies
                    // only flagged entries into the final table.
                    if (fromMap) b.FromMap = true;
                    cur = b;
                    continue;
                }
                if (cur == null) continue;
                int eq = line.IndexOf('=');
                // Lines with no "=" or starting with it carry no key and are skipped.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                int x, y;
                // A value that is not two integers leaves the current positions unchanged.
                if (!ParsePos(line.Substring(eq + 1).Trim(), out x, out y)) continue;
                if (key.Equals("Buttonpos", StringComparison.OrdinalIgnoreCase)) { cur.X = x; cur.Y = y; }
                else if (key.Equals("Researchbuttonpos", StringComparison.OrdinalIgnoreCase)) { cur.RX = x; cur.RY = y; }
                else if (key.Equals("Unbuttonpos", StringComparison.OrdinalIgnoreCase)) { cur.UX = x; cur.UY = y; }
            }
        }

        static bool ParsePos(string val, out int x, out int y)
        {
            // -1 is what the outputs hold if the value has fewer than two parts.
            x = y = -1;
            var p = val.Split(',');
            if (p.Length < 2) return false;
            // Takes the first two comma-separated parts with quotes removed. "2,1" gives x=2, y=1,
            // "2" alone returns false, and any extra parts are ignored.
            return int.TryParse(p[0].Trim().Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                && int.TryParse(p[1].Trim().Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out y);
        }

        // Đưa thêm [Mã] của map vào table: các file .txt của map trước, sau đó đến war3map.w3a.
        public static int LoadMap(string mapPath, Dictionary<string, ButtonInfo> table, List<string> problems)
        {
            // Counts only ids that were not in the table before; existing ids that are
            // repositioned do not count.
            int added = 0;
            MpqArchive map;
            try { map = new MpqArchive(mapPath); }
            catch (Exception ex) { problems.Add(Path.GetFileName(mapPath) + ": không mở được map (" + ex.Message + ")."); return 0; }
            using (map)
            {
                foreach (var f in FuncFiles)
                {
                    var t = map.ReadText(f);
                    if (t == null) continue;
                    int before = table.Count;
                    ParseFunc(t, table, true);
                    // The table only grows inside ParseFunc, so the difference is the number of
                    // new ids. Math.Max keeps it from going negative.
                    added += Math.Max(0, table.Count - before);
                }
                // The binary ability data is applied after the text files, so its positions win
                // for the same id.
                var w3a = map.ReadFile("war3map.w3a");
                if (w3a != null)
                {
                    try { added += ApplyW3a(w3a, table); }
                    catch (Exception ex) { problems.Add(Path.GetFileName(mapPath) + ": lỗi đọc dữ liệu kỹ năng (" + ex.Message + ")."); }
                }
                else if (added == 0 && map.Contains("war3map.w3a"))
                    problems.Add(Path.GetFileName(mapPath) + ": không giải nén được dữ liệu kỹ năng (map dùng kiểu nén chưa hỗ trợ).");
            }
            return added;
        }

        // Đọc dữ liệu kỹ năng của map (war3map.w3a); chỉ lấy các trường vị trí nút.
        static int ApplyW3a(byte[] data, Dictionary<string, ButtonInfo> table)
        {
            int added = 0;
            using (var br = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                // Version 3 and later store modifications per level; earlier versions store one
                // flat list per object.
                int version = br.ReadInt32();
                // Two blocks follow: changes to existing objects, then new objects. Data that ends
                // after the first block simply stops here.
                for (int block = 0; block < 2; block++)
                {
                    if (br.BaseStream.Position + 4 > br.BaseStream.Length) break;
                    int n = br.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        string oldId = ReadId(br);
                        string newId = ReadId(br);
                        var mods = new List<ObjMod>();
                        if (version >= 3)
                        {
                            int lv = br.ReadInt32();
                            // The integer before each level's list is read and discarded. All
                            // levels go into one list, so for a repeated position field the last
                            // level's value is applied.
                            for (int l = 0; l < lv; l++) { br.ReadInt32(); ReadMods(br, mods); }
                        }
                        else ReadMods(br, mods);

                        // An all-zero new id means the record changes an existing object, so the
                        // old id is used as the key.
                        string key = IsNullId(newId) ? oldId : newId;
                        ButtonInfo info;
                        if (!table.TryGetValue(key, out info))
                        {
                            ButtonInfo src;
                            // A new object starts as a copy of the object it is based on and keeps
                            // that object's positions unless its own fields replace them. For
                            // example, a new id based on an entry with Buttonpos 0,2 and no
                            // position fields of its own ends up at 0,2.
                            info = table.TryGetValue(oldId, out src) ? src.Clone() : new ButtonInfo();
                            table[key] = info;
                            added++;
                        }
                        info.FromMap = true; // mọi bản ghi map đều được game tải thêm
                        foreach (var m in mods)
                        {
                            // Float and string fields carry no positions.
                            if (!m.IsInt) continue;
                            switch (m.Field)
                            {
                                case "abpx": info.X = m.IntValue; break;
                                case "abpy": info.Y = m.IntValue; break;
                                case "arpx": info.RX = m.IntValue; break;
                                case "arpy": info.RY = m.IntValue; break;
                                case "aubx": info.UX = m.IntValue; break;
                                case "auby": info.UY = m.IntValue; break;
                            }
                        }
                    }
                }
            }
            return added;
        }

        // Đọc danh sách trường sửa đổi của một đối tượng.
        static void ReadMods(BinaryReader br, List<ObjMod> mods)
        {
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string field = ReadId(br);
                int type = br.ReadInt32();
                // Two integers are skipped here; their values are not used.
                br.ReadInt32();
                br.ReadInt32();
                var om = new ObjMod { Field = field };
                switch (type)
                {
                    case 0: om.IntValue = br.ReadInt32(); om.IsInt = true; break;
                    // Type 1 and 2 values are four-byte floats, read only to move past them.
                    case 1: case 2: br.ReadSingle(); break;
                    case 3: ReadCString(br); break;
                    // An unknown type leaves the value's size unknown, so reading cannot go on.
                    // The exception is caught in LoadMap and reported against that map.
                    default: throw new InvalidDataException("kiểu dữ liệu lạ " + type);
                }
                // Each modification ends with one more integer, which is skipped.
                br.ReadInt32();
                mods.Add(om);
            }
        }

        static string ReadId(BinaryReader br)
        {
            var b = br.ReadBytes(4);
            // A partial read throws, so truncated data stops parsing instead of producing a short
            // id.
            if (b.Length < 4) throw new EndOfStreamException();
            return Encoding.ASCII.GetString(b);
        }
        static bool IsNullId(string id)
        {
            // Four NUL characters count as no id.
            return string.IsNullOrEmpty(id) || id.All(c => c == '\0');
        }
        static void ReadCString(BinaryReader br)
        {
            // Skips to just past the terminating zero byte, or to the end of the data if there is
            // none.
            while (br.BaseStream.Position < br.BaseStream.Length && br.ReadByte() != 0) { }
        }

        // Phím gán cho ô (x, y) trong lưới 4x3.
        static string KeyAt(string[] grid, int x, int y)
        {
            // Positions that ButtonInfo.InGrid rejects give no key.
            if (!ButtonInfo.InGrid(x, y)) return null;
            // The grid is row-major: cell x=2, y=1 is index 1*4+2 = 6, the seventh binding. A null
            // entry means that slot has no usable key.
            return grid[y * 4 + x];
        }

        // Chỉ nhận phím đơn là chữ cái hoặc chữ số, bỏ qua tổ hợp phím.
        public static string KeyText(KeyBinding b)
        {
            // Modified keys and empty bindings return null, which leaves that grid cell without a
            // key.
            if (b == null || b.IsEmpty || b.Alt || b.Ctrl || b.Shift) return null;
            // These virtual-key codes equal the ASCII codes of A–Z and 0–9, so the cast gives the
            // character directly: 0x51 gives "Q" and 0x37 gives "7".
            if ((b.Vk >= 0x41 && b.Vk <= 0x5A) || (b.Vk >= 0x30 && b.Vk <= 0x39)) return ((char)b.Vk).ToString();
            return null; // phím khác không ghi được vào Hotkey=
        }

        public static string Build(Dictionary<string, ButtonInfo> table, string[] grid, IEnumerable<string> mapNames, out int entries)
        {
            var sb = new StringBuilder();
            // This must stay the first line, because IsOurs checks only this line.
            sb.AppendLine(Marker);
            sb.AppendLine("// File nay do zallanor tao tu dong tu trang Phim tat. Hay doi phim trong zallanor, dung sua tay o day.");
            sb.AppendLine("// Tao luc " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            var names = mapNames.ToList();
            // Map names are folded to ASCII before they go into the header comment.
            if (names.Count > 0) sb.AppendLine("// Map: " + Ascii(string.Join(", ", names)));
            sb.AppendLine();
            entries = 0;
            // Ordinal ordering by id makes the output identical for the same table and keys.
            foreach (var kv in table.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                var b = kv.Value;
                string key = KeyAt(grid, b.X, b.Y);
                if (key == null) continue; // ô không có phím hoặc nằm ngoài lưới
                // The unlearn key follows Unbuttonpos when that cell has a key and falls back to
                // the main key otherwise. For example, Buttonpos 0,0 with key Q and Unbuttonpos
                // 3,2 with no key writes Unhotkey=Q.
                string unKey = ButtonInfo.InGrid(b.UX, b.UY) ? (KeyAt(grid, b.UX, b.UY) ?? key) : key;
                sb.Append('[').Append(kv.Key).AppendLine("]");
                sb.Append("Hotkey=").AppendLine(key);
                // Ids starting with "Cmd" get only Hotkey. Every other id also gets
                // Researchhotkey, the key of the Researchbuttonpos cell or else the main key, and
                // Unhotkey.
                if (!kv.Key.StartsWith("Cmd", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("Researchhotkey=").AppendLine(KeyAt(grid, b.RX, b.RY) ?? key);
                    sb.Append("Unhotkey=").AppendLine(unKey);
                }
                sb.AppendLine();
                // Counts only sections actually written; Apply reports this number.
                entries++;
            }
            return sb.ToString();
        }

        // Bỏ dấu để tên map chỉ còn ký tự ASCII.
        static string Ascii(string s)
        {
            var t = new StringBuilder();
            // FormD splits accented letters into a base letter plus combining marks, and the marks
            // are then dropped. đ and Đ do not decompose, so they are mapped by hand, and anything
            // still above 127 becomes '?'. "Đấu" becomes "Dau".
            string d = s.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < d.Length; i++)
            {
                char c = d[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                char m = (c == 'đ') ? 'd' : (c == 'Đ') ? 'D' : c;
                t.Append(m < 128 ? m : '?');
            }
            return t.ToString();
        }

        // Thao tác tổng: tạo CustomKeys.txt từ bàn phím hiện tại của Phím tắt.
        public static CustomKeysResult Apply(string war3Folder, IEnumerable<string> mapPaths, IList<KeyBinding> skills)
        {
            var result = new CustomKeysResult();
            try
            {
                if (string.IsNullOrEmpty(war3Folder) || !Directory.Exists(war3Folder))
                { result.Message = "Chưa chọn đường dẫn Warcraft III."; return result; }

                var grid = new string[12];
                // Only the first twelve bindings fill the grid; missing or unusable ones stay
                // null.
                for (int i = 0; i < 12 && i < skills.Count; i++) grid[i] = KeyText(skills[i]);
                // With no usable key, the generated file is removed so the game's defaults return.
                // This counts as success.
                if (grid.All(g => g == null))
                {
                    Remove(war3Folder);
                    result.Ok = true;
                    result.Message = "Chưa gán phím kỹ năng nào: dùng phím gốc của game.";
                    return result;
                }

                var table = LoadBase(war3Folder, result.Problems);
                // Starts from the base entries. Map entries later replace values in this table
                // without touching the base table.
                var full = new Dictionary<string, ButtonInfo>(table, StringComparer.OrdinalIgnoreCase);
                var mapNames = new List<string>();
                // Records which map last set each id, so that a later map changing the same id can
                // be counted as a conflict.
                var origin = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var chosen = (mapPaths ?? Enumerable.Empty<string>()).ToList();
                chosen.Reverse(); // map đứng đầu danh sách được xử lý sau cùng nên thắng
                foreach (var path in chosen)
                {
                    if (!File.Exists(path)) { result.Problems.Add(Path.GetFileName(path) + ": không còn trong máy."); continue; }
                    // Each map is parsed into its own copy of the base data with cloned values.
                    // One map's additions never leak into another's, and the base entries stay as
                    // loaded.
                    var copy = new Dictionary<string, ButtonInfo>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in table) copy[kv.Key] = kv.Value.Clone();
                    result.MapAbilities += LoadMap(path, copy, result.Problems);
                    result.MapsRead++;
                    string map = Path.GetFileNameWithoutExtension(path);
                    // Inserting at the front undoes the reversal, so the header lists maps in the
                    // order they were given.
                    mapNames.Insert(0, map);
                    foreach (var kv in copy)
                    {
                        // Only entries the map named are taken; untouched base entries stay as
                        // they are in full.
                        if (!kv.Value.FromMap) continue;
                        ButtonInfo old; string src;
                        // A conflict is counted only when an earlier map already set this id and
                        // its Buttonpos cell differs. Matching positions and base-only ids are not
                        // counted.
                        if (origin.TryGetValue(kv.Key, out src) && full.TryGetValue(kv.Key, out old))
                            if (old.X != kv.Value.X || old.Y != kv.Value.Y) result.Conflicts++;
                        full[kv.Key] = kv.Value; // map trong trận được game ghi đè lên
                        origin[kv.Key] = map;
                    }
                }
                if (full.Count == 0)
                { result.Message = "Không đọc được dữ liệu kỹ năng nên chưa tạo CustomKeys.txt."; return result; }

                int entries;
                string content = Build(full, grid, mapNames, out entries);
                string outFile = Path.Combine(war3Folder, "CustomKeys.txt");
                // The backup must happen before the write, since the write replaces the player's
                // file.
                BackupUserFile(war3Folder);
                // Written without a byte-order mark, so the file begins exactly with Marker and
                // IsOurs recognises it later.
                File.WriteAllText(outFile, content, new UTF8Encoding(false));
                EnableCustomKeys();

                result.Ok = true;
                result.Entries = entries;
                result.FilePath = outFile;
                result.GameRunning = IsGameRunning();
                // The entry count is formatted with vi-VN digit grouping.
                result.Message = "Đã tạo CustomKeys.txt: " + entries.ToString("N0", CultureInfo.GetCultureInfo("vi-VN")) +
                    " kỹ năng/lệnh" + (result.MapsRead > 0 ? " từ " + result.MapsRead + " map" : " (chỉ dữ liệu gốc, chưa chọn map)") + "." +
                    (result.GameRunning ? " Warcraft III đang mở: thoát game và mở lại để nhận phím mới." : "");
            }
            catch (Exception ex) { result.Message = "Không tạo được CustomKeys.txt: " + ex.Message; }
            // Any exception leaves Ok false with the error text; problems collected up to that
            // point stay in the result.
            return result;
        }

        // Lần đầu giữ bản người dùng tự viết (nếu có) để có thể khôi phục.
        static void BackupUserFile(string war3Folder)
        {
            string outFile = Path.Combine(war3Folder, "CustomKeys.txt");
            string backup = Path.Combine(war3Folder, BackupName);
            // Copies only when a player file exists, no backup exists yet and the file was not
            // generated here. The first player file is therefore kept and never overwritten by
            // later runs.
            if (!File.Exists(outFile) || File.Exists(backup) || IsOurs(outFile)) return;
            File.Copy(outFile, backup);
        }
        public static bool IsOurs(string file)
        {
            // A file that cannot be read counts as not generated, so Remove leaves it in place.
            try { using (var sr = new StreamReader(file)) { var line = sr.ReadLine() ?? ""; return line.StartsWith(Marker); } }
            catch { return false; }
        }

        // Xoá file do mình tạo và trả lại bản của người dùng.
        public static void Remove(string war3Folder)
        {
            // Errors are swallowed, so a locked or missing file leaves things unchanged without
            // failing the caller.
            try
            {
                if (string.IsNullOrEmpty(war3Folder)) return;
                string outFile = Path.Combine(war3Folder, "CustomKeys.txt");
                string backup = Path.Combine(war3Folder, BackupName);
                // A file without the marker belongs to the player and is never deleted.
                if (File.Exists(outFile) && IsOurs(outFile))
                {
                    File.Delete(outFile);
                    // The move uses up the backup, so the next Apply can take a fresh one.
                    if (File.Exists(backup)) File.Move(backup, outFile);
                }
            }
            catch { }
        }

        private const string RegPath = "Software\\Blizzard Entertainment\\Warcraft III\\Gameplay";
        public static void EnableCustomKeys()
        {
            try
            {
                // CreateSubKey opens the key under the current user, creating it if it is missing;
                // any registry error is swallowed.
                using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (k == null) return;
                    // Stores a DWORD of 1 under "customkeys", the setting that turns custom keys
                    // on.
                    k.SetValue("customkeys", 1, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        public static bool IsGameRunning()
        {
            try
            {
                // Several process names are checked; any match means the game is open.
                foreach (var n in new[] { "war3", "Warcraft III", "Frozen Throne" })
                {
                    var ps = Process.GetProcessesByName(n);
                    bool any = ps.Length > 0;
                    // Process objects hold handles, so each one is disposed, even after a match.
                    foreach (var p in ps) p.Dispose();
                    if (any) return true;
                }
            }
            catch { }
            // Errors while querying processes are treated as the game not running.
            return false;
        }

        // Map trong thư mục Maps của game, mới sửa gần đây đứng trước.
        public static List<string> FindMaps(string war3Folder)
        {
            var result = new List<string>();
            try
            {
                string dir = Path.Combine(war3Folder, "Maps");
                if (!Directory.Exists(dir)) return result;
                // Searches subfolders too and collects both map extensions.
                result.AddRange(Directory.GetFiles(dir, "*.w3x", SearchOption.AllDirectories));
                result.AddRange(Directory.GetFiles(dir, "*.w3m", SearchOption.AllDirectories));
                // Newest write time first: comparing b to a reverses the usual order.
                result.Sort((a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
            }
            catch { }
            // On an error, the list holds whatever was gathered before it.
            return result;
        }

        // Đoán map Dota theo tên file.
        public static bool LooksLikeDotaMap(string path)
        {
            // The name is lowercased, so the substring test ignores case, and a match anywhere in
            // the name counts.
            string n = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            return n.Contains("dota") || n.Contains("lod") || n.Contains("imba");
        }
    }
}
