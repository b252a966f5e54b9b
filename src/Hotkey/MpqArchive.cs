using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Zallanor.Hotkey
{
    // Đọc file trong MPQ của Warcraft III (war3.mpq, War3x.mpq, War3Patch.mpq) và trong map .w3x/.w3m.
    // Chỉ đọc được dữ liệu để nguyên hoặc nén zlib; kiểu nén khác cho ReadFile = null.
    public sealed class MpqArchive : IDisposable
    {
        internal const uint FlagImplode = 0x00000100, FlagCompress = 0x00000200, FlagEncrypted = 0x00010000,
            FlagFixKey = 0x00020000, FlagSingleUnit = 0x01000000, FlagExists = 0x80000000;
        internal static readonly uint[] Crypt = BuildCrypt();

        readonly FileStream _fs;
        readonly long _start; // vị trí header MPQ trong file
        readonly int _sectorSize;
        readonly uint[] _hashes, _blocks; // mỗi mục 4 số uint

        public MpqArchive(string path)
        {
            _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // Map có header HM3W riêng, header MPQ nằm ở một mốc 512 byte phía sau.
                _start = -1;
                for (long p = 0; p + 32 <= _fs.Length; p += 512)
                    if (BitConverter.ToUInt32(ReadAt(p, 4), 0) == 0x1A51504D) { _start = p; break; }
                if (_start < 0) throw new InvalidDataException("không phải file MPQ");
                byte[] h = ReadAt(_start, 32);
                _sectorSize = 512 << BitConverter.ToUInt16(h, 14);
                _hashes = ReadTable(BitConverter.ToUInt32(h, 16), BitConverter.ToUInt32(h, 24), "(hash table)");
                _blocks = ReadTable(BitConverter.ToUInt32(h, 20), BitConverter.ToUInt32(h, 28), "(block table)");
            }
            catch { _fs.Dispose(); throw; }
        }

        public bool Contains(string name)
        {
            return Find(name) >= 0;
        }

        public string ReadText(string name)
        {
            var b = ReadFile(name);
            if (b == null) return null;
            int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(b, skip, b.Length - skip);
        }

        // Nội dung file, hoặc null khi không có hay không giải nén được.
        public byte[] ReadFile(string name)
        {
            int b = Find(name);
            if (b < 0) return null;
            uint pos = _blocks[b * 4], packed = _blocks[b * 4 + 1], size = _blocks[b * 4 + 2], flags = _blocks[b * 4 + 3];
            try
            {
                byte[] raw = ReadAt(_start + pos, (int)packed);
                bool enc = (flags & FlagEncrypted) != 0;
                uint key = 0;
                if (enc)
                {
                    string s = name.Replace('/', '\\');
                    key = HashString(s.Substring(s.LastIndexOf('\\') + 1), 0x300);
                    if ((flags & FlagFixKey) != 0) key = (key + pos) ^ size;
                }
                if ((flags & FlagSingleUnit) != 0)
                {
                    if (enc) Decrypt(raw, 0, raw.Length, key);
                    return Unpack(raw, 0, raw.Length, (int)size, flags);
                }
                int n = (int)((size + _sectorSize - 1) / _sectorSize);
                var offs = new uint[n + 1];
                // File nén có bảng vị trí sector (n+1 số) ở đầu; file để nguyên thì các sector nối liền.
                if ((flags & (FlagCompress | FlagImplode)) != 0)
                {
                    if (enc) Decrypt(raw, 0, (n + 1) * 4, key - 1);
                    Buffer.BlockCopy(raw, 0, offs, 0, (n + 1) * 4);
                }
                else for (int i = 0; i <= n; i++) offs[i] = (uint)Math.Min((long)i * _sectorSize, size);
                var res = new byte[size];
                for (int i = 0; i < n; i++)
                {
                    int full = (int)Math.Min(_sectorSize, size - (long)i * _sectorSize);
                    int off = (int)offs[i], len = (int)(offs[i + 1] - offs[i]);
                    if (enc) Decrypt(raw, off, len, key + (uint)i);
                    var part = Unpack(raw, off, len, full, flags);
                    if (part == null) return null;
                    Buffer.BlockCopy(part, 0, res, i * _sectorSize, full);
                }
                return res;
            }
            catch (Exception ex) { HotkeyLog.Write("Mpq", "Khong doc duoc " + name + " trong " + _fs.Name, ex); return null; }
        }

        public void Dispose()
        {
            _fs.Dispose();
        }

        // Một sector: để nguyên khi đủ kích thước, nén zlib (byte 0x02), còn lại là kiểu nén chưa hỗ trợ.
        static byte[] Unpack(byte[] src, int off, int len, int full, uint flags)
        {
            var dst = new byte[full];
            if (len >= full) { Buffer.BlockCopy(src, off, dst, 0, full); return dst; }
            if ((flags & FlagCompress) == 0 || len < 3 || src[off] != 2) return null;
            // Bỏ byte kiểu nén và 2 byte header zlib; không kiểm Adler-32.
            using (var z = new DeflateStream(new MemoryStream(src, off + 3, len - 3), CompressionMode.Decompress))
            {
                int got = 0, r;
                while (got < full && (r = z.Read(dst, got, full - got)) > 0) got += r;
                if (got < full) throw new InvalidDataException("thieu du lieu sau khi giai nen");
            }
            return dst;
        }

        // Chỉ số mục trong bảng block, -1 khi không có. Tên không phân biệt hoa thường và chiều gạch chéo.
        int Find(string name)
        {
            name = name.Replace('/', '\\');
            uint n = (uint)_hashes.Length / 4;
            if (n == 0) return -1;
            uint a = HashString(name, 0x100), b = HashString(name, 0x200);
            for (uint k = 0, i = HashString(name, 0) & (n - 1); k < n; k++, i = (i + 1) & (n - 1))
            {
                uint block = _hashes[i * 4 + 3];
                if (block == 0xFFFFFFFF) break; // ô trống: hết chuỗi
                if (block == 0xFFFFFFFE || _hashes[i * 4] != a || _hashes[i * 4 + 1] != b) continue;
                if (block < _blocks.Length / 4 && (_blocks[block * 4 + 3] & FlagExists) != 0) return (int)block;
            }
            return -1;
        }

        uint[] ReadTable(uint pos, uint count, string keyName)
        {
            byte[] raw = ReadAt(_start + pos, (int)count * 16);
            Decrypt(raw, 0, raw.Length, HashString(keyName, 0x300));
            var t = new uint[count * 4];
            Buffer.BlockCopy(raw, 0, t, 0, raw.Length);
            return t;
        }

        byte[] ReadAt(long pos, int count)
        {
            var buf = new byte[count];
            _fs.Position = pos;
            int got = 0, r;
            while (got < count && (r = _fs.Read(buf, got, count - got)) > 0) got += r;
            return buf;
        }

        // Bảng mã của định dạng MPQ: 0x500 số sinh từ seed 0x00100001.
        static uint[] BuildCrypt()
        {
            var t = new uint[0x500];
            uint seed = 0x00100001;
            for (int i = 0; i < 0x100; i++)
                for (int j = i; j < 0x500; j += 0x100)
                {
                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    uint hi = (seed & 0xFFFF) << 16;
                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    t[j] = hi | (seed & 0xFFFF);
                }
            return t;
        }

        // Băm tên theo MPQ; type là 0, 0x100, 0x200 (tra bảng) hoặc 0x300 (khoá).
        internal static uint HashString(string s, uint type)
        {
            uint seed1 = 0x7FED7FED, seed2 = 0xEEEEEEEE;
            foreach (byte c in Encoding.UTF8.GetBytes(s))
            {
                uint ch = c >= 'a' && c <= 'z' ? (uint)c - 32 : c;
                seed1 = Crypt[type + ch] ^ (seed1 + seed2);
                seed2 = ch + seed1 + seed2 + (seed2 << 5) + 3;
            }
            return seed1;
        }

        // Giải mã tại chỗ theo từng số uint; byte lẻ ở cuối để nguyên.
        static void Decrypt(byte[] data, int off, int len, uint key)
        {
            uint seed = 0xEEEEEEEE;
            for (int i = off; i + 4 <= off + len; i += 4)
            {
                seed += Crypt[0x400 + (key & 0xFF)];
                uint v = BitConverter.ToUInt32(data, i) ^ (key + seed);
                key = ((~key << 0x15) + 0x11111111) | (key >> 0x0B);
                seed = v + seed + (seed << 5) + 3;
                data[i] = (byte)v; data[i + 1] = (byte)(v >> 8); data[i + 2] = (byte)(v >> 16); data[i + 3] = (byte)(v >> 24);
            }
        }
    }
}
