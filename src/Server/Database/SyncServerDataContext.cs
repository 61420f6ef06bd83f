/*
 * Declares server data access for sync items. An enum names three purposes: server id, latest
 * items and submit. The disposable context reads current, specific and patch revisions, and checks
 * create and edit rights, giving a SyncError through an out parameter. It also starts revision
 * scopes and gathers the latest permissions and item entities after a milestone.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Transactions;
using Libronix.Utility;

namespace Lorvinix.Sync.Server.Database
{
	public enum SyncServerDataContextPurpose
	{
		GetServerId,
		GetLatestItems,
		SubmitItems
	}

	public interface ISyncServerDataContext<TSyncItem> : IDisposable
		where TSyncItem : SyncItem
	{
		string GetServerId();
		SyncServerItemRevisionEntities GetCurrentRevision(string userId, string itemId);
		SyncServerItemRevisionEntities GetSpecificRevision(string userId, string itemId, long revisionNumber);
		/// <summary>
		/// Unlike the other revision lookups, this takes no user id and is bounded by a maximum
		/// revision number.
		/// </summary>
		SyncServerItemRevisionEntities GetPatchRevision(string itemId, long maxRevisionNumber);
		bool CanCreateItem(string userId, TSyncItem item, out SyncError syncError);
		bool CanEditItem(string userId, TSyncItem item, SyncServerItemRevisionEntities entities, out SyncError syncError);
		ISyncServerRevisionScope<TSyncItem> StartNewRevision();
		SyncServerLatestPermissions GetLatestPermissions(string userId, SyncMilestone milestone);
		SyncServerLatestItemEntities GetLatestItemEntities(SyncClientIds clientIds, SyncLatestItemsSettings settings, SyncMilestone milestone);
		TSyncItem CreateSyncItemFromRevision(SyncServerItemRevisionEntities entities);
	}
}
