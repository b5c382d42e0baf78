/*
 * Builds release information from an INI manifest fetched through the DownloadManager.
 * GetReleasesAsync resolves the manifest URI through the context and downloads it. It then reads
 * Version and every FileName* value from the UpdateInfo section. Each value is parsed as a path,
 * optionally followed by a '|' and a sha256=hex field. The file URIs become local paths relative
 * to their longest shared directory, and one ReleaseInfo with size 0 is returned. Errors while
 * mapping entries yield an empty sequence, but download and manifest-format errors propagate to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Deployment.Update.Configuration;
using Brarovo.Framework.Common;
using Brarovo.Framework.Deployment.Install;

namespace Brarovo.Deployment.Update
{
	public sealed class ServerManifestReleaseInfoProvider : IReleaseInfoProvider
	{
		private const string ChecksumPrefix = "sha256";
		private readonly Uri manifestLocationUri;
		private static readonly log4net.ILog Log = LogFactory.Instance.GetLogger(typeof(ServerManifestReleaseInfoProvider));

		public ServerManifestReleaseInfoProvider(Uri manifest)
		{
			manifestLocationUri = manifest ?? throw new ArgumentNullException("manifest");
		}

		public async Task<IEnumerable<ReleaseInfo>> GetReleasesAsync(DeploymentUpdateContext context, DownloadManager manager)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (manager == null)
			{
				throw new ArgumentNullException("manager");
			}

			Log.Info("Downloading update manifest file started");

			var uriIniFile = context.GetFileLocationUri(manifestLocationUri);
			var (appVersion, manifestEntries) = await GetUpdateManifest(manager, uriIniFile);

			try
			{
				// For example, 'bin/app.exe|sha256=AB12' maps the URI the context resolves for
				// 'bin/app.exe' to 'AB12'. A missing second field, a field without '=', or a
				// prefix other than sha256 gives a null checksum. Duplicate resolved URIs make
				// ToDictionary throw, which is caught below.
				var map = manifestEntries
				  .Select(s => s.Split(new[]
					   {
						   '|'
					   },
				     StringSplitOptions.RemoveEmptyEntries))
				  .ToDictionary(strings => context.GetFileLocationUri(strings.First()),
				                strings =>
				                {
					                var hash = strings.Skip(1).FirstOrDefault()?.Split('=');

					                return hash == null || hash.Length <= 1 || !hash[0].Equals(ChecksumPrefix, StringComparison.InvariantCultureIgnoreCase)
						                       ? null
						                       : hash[1];
				                });

				// The TryGetValue here always succeeds, because MapLayoutFromUris yields exactly
				// the keys of map.
				return new[]
				{
					ReleaseInfo.Create(appVersion, 0,
					                   MapLayoutFromUris(map.Keys)
						                 .Select(tuple => (tuple.uri, tuple.localPath, map.TryGetValue(tuple.uri, out var checksum) ? checksum : null)))
				};
			}
			catch (Exception ex)
			{
				Log.Warn("Error parsing list of file sources:", ex);
				return Enumerable.Empty<ReleaseInfo>();
			}
		}

		/// <summary>
		/// Strips the directory segments that all URIs share. For example, /r/v1/a.dll and
		/// /r/v1/sub/b.dll share r/v1, which gives a.dll and sub/b.dll joined with the platform
		/// separator.
		/// </summary>
		private IEnumerable<(Uri uri, string localPath)> MapLayoutFromUris(ICollection<Uri> locations)
		{
			if (!locations.All(uri => uri.IsAbsoluteUri))
			{
				throw new ArgumentException("Only list of absolute Uris allowed (for example: http://server-name.com/path/to/file.exe).", "locations");
			}

			// With zero or one URI, only the file name is kept.
			if (locations.Count < 2)
			{
				return locations.Select(uri => (uri, Path.GetFileName(uri.LocalPath)));
			}

			var delimiters = new[]
			{
				Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar
			};

			var commonParts = new List<string>(locations.First().LocalPath.Split(delimiters, StringSplitOptions.RemoveEmptyEntries));

			// A first path with a single segment has no directory to share, so each path is used
			// whole, minus its leading separators.
			if (commonParts.Count == 1)
			{
				return locations.Select(uri => (uri, uri.LocalPath.TrimStart(delimiters)));
			}

			// The file name is dropped so that only directory segments can form the common prefix.
			commonParts.RemoveAt(commonParts.Count - 1);
			var locationsLocalPathSplited = locations.Select(uri => (uri, uri.LocalPath.Split(delimiters, StringSplitOptions.RemoveEmptyEntries))).ToArray();
			foreach (var entry in locationsLocalPathSplited.Skip(1))
			{
				// Once nothing is shared, later entries cannot change the result.
				if (commonParts.Count == 0)
				{
					break;
				}

				var parts = entry.Item2;

				var rootMismatchFlag = true;
				var counter = 0;
				// The comparison excludes each entry's own file name, ignores case, and stops at
				// the first differing segment.
				for (; counter < Math.Min(commonParts.Count, parts.Length - 1); counter++)
				{
					rootMismatchFlag = !commonParts[counter].Equals(parts[counter], StringComparison.InvariantCultureIgnoreCase);
					if (rootMismatchFlag)
					{
						break;
					}
				}

				// The prefix is cut to the matched length. If no segment could be compared, for
				// example because the entry has one segment, counter is 0 and the flag stays true,
				// so the whole prefix is cleared.
				if (rootMismatchFlag || counter < commonParts.Count)
				{
					commonParts.RemoveRange(counter, commonParts.Count - counter);
				}
			}

			return locationsLocalPathSplited.Select(tuple => (tuple.uri, Path.Combine(tuple.Item2.Skip(commonParts.Count).ToArray())));
		}

		private async Task<(string version, IEnumerable<string> files)> GetUpdateManifest(DownloadManager manager, Uri uriIniFile)
		{
			// Queues the manifest as a one-item batch saved as update-info.manifest and runs it
			// with no cancellation. Single then requires the batch to return exactly one path.
			var result = await (await manager.QueueBatchAsync("update-data", new[]
				           {
					           (uriIniFile, "update-info.manifest")
				           }))
				                        .Run(null, CancellationToken.None);

			Log.Info("Downloading update manifest file completed");

			var (appVersion, files) = GetUpdateContentFromManifest(result.Single());
			Log.InfoFormat("Parsing update manifest file is successfully completed; Version={0}", appVersion);

			return (appVersion, files);
		}

		private static (string version, IEnumerable<string> files) GetUpdateContentFromManifest(string manifestPath)
		{
			Log.InfoFormat("Parsing update information file: {0}", manifestPath);

			var ini = IniFile.Open(manifestPath);
			// Both a FileName key and a Version key are required. The file list then takes every
			// key starting with FileName, ignoring case, such as FileName1.
			if (!ini.Sections.Contains("UpdateInfo") ||
			    !ini.Sections["UpdateInfo"].ContainsKey("FileName") ||
			    !ini.Sections["UpdateInfo"].ContainsKey("Version"))
			{
				throw new InvalidUpdateManifestException();
			}

			var files = ini.Sections["UpdateInfo"].Where(pair => pair.Key.StartsWith("FileName", StringComparison.InvariantCultureIgnoreCase))
			               .Select(pair => pair.Value)
			               .ToArray();

			return (ini.Sections["UpdateInfo"]["Version"], files);
		}
	}
}
