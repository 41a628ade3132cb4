// Stand-in for the web mail service, written for the Telderia project: tiny PNG writer for captchas and avatars.
using System;
using System.IO;
using System.IO.Compression;

namespace Telderia.Stubs.MailServer
{
    internal static class Png
    {
        // 3x5 bitmaps of the digits 0-9, one row of three bits per 3-bit group, top row first.
        private static readonly int[] Digits = { 0x7B6F, 0x2C97, 0x73E7, 0x73CF, 0x5BC9, 0x79CF, 0x79EF, 0x7249, 0x7BEF, 0x7BCF };
        private static readonly uint[] CrcTable = MakeCrcTable();

        /// <summary>A solid square in a colour picked from the seed text (avatars).</summary>
        public static byte[] Solid(int size, string seed)
        {
            int h = (seed ?? "").ToLowerInvariant().GetHashCode() & 0x7FFFFFFF;
            byte r = (byte)(64 + h % 160), g = (byte)(64 + (h / 160) % 160), b = (byte)(64 + (h / 25600) % 160);
            var px = new byte[size * size * 3];
            for (int i = 0; i < px.Length; i += 3) { px[i] = r; px[i + 1] = g; px[i + 2] = b; }
            return Encode(size, size, px);
        }

        /// <summary>Dark digits with a little noise on a light background (captchas).</summary>
        public static byte[] Captcha(string code)
        {
            const int scale = 6, margin = 6;
            int w = margin * 2 + code.Length * 4 * scale, h = margin * 2 + 5 * scale;
            var px = new byte[w * h * 3];
            var rnd = new Random(code.GetHashCode());
            for (int i = 0; i < px.Length; i++) px[i] = (byte)(220 + rnd.Next(36));
            for (int d = 0; d < code.Length; d++)
            {
                int bits = Digits[code[d] - '0'];
                int ox = margin + d * 4 * scale, oy = margin + rnd.Next(-2, 3);
                for (int row = 0; row < 5; row++)
                    for (int col = 0; col < 3; col++)
                        if ((bits >> (14 - row * 3 - col) & 1) != 0)
                            for (int y = 0; y < scale; y++)
                                for (int x = 0; x < scale; x++)
                                {
                                    int p = ((oy + row * scale + y) * w + ox + col * scale + x) * 3;
                                    px[p] = 30; px[p + 1] = 30; px[p + 2] = (byte)(60 + d * 30);
                                }
            }
            return Encode(w, h, px);
        }

        public static byte[] Encode(int w, int h, byte[] rgb)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < h; y++) { z.WriteByte(0); z.Write(rgb, y * w * 3, w * 3); }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            Be(ihdr, 0, (uint)w); Be(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 2;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            Be(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint c = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) c = CrcTable[(c ^ head[i]) & 0xFF] ^ (c >> 8);
            foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            var crc = new byte[4];
            Be(crc, 0, c ^ 0xFFFFFFFF);
            s.Write(crc);
        }

        private static void Be(byte[] a, int o, uint v) { a[o] = (byte)(v >> 24); a[o + 1] = (byte)(v >> 16); a[o + 2] = (byte)(v >> 8); a[o + 3] = (byte)v; }

        private static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }
    }
}
