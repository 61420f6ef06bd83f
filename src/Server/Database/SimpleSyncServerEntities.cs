using System.Collections;
using System.Collections.Generic;
using Libronix.Utility;
using Libronix.Utility.Json;

namespace Lorvinix.Sync.Server.Database
{
	///<summary>An sync server entity contract for sync items.</summary>
	public class SimpleSyncServerEntities
	{
		///<summary>The sync server entities.</summary>
		public IEnumerable<ISimpleSyncServerEntity> Entities { get; set; }

		///<summary>The milestone of the last sync server entity.</summary>
		public SyncMilestone Milestone { get; set; }
	}
}
