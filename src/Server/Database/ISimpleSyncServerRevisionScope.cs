/*
 * Disposable revision scope: AddRevision takes an entity, an item and client ids, and Finish
 * returns a revision result.
 */
using System;

namespace Lorvinix.Sync.Server.Database
{
	public interface ISimpleSyncServerRevisionScope<TSyncItem> : IDisposable
		where TSyncItem : SyncItem
	{
		bool IsExpired { get; }
		void AddRevision(ISimpleSyncServerEntity itemEntity, TSyncItem syncItem, SyncClientIds clientIds);
		SyncServerRevisionResult Finish();
	}
}
