// Stand-in for the library of the host's LAN service (bgt5lms), which no registry serves:
// written from what cyteRa.Core calls, not from the real library.
using System.IO;
using System.Text;

namespace bgt5lms
{
    /// <summary>
    /// One request or reply: a four-byte big-endian length and the UTF-8 text line, then a
    /// four-byte length and the body, where -1 means no body.
    /// </summary>
    public static class ServiceProtocol
    {
        public const int MaxLineBytes = 64 * 1024;
        public const int MaxBodyBytes = 16 * 1024 * 1024;

        public static void WriteFrame(Stream stream, string line, byte[] body)
        {
            byte[] text = Encoding.UTF8.GetBytes(line);
            var frame = new MemoryStream();
            WriteLength(frame, text.Length);
            frame.Write(text, 0, text.Length);
            WriteLength(frame, body == null ? -1 : body.Length);
            if (body != null) frame.Write(body, 0, body.Length);
            frame.WriteTo(stream);
            stream.Flush();
        }

        /// <summary>
        /// False at a clean end of the stream before a frame. A frame that is cut off throws
        /// EndOfStreamException, one over the size limits InvalidDataException.
        /// </summary>
        public static bool TryReadFrame(Stream stream, out string line, out byte[] body)
        {
            line = null;
            body = null;
            byte[] head = new byte[4];
            int first = stream.Read(head, 0, 4);
            if (first == 0) return false;
            ReadExactly(stream, head, first, 4 - first);
            line = Encoding.UTF8.GetString(ReadExactly(stream, new byte[CheckLength(head, MaxLineBytes, false)], 0, -1));
            int bodyLength = CheckLength(ReadExactly(stream, head, 0, 4), MaxBodyBytes, true);
            if (bodyLength >= 0) body = ReadExactly(stream, new byte[bodyLength], 0, -1);
            return true;
        }

        static int CheckLength(byte[] head, int max, bool mayBeAbsent)
        {
            int length = head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3];
            if (length < (mayBeAbsent ? -1 : 0) || length > max) throw new InvalidDataException("Frame of " + length + " bytes is over the limit of " + max);
            return length;
        }

        static void WriteLength(Stream stream, int length)
        {
            stream.Write(new[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }, 0, 4);
        }

        /// <summary>Fills buffer from offset; a count of -1 fills it to its end.</summary>
        static byte[] ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            int end = count < 0 ? buffer.Length : offset + count;
            while (offset < end)
            {
                int read = stream.Read(buffer, offset, end - offset);
                if (read == 0) throw new EndOfStreamException("The frame was cut off");
                offset += read;
            }
            return buffer;
        }
    }
}
