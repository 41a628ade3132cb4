/*
 * Reads the little-endian primitives that StreamBinaryWriter writes, each read first checking that
 * enough bytes remain before the stream's end and throwing IndexOutOfRangeException otherwise. The
 * checks use Position and Length, so the stream must support both, as MemoryStream does. Strings
 * are a four-byte length followed by UTF-8 bytes, and the nullable forms add a leading bool flag.
 */
using System;
using System.IO;
using System.Text;

namespace Toolkit.Binary
{
    public class StreamBinaryReader
    {
        private readonly Stream _stream;
        /// <summary>
        /// Scratch buffer reused by every numeric read, so one instance serves one caller at a
        /// time.
        /// </summary>
        private readonly byte[] _buf = new byte[8];

        public StreamBinaryReader(Stream stream)
        {
            _stream = stream;
        }

        public byte ReadByte()
        {
            if (_stream.Position + 1 > _stream.Length)
            {
                throw new IndexOutOfRangeException();
            }

            _stream.Read(_buf, 0, 1);
            return _buf[0];
        }

        public bool ReadBool()
        {
            var value = ReadByte();
            // Any nonzero byte reads as true.
            return value > 0;
        }

        public int ReadInt()
        {
            if (_stream.Position + 4 > _stream.Length)
            {
                throw new IndexOutOfRangeException();
            }

            _stream.Read(_buf, 0, 4);
            // Little-endian: bytes 2C 01 00 00 give 0x012C, which is 300.
            return _buf[3] << 24 | _buf[2] << 16 | _buf[1] << 8 | _buf[0];
        }

        public long ReadLong()
        {
            if (_stream.Position + 8 > _stream.Length)
            {
                throw new IndexOutOfRangeException();
            }

            _stream.Read(_buf, 0, 8);
            return (long)_buf[7] << 56 | (long)_buf[6] << 48 | (long)_buf[5] << 40 | (long)_buf[4] << 32 | (long)_buf[3] << 24 | (long)_buf[2] << 16 | (long)_buf[1] << 8 | _buf[0];
        }

        public String ReadString()
        {
            var length = ReadInt();

            // A zero length returns without touching the stream, since no bytes follow it.
            if (length == 0)
            {
                return string.Empty;
            }

            if (_stream.Position + length > _stream.Length)
            {
                throw new IndexOutOfRangeException();
            }

            var data = new byte[length];
            _stream.Read(data, 0, data.Length);
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        public int? ReadIntNullable()
        {
            // One flag byte, then the value only when the flag is set, matching WriteNullable.
            var exist = ReadBool();
            return exist ? (int?)ReadInt() : null;
        }

        public string ReadStringNullable()
        {
            var exist = ReadBool();
            return exist ? ReadString() : null;
        }
    }
}
