/*
 * Builds small MPQ archives in memory for tests of the archive reader. Each added file becomes a
 * data block, an entry in a fixed 16-slot hash table and an entry in the block table. Both tables
 * are encrypted with the key of their own name. Hashing, the crypt table and the flag constants
 * come from MpqArchive. Files are only laid out inside Save, so Save must come after every Add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Zallanor.Hotkey;

namespace Zallanor.Tests
{
    // MPQ tối giản cho test: header v0, sector 512 byte, bảng hash/block mã hoá,
    // file có thể nén zlib, mã hoá (FIX_KEY) hoặc mang byte nén chưa hỗ trợ.
    sealed class MpqWriter
    {
        /// <summary>
        /// When Method is non-zero, it replaces the compression byte written before the zlib data.
        /// </summary>
        sealed class Entry { public string Name; public byte[] Data; public bool Zlib, Encrypt; public byte Method; }
        readonly List<Entry> files = new List<Entry>();

        public MpqWriter Add(string name, byte[] data, bool zlib = false, bool encrypt = false, byte method = 0)
        {
            files.Add(new Entry { Name = name, Data = data, Zlib = zlib, Encrypt = encrypt, Method = method });
            return this;
        }

        // mapHeader: đặt MPQ sau 512 byte header "HM3W" như file .w3x.
        public void Save(string path, bool mapHeader = false)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Positions written into the header and tables count from the archive start, so with a
            // map header every position subtracts 512.
            int baseOff = mapHeader ? 512 : 0;
            if (mapHeader) { w.Write(new[] { (byte)'H', (byte)'M', (byte)'3', (byte)'W' }); w.Write(new byte[508]); }
            w.Write(new byte[32]); // header, ghi sau
            var blocks = new uint[files.Count * 4];
            var hashes = new uint[16 * 4];
            // An entry whose block index is all ones marks an empty hash slot.
            for (int i = 0; i < hashes.Length; i++) hashes[i] = 0xFFFFFFFF;
            for (int f = 0; f < files.Count; f++)
            {
                var e = files[f];
                uint pos = (uint)(ms.Position - baseOff), size = (uint)e.Data.Length;
                // An encrypted file's key is the hash of the name after its last backslash, plus
                // the block position, xored with the file size. Sector i then uses key + i, and
                // the offset table uses key - 1.
                uint key = e.Encrypt ? (MpqArchive.HashString(e.Name.Substring(e.Name.LastIndexOf('\\') + 1), 0x300) + pos) ^ size : 0;
                bool packed = e.Zlib || e.Method != 0;
                // The sector count rounds up. For example, 1000 bytes give (1000 + 511) / 512 = 2
                // sectors of 512 and 488 bytes, and an offset table of 3 entries taking 12 bytes.
                int n = (e.Data.Length + 511) / 512;
                var body = new MemoryStream();
                // Reserves space for the offset table, which is filled in once the sector sizes
                // are known.
                if (packed) body.Write(new byte[(n + 1) * 4], 0, (n + 1) * 4);
                var offs = new uint[n + 1];
                for (int i = 0; i < n; i++)
                {
                    offs[i] = (uint)body.Position;
                    var sec = new byte[Math.Min(512, e.Data.Length - i * 512)];
                    Array.Copy(e.Data, i * 512, sec, 0, sec.Length);
                    sec = Pack(sec, e);
                    if (e.Encrypt) Encrypt(sec, key + (uint)i);
                    body.Write(sec, 0, sec.Length);
                }
                // The extra final offset marks the end of the data, so each sector's stored length
                // is the difference between neighbouring offsets.
                offs[n] = (uint)body.Position;
                var data = body.ToArray();
                if (packed)
                {
                    var t = Bytes(offs);
                    if (e.Encrypt) Encrypt(t, key - 1);
                    Array.Copy(t, data, t.Length);
                }
                w.Write(data);
                uint flags = MpqArchive.FlagExists | (packed ? MpqArchive.FlagCompress : 0) |
                    (e.Encrypt ? MpqArchive.FlagEncrypted | MpqArchive.FlagFixKey : 0);
                Array.Copy(new[] { pos, (uint)data.Length, size, flags }, 0, blocks, f * 4, 4);
                // Hash type 0 picks the slot, and a collision moves on to the next slot with
                // wrap-around. Types 0x100 and 0x200 are the two name checks stored in the entry,
                // next to the block index.
                uint h = MpqArchive.HashString(e.Name, 0) & 15;
                while (hashes[h * 4 + 3] != 0xFFFFFFFF) h = (h + 1) & 15;
                Array.Copy(new[] { MpqArchive.HashString(e.Name, 0x100), MpqArchive.HashString(e.Name, 0x200), 0u, (uint)f }, 0, hashes, h * 4, 4);
            }
            uint hashPos = (uint)(ms.Position - baseOff);
            w.Write(Table(hashes, "(hash table)"));
            uint blockPos = (uint)(ms.Position - baseOff);
            w.Write(Table(blocks, "(block table)"));
            uint archiveSize = (uint)(ms.Position - baseOff);
            ms.Position = baseOff;
            // Header fields in order: signature, header size 32, archive size, format 0, sector
            // shift 0 (so sectors are 512 bytes), then the table offsets and entry counts.
            w.Write(0x1A51504Du); w.Write(32u); w.Write(archiveSize); w.Write((ushort)0); w.Write((ushort)0);
            w.Write(hashPos); w.Write(blockPos); w.Write(16u); w.Write((uint)files.Count);
            File.WriteAllBytes(path, ms.ToArray());
        }

        // Sector nén chỉ được giữ khi ngắn hơn bản gốc, như game làm.
        static byte[] Pack(byte[] sec, Entry e)
        {
            if (!e.Zlib && e.Method == 0) return sec;
            var ms = new MemoryStream();
            ms.WriteByte(e.Method != 0 ? e.Method : (byte)2); // zlib đúng, nhưng byte nén có thể là kiểu khác
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(sec, 0, sec.Length);
            return ms.Length < sec.Length ? ms.ToArray() : sec;
        }

        static byte[] Table(uint[] t, string keyName)
        {
            var b = Bytes(t);
            Encrypt(b, MpqArchive.HashString(keyName, 0x300));
            return b;
        }

        static byte[] Bytes(uint[] t)
        {
            var b = new byte[t.Length * 4];
            Buffer.BlockCopy(t, 0, b, 0, b.Length);
            return b;
        }

        // Ngược với giải mã của MPQ.
        static void Encrypt(byte[] d, uint key)
        {
            uint seed = 0xEEEEEEEE;
            // Only whole 4-byte words are transformed, so up to three trailing bytes of a sector
            // stay as they were.
            for (int i = 0; i + 4 <= d.Length; i += 4)
            {
                seed += MpqArchive.Crypt[0x400 + (key & 0xFF)];
                uint v = BitConverter.ToUInt32(d, i);
                BitConverter.GetBytes(v ^ (key + seed)).CopyTo(d, i);
                key = ((~key << 0x15) + 0x11111111) | (key >> 0x0B);
                // The seed update uses the plain word v, so decryption has to update the seed from
                // the word it produces.
                seed = v + seed + (seed << 5) + 3;
            }
        }
    }
}
