/*
 * Writes bool, byte, int, long and string values to a stream in the little-endian layout
 * StreamBinaryReader expects, building numbers in a reused eight-byte buffer. Strings are prefixed
 * with their UTF-8 byte count, and the nullable writes add a presence flag.
 */
using System;
using System.IO;
using System.Text;

namespace Toolkit.Binary
{
    public class StreamBinaryWriter
    {
        private readonly Stream _stream;
        private readonly byte[] _buf = new byte[8];

        public StreamBinaryWriter(Stream stream)
        {
            _stream = stream;
        }


        public void Write(bool b)
        {
            _stream.WriteByte((byte)(b ? 1 : 0));
        }

        public void Write(byte b)
        {
            _stream.WriteByte(b);
        }

        public void Write(int i)
        {
            // Low byte first: 300 gives 2C 01 00 00. In an unchecked context negative values keep
            // their two's-complement bytes, because the shift is arithmetic and the byte cast
            // keeps the low eight bits, so -1 gives FF FF FF FF.
            _buf[0] = (byte)(i % 256);
            i >>= 8;
            _buf[1] = (byte)(i % 256);
            i >>= 8;
            _buf[2] = (byte)(i % 256);
            i >>= 8;
            _buf[3] = (byte)(i % 256);
            _stream.Write(_buf, 0, 4);
        }

        public void Write(long i)
        {
            _buf[0] = (byte)(i % 256);
            i >>= 8;
            _buf[1] = (byte)(i % 256);
            i >>= 8;
            _buf[2] = (byte)(i % 256);
            i >>= 8;
            _buf[3] = (byte)(i % 256);
            i >>= 8;
            _buf[4] = (byte)(i % 256);
            i >>= 8;
            _buf[5] = (byte)(i % 256);
            i >>= 8;
            _buf[6] = (byte)(i % 256);
            i >>= 8;
            _buf[7] = (byte)(i % 256);
            _stream.Write(_buf, 0, 8);
        }

        public void Write(String s)
        {
            // The prefix counts encoded bytes, not characters, so "é" writes a length of 2; null
            // must go through WriteNullable instead.
            byte[] data = Encoding.UTF8.GetBytes(s);
            Write(data.Length);
            _stream.Write(data, 0, data.Length);
        }

        public void WriteNullable(int? i)
        {
            // The flag byte is written even for null, so the reader always finds it.
            Write(i != null);
            if (i != null)
            {
                Write(i.Value);
            }
        }

        public void WriteNullable(string s)
        {
            Write(s != null);
            if (s != null)
            {
                Write(s);
            }
        }
    }
}
