/*
 * Keeps message boundaries on byte-mode pipes, where one read may return part of a message or
 * several messages at once. The sender writes one frame per message; the reader first takes the
 * four header bytes, then exactly the number of body bytes the header gives.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Clarity.ProcessUtils
{
    /// <summary>
    ///     A message on a pipe: its length in UTF-8 bytes (4 bytes, little endian), then the bytes.
    /// </summary>
    internal static class PipeMessages
    {
        internal static void Write(PipeStream pipe, string message)
        {
            // A null message is sent as an empty one. For example, "ab" gives the buffer 02 00 00
            // 00 61 62 on a little-endian machine, because BitConverter follows machine byte
            // order.
            var bytes = Encoding.UTF8.GetBytes(message ?? "");
            // Header and body share one buffer so that they go out in a single Write call.
            var buffer = new byte[4 + bytes.Length];
            BitConverter.GetBytes(bytes.Length).CopyTo(buffer, 0);
            bytes.CopyTo(buffer, 4);
            pipe.Write(buffer, 0, buffer.Length);
            pipe.Flush();
        }

        /// <summary>
        ///     Reads messages on a worker thread until the other end closes the pipe, then calls closed.
        /// </summary>
        internal static void ReadAsync(PipeStream pipe, Action<string> received, Action closed, Action<string> log)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    string message;
                    // read returns null only when the pipe ends cleanly between two messages,
                    // which is the normal way the loop stops.
                    while ((message = read(pipe)) != null)
                    {
                        received(message);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    log?.Invoke($"Pipe read ended: {ex.Message}");
                }

                // Runs after a clean end as well as after one of the caught read errors.
                closed();
            });
        }

        private static string read(PipeStream pipe)
        {
            var header = readExactly(pipe, 4);
            if (header == null)
            {
                return null;
            }

            var length = BitConverter.ToInt32(header, 0);
            // A corrupt header that decodes to a negative length becomes an IOException, which
            // ends the loop through the catch.
            if (length < 0)
            {
                throw new IOException($"Invalid pipe message length {length}.");
            }

            // A length of zero yields an empty buffer without reading, so the message is an empty
            // string.
            var body = readExactly(pipe, length);
            if (body == null)
            {
                // An end of stream inside a body counts as an error rather than a clean close.
                throw new IOException("The pipe closed in the middle of a message.");
            }

            return Encoding.UTF8.GetString(body);
        }

        private static byte[] readExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                // Read may return fewer bytes than asked for, so the loop continues until the
                // count is filled; a return of zero means the stream has ended.
                var read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    return null;
                }

                offset += read;
            }

            return buffer;
        }
    }
}
