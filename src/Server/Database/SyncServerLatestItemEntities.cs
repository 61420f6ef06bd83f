/*
 * Holds a sequence of item-and-revision entity pairs together with one sync milestone.
 */
using System.Collections.Generic;

namespace Lorvinix.Sync.Server.Database
{
	public sealed class SyncServerLatestItemEntities
	{
		public IEnumerable<SyncServerItemRevisionEntities> Entities { get; set; }
		public SyncMilestone Milestone { get; set; }
	}
}
