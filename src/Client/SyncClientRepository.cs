/*
 * Adapts a store of one concrete item type to the non-generic ISyncClientRepository by forwarding
 * each public member to a matching protected abstract Core method that a subclass implements. Type
 * conversion happens only at the edges: gathered items are widened to SyncItem, and submit results
 * are cast to the item type before they reach the subclass. Apart from the ItemModified event,
 * this class keeps no state. It enforces no order among the calls, so any order is
 * kept by the subclass and its caller.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Libronix.Utility.Threading;
using Libronix.Utility;
using System;

namespace Lorvinix.Sync.Client {
	/// <summary>
	/// The non-generic interface corresponds to the generic <see cref="SyncClientRepository&lt;TSyncItem&gt;"/>
	/// </summary>
	public abstract class SyncClientRepository<TSyncItem> : ISyncClientRepository
	where TSyncItem : SyncItem {
		protected abstract string GetClientIdCore();
		protected abstract string GetServerIdCore();
		protected abstract void BeginSyncCore();
		protected abstract ReadOnlyCollection<TSyncItem> GatherModifiedItemsCore(SyncOptions options, IWorkState state);
		protected abstract void IntegrateSubmitResultCore(SyncSubmitResult<TSyncItem> result, SyncClientSyncResult syncResult, IWorkState state);
		protected abstract SyncMilestones GetLastKnownMilestonesCore();
		protected abstract void IntegrateLatestPermissionsCore(IEnumerable<SyncPermission> permissions, SyncMilestone? milestone, SyncClientSyncResult syncResult, IWorkState state);
		protected abstract void IntegrateLatestItemsCore(IEnumerable<SyncItem> items, SyncMilestone? milestone, SyncClientSyncResult syncResult, IWorkState state);
		protected abstract ReadOnlyCollection<string> GetItemsNeedingDownloadCore(SyncOptions options);
		protected abstract void EndSyncCore();
		protected abstract void ResetServerIdCore(string serverId);
		protected abstract ReadOnlyCollection<string> GetSyncedItemIdsCore();
		protected abstract TSyncItem GetSyncItemCore(string id);
		protected abstract SyncClientItemState? GetSyncItemStateCore(string id);
		protected abstract void RepairSyncItemCore(string id);
		protected abstract bool SupportsPatchingCore();
		protected abstract int CountSyncItemStateCore(SyncClientItemState state);
		protected abstract void DeleteItemsNeedingDownloadCore(IEnumerable<string> itemIds);
		protected abstract string GetServerRevisionCore();
		protected abstract void SetServerRevisionCore(string revision);

		public string ClientId { get { return GetClientIdCore(); } }
		public string ServerId { get { return GetServerIdCore(); } }
		/// <summary>
		/// Built from the type argument alone, with no subclass call; it is the simple CLR type
		/// name without namespace, so a class NoteItem gives "NoteItem".
		/// </summary>
		public string SyncItemName { get { return typeof(TSyncItem).Name; } }
		public void BeginSync() { BeginSyncCore(); }
		public ReadOnlyCollection<SyncItem> GatherModifiedItems(SyncOptions options, IWorkState state) {
			// Each gathered TSyncItem is cast up to SyncItem, so interface callers see only the
			// base type and the subclass never has to convert.
			return GatherModifiedItemsCore(options, state).AsReadOnly(x => (SyncItem)x);
		}
		public void IntegrateSubmitResult(SyncSubmitResult<SyncItem> result, SyncClientSyncResult syncResult, IWorkState state) {
			// The incoming result holds base SyncItem values and is cast to the concrete type
			// before the subclass sees it, unlike IntegrateLatestItems, whose items reach the Core
			// method still typed as SyncItem.
			IntegrateSubmitResultCore(result.Cast<TSyncItem>(), syncResult, state);
		}
		public SyncMilestones GetLastKnownMilestones() { return GetLastKnownMilestonesCore(); }
		public void IntegrateLatestPermissions(IEnumerable<SyncPermission> permissions, SyncMilestone? milestone, SyncClientSyncResult syncResult, IWorkState state) {
			IntegrateLatestPermissionsCore(permissions, milestone, syncResult, state);
		}
		public void IntegrateLatestItems(IEnumerable<SyncItem> items, SyncMilestone? milestone, SyncClientSyncResult syncResult, IWorkState state) {
			IntegrateLatestItemsCore(items, milestone, syncResult, state);
		}
		public ReadOnlyCollection<string> GetItemsNeedingDownload(SyncOptions options) {
			return GetItemsNeedingDownloadCore(options);
		}
		public void EndSync() { EndSyncCore(); }
		public void ResetServerId(string serverId) { ResetServerIdCore(serverId); }
		public ReadOnlyCollection<string> GetSyncedItemIds() { return GetSyncedItemIdsCore(); }
		/// <summary>
		/// Returns the subclass's TSyncItem, widened to SyncItem by implicit conversion.
		/// </summary>
		public SyncItem GetSyncItem(string id) { return GetSyncItemCore(id); }
		public SyncClientItemState? GetSyncItemState(string id) { return GetSyncItemStateCore(id); }
		public void RepairSyncItem(string id) { RepairSyncItemCore(id); }
		public bool SupportsPatching() { return SupportsPatchingCore(); }
		public int CountSyncItemState(SyncClientItemState state) { return CountSyncItemStateCore(state); }
		public void DeleteItemsNeedingDownload(IEnumerable<string> itemIds) { DeleteItemsNeedingDownloadCore(itemIds); }
		public string GetServerRevision() { return GetServerRevisionCore(); }
		public void SetServerRevision(string revision) { SetServerRevisionCore(revision); }

		public event EventHandler ItemModified;
		/// <summary>
		/// Subclasses call this when a local item changes; the repository itself is passed as the
		/// event sender.
		/// </summary>
		protected void RaiseItemModified() { ItemModified.Raise(this); }
	}
}
