/*
 * Both conversions go through DateTimeOffset, so FromUnixTicks yields local time and ToUnixTicks
 * reads an Unspecified DateTime as local. Both work in whole seconds, dropping any fraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Toolkit.Extensions
{
    /// <summary>
    /// Unix time in seconds, stream and sequence helpers.
    /// </summary>
    public static class CommonExtensions
    {
        public static DateTime FromUnixTicks(this long seconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
        }

        public static long ToUnixTicks(this DateTime date)
        {
            return new DateTimeOffset(date).ToUnixTimeSeconds();
        }

        public static byte[] ToByteArray(this Stream stream)
        {
            // Copies from the stream's current position to its end; the stream is not disposed and
            // stays the caller's.
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            // Null counts as empty, and Any stops after the first element.
            return source == null || !source.Any();
        }
    }
}
