/*
 * Disposable revision scope over ISyncServerItemEntity: AddRevision takes the entity, item and
 * client ids, and Finish returns the result.
 */
using System;
using System.Data.SqlClient;

namespace Lorvinix.Sync.Server.Database
{
	public interface ISyncServerRevisionScope<TSyncItem> : IDisposable
		where TSyncItem : SyncItem
	{
		bool IsExpired { get; }
		void AddRevision(ISyncServerItemEntity itemEntity, TSyncItem syncItem, SyncClientIds clientIds);
		SyncServerRevisionResult Finish();
	}
}
