/*
 * Describes one release as a parsed version, a size, a map from source URIs to local target paths,
 * and a validator run per entry. The checksum overload of Create decodes hex SHA-256 strings once
 * and wraps them in a validator. That validator hashes the downloaded file with GetFileSha256Hash
 * and deletes the file on a mismatch. Entries without a checksum always pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using Brarovo.Framework.Common;
using Brarovo.Framework.Deployment.Install;

namespace Brarovo.Deployment.Update
{
	public class ReleaseInfo
	{
		private static readonly log4net.ILog Log = LogFactory.Instance.GetLogger(typeof(ReleaseInfo));

		public Version Version { get; private set; }
		public long Size { get; private set; }
		public IDictionary<Uri, string> Content { get; private set; }
		/// <summary>
		/// Called with a source URI and the local path of its downloaded file, and returns false
		/// for an invalid entry. When no validator is given, every entry is accepted.
		/// </summary>
		public Func<Uri, string, bool> EntryValidator;

		private ReleaseInfo()
		{
		}

		public static ReleaseInfo Create(string version, long size, IEnumerable<(Uri source, string targetPath)> content, Func<Uri, string, bool> validator = null)
		{
			if (content == null)
			{
				throw new ArgumentNullException("content");
			}

			// An unparsable version becomes 0.0, which UpdateInfo keeps as always applicable.
			// Duplicate source URIs make ToDictionary throw ArgumentException.
			return new ReleaseInfo
			       {
							 Version = Version.TryParse(version, out var ver) ? ver : new Version(),
							 Size = size,
							 Content = content.ToDictionary(tuple => tuple.source, tuple => tuple.targetPath),
							 EntryValidator = validator ?? ((source, target) => true)
			       };
		}

		public static ReleaseInfo Create(string version, long size, IEnumerable<(Uri source, string localPath, string sha256)> content)
		{
			// A null hash string stays null, so that entry skips validation. Hex strings are
			// decoded here once rather than on each validation call.
			var map = content.ToDictionary(tuple => tuple.source,
			                               tuple => (tuple.localPath, tuple.sha256 == null ? null : HexStringHelper.ToByteArray(tuple.sha256)));

			return Create(version, size, map.Select(pair => (pair.Key, pair.Value.localPath)), (uri, path) =>
			{
				// The lookup is by URI, so a URI that is not in map throws KeyNotFoundException.
				var checksum = map[uri].Item2;
				if (checksum == null)
				{
					return true;
				}

				var sha256Hash = GetFileSha256Hash(path);
				var checksumMatch = checksum.SequenceEqual(sha256Hash);
				if (!checksumMatch)
				{
					Log.Warn($"Error validating checksum for file.{Environment.NewLine}" +
					         $"Downloaded file: {path}, SHA256: {BitConverter.ToString(sha256Hash)}.{Environment.NewLine}" +
					         $"Source URL: {uri}, SHA256: {BitConverter.ToString(checksum)}.{Environment.NewLine}" +
					         "Corrupted file will be deleted...");

					File.Delete(path);
				}

				return checksumMatch;
			});
		}

		public static byte[] GetFileSha256Hash(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			using (var sha256 = SHA256.Create())
				using (var stream = File.OpenRead(path))
				{
					return sha256.ComputeHash(stream);
				}
		}
	}
}
