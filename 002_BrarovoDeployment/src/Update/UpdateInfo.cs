/*
 * Keeps only the releases whose version is newer than the current one, plus any with the unknown
 * 0.0 version. These are exposed in ascending version order as a read-only list, so 0.0 entries
 * come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Deployment.Update
{
	public class UpdateInfo
	{
		public Version CurrentVersion { get; private set; }
		public IList<ReleaseInfo> ApplicableUpdates { get; private set; }

		private UpdateInfo()
		{
		}

		public static UpdateInfo Create(Version current, IEnumerable<ReleaseInfo> updates)
		{
			var unknownVer = new Version();

			return new UpdateInfo()
			       {
							 CurrentVersion = current,
							 ApplicableUpdates = updates.Where(info => info.Version > current || info.Version == unknownVer)
							       .OrderBy(info => info.Version)
							       .ToList()
							       .AsReadOnly()
			       };
		}
	}
}
