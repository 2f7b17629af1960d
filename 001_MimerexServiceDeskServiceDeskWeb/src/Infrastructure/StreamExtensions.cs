/*
 * Fills a caller-supplied buffer from a stream in reads of at most 100 KB, stopping at count bytes
 * or at the end of the stream.
 */
using System;
using System.IO;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class StreamExtensions
    {
        private static readonly long BufferLen = 100 * 1024;
        
        /// <summary>
        /// A count of -1 means the stream's full Length, which requires a seekable stream, and the
        /// buffer must hold count bytes. For example, 250 KB is read in chunks of 100, 100 and 50
        /// KB.
        /// </summary>
        public static void ReadAllBuffered(this Stream stream, byte[] buffer, long count = -1)
        {
            if (stream == null || buffer == null) return;
            int totalDownloaded = 0;
            int downloaded = 0;
            if (count == -1) count = stream.Length;
            do
            {
                downloaded = stream.Read(buffer, totalDownloaded, (int)Math.Min((count - totalDownloaded), BufferLen));
                totalDownloaded += downloaded;
            } while (downloaded > 0 && totalDownloaded < count);
        }
    }
}
