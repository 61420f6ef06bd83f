using System;
using System.Collections.Generic;
using System.Transactions;

namespace Lorvinix.Sync.Server.Database
{
	/// <remarks>
	/// This interface exists to hide some of the crazy (but useful) generic definitions this 
	/// interface uses.  Since a lot of the server knows about sync items, there was no real 
	/// point in making those parts generic.
	/// </remarks>
	public interface ISimpleSyncServerDataContext<TSyncItem> : IDisposable
		where TSyncItem : SyncItem
	{
		string GetServerId();
		ISimpleSyncServerEntity GetCurrentRevision(string userId, string itemId);
		TSyncItem GetSyncItem(string itemId, long revisionNumber, string userId);
		TSyncItem GetSyncItemForPatching(string itemId, long maxRevisionNumber, string userId);
		bool CanCreateItem(string userId, TSyncItem item, out SyncError syncError);
		bool CanEditItem(string userId, TSyncItem item, ISimpleSyncServerEntity entity, out SyncError syncError);
		ISimpleSyncServerRevisionScope<TSyncItem> StartNewRevision(SyncClientIds clientIds);
		IEnumerable<ISimpleSyncServerEntity> GetItemEntities(SyncClientIds clientIds, IEnumerable<string> itemIds);
		IEnumerable<SyncPermission> GetLatestPermissions(SyncClientIds clientIds, long earliestRevisionNumber, out long currentRevisionNumber);
		IEnumerable<ISimpleSyncServerEntity> GetLatestItemEntities(SyncClientIds clientIds, long earliestRevisionNumber, out long currentRevisionNumber);
		TSyncItem CreateSyncItemFromRevision(ISimpleSyncServerEntity entities);
	}
}
