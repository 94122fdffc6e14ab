using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CommonToolkit.Core.Extensions
{
    /// <summary>
    /// Converts between streams and strings.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads the rest of the stream as UTF-8 text. The stream stays open.
        /// </summary>
        public static async Task<string> GetStringAsync(this Stream stream)
        {
            // leaveOpen is true, so disposing the reader leaves the stream open for the caller; a
            // byte order mark for another encoding overrides UTF-8.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                return await reader.ReadToEndAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Gets a stream that holds the text as UTF-8.
        /// </summary>
        public static Task<Stream> ToStreamAsync(this string text)
        {
            // The returned stream is already complete, starts at position 0, and is the caller's
            // to dispose.
            return Task.FromResult<Stream>(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }
    }
}
