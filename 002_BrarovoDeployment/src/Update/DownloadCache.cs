using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Deployment.Update
{
    /// <summary>
    /// Plain simple downloader cache as folders and files.
    /// </summary>
    public class DownloadCache : IDownloadCache
    {
        /// <summary>
        /// Desired cache root location.
        /// </summary>
        private readonly string cacheRoot;

        /// <summary>
        /// Default file caching provider with temp folder.
        /// </summary>
        public DownloadCache() : this(Path.GetTempPath())
        {
        }

        /// <summary>
        /// Create default caching provided with path locating.
        /// </summary>
        /// <param name="cacheRoot">Preferred cache location. File cache absolute path is not guaranteed.</param>
        public DownloadCache(string cacheRoot)
        {
            this.cacheRoot = cacheRoot ?? throw new ArgumentNullException(nameof(cacheRoot));
        }

        /// <summary>
        /// Unpack http response headers into full cache path which is unique for files with given headers.
        /// </summary>
        /// <param name="uri">Remote file url.</param>
        /// <param name="headers">Http headers for remote file.</param>
        /// <returns>Cache path identifier.</returns>
        public string Get(Uri uri, WebHeaderCollection headers)
        {
            var names = GetCacheFileName(uri, headers);

            // The per-URL folder is created here so later writes to the returned path succeed.
            Directory.CreateDirectory(names.Folder);

            // Check if downloaded cache got corrupted.
            // As soon as we check this, apply downloader continuation only
            // if new file is bigger. If it is smaller, we wait till file
            // size become the same as download has finished.
            var info = new FileInfo(names.File);
            // A missing or unparsable length leaves zero after TryParse, so any existing file then
            // counts as too large.
            long.TryParse(headers[HttpResponseHeader.ContentLength], out var contentLength);

            // Files longer than the server length, or from servers without byte-range support,
            // cannot be resumed and are removed.
            if ((info.Exists && info.Length > contentLength) || !string.Equals(headers[HttpResponseHeader.AcceptRanges], "bytes", StringComparison.OrdinalIgnoreCase))
            {
                info.Delete();
            }

            return names.File;
        }

        /// <summary>
        /// Throw away cache last saved version.
        /// </summary>
        /// <param name="uri">Saved resource id.</param>
        public void Invalidate(Uri uri)
        {
            var names = GetCacheFileName(uri, null);
            if (Directory.Exists(names.Folder))
            {
                // Invalidation removes every ETag version under the URL folder.
                Directory.Delete(names.Folder, true);
            }
        }

        /// <summary>
        /// Represent url and headers into names as 128bit hash string.
        /// </summary>
        /// <param name="uri">Remote file url.</param>
        /// <param name="headers">Remote file http headers.</param>
        /// <returns>Cache file full path.</returns>
        private (string Folder, string File) GetCacheFileName(Uri uri, WebHeaderCollection headers)
        {
            // The ETag names the file and the URL names the folder, so a changed server file gets
            // a new cache entry; a missing ETag hashes an empty string.
            var fileName = ConvertToCacheName(headers?[HttpResponseHeader.ETag] ?? string.Empty);
            var parentFolder = ConvertToCacheName(uri.ToString());

            var folder = Path.Combine(cacheRoot, parentFolder);
            return (folder, Path.Combine(folder, fileName));
        }

        /// <summary>
        /// Retrive 128bit MD5 hash string representation for given input..
        /// </summary>
        /// <param name="input">Cached resource id.</param>
        /// <returns>File name safety result name hash.</returns>
        private static string ConvertToCacheName(string input)
        {
            using (var alg = MD5.Create())
            {
                var bytes = Encoding.ASCII.GetBytes(input);
                // MD5 gives 16 bytes, exactly one Guid; the "N" format yields 32 hex digits that
                // are valid file names.
                var hash = new Guid(alg.ComputeHash(bytes));
                return hash.ToString("N");
            }
        }
    }
}
