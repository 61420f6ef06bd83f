/*
 * Holds a sequence of sync permissions together with one sync milestone.
 */
using System.Collections.Generic;

namespace Lorvinix.Sync.Server.Database
{
	public sealed class SyncServerLatestPermissions
	{
		public IEnumerable<SyncPermission> Permissions { get; set; }
		public SyncMilestone Milestone { get; set; }
	}
}
