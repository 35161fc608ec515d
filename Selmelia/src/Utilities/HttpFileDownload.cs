using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Streams one download into a file, for the model downloads of the OCR and background-removal
    /// modules.
    /// </summary>
    internal static class HttpFileDownload
    {
        /// <summary>
        /// Writes the body of a GET of url to path. A failed status throws. onProgress gets the
        /// bytes read so far and the announced length, and is called only when the server
        /// announced one.
        /// </summary>
        public static async Task DownloadAsync(
            HttpClient client,
            string url,
            string path,
            Action<long, long> onProgress,
            CancellationToken cancellationToken)
        {
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? 0;

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            var buffer = new byte[81920];
            long read = 0;
            int count;
            while ((count = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                read += count;
                if (total > 0)
                {
                    onProgress(read, total);
                }
            }
        }
    }
}
