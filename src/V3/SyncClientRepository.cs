using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Lorvinix.Sync.V3
{
	/// <summary>
	/// Base class for client-side syncing repositories.
	/// Clients may store, inspect, and modify sync information and resources
	/// through an instance of this class.
	/// </summary>
	/// <remarks>
	/// Subclasses will often expose additional CRUD-like functionality for
	/// accessing instances of <see cref="Resource"/> when hosted by a <see cref="ResourceSyncClient"/>.
	/// Consult subclasses for product-specific functionality.
	/// </remarks>
	public abstract class SyncClientRepository: IDisposable
	{
		protected SyncClientRepository()
		{}

		protected abstract IEnumerable<SyncItem> GatherItemsToSubmitCore(bool includeErrorItems);
		protected abstract ReadOnlyCollection<string> GetDownloadErrorItemIdsCore();
		protected abstract ReadOnlyCollection<SyncItem> GetRequestedItemsCore(IEnumerable<string> syncIds);
		protected abstract void SetItemsAsSubmitErrorCore(IEnumerable<string> syncIds, string uploadId);
		protected abstract void SetItemsAsModifiedAfterEpochCore(int? epoch);
		protected abstract bool HasItemsWithStateCore(SyncItemState state);

		protected abstract void IntegrateItemCore(SyncItem item, string uploadId);
		protected virtual void IntegrateItemsCore(IEnumerable<SyncItem> items, string uploadId)
		{
			foreach (SyncItem item in items)
			{
				IntegrateItemCore(item, uploadId);
			}
		}

		/// <summary>
		/// Gathers all items that are eligible for submitting to a sync server.
		/// </summary>
		public IEnumerable<SyncItem> GatherItemsToSubmit(bool includeErrorItems)
		{
			return GatherItemsToSubmitCore(includeErrorItems);
		}

		protected abstract void SetSyncIdForItemCore(long internalId, string syncId, long version);
		public void SetSyncIdForItem(long internalId, string syncId, long version)
		{
			SetSyncIdForItemCore(internalId, syncId, version);
		}

		/// <summary>
		/// Stores the given item in the database, integrating it with local data (if necessary),
		/// and gives it an initial state of <see cref="SyncItemState.DownloadOk"/>.
		/// </summary>
		/// <remarks>
		/// <see cref="SyncItem"/> subtypes will have its own fields describing additional metadata.
		/// </remarks>
		public void IntegrateItem(SyncItem item, string uploadId = null)
		{
			IntegrateItemCore(item, uploadId);
		}

		/// <summary>
		/// Stores the given items in the database, integrating them with local data (if necessary),
		/// and gives each item an initial state of <see cref="SyncItemState.DownloadOk"/>.
		/// </summary>
		public void IntegrateItems(IEnumerable<SyncItem> items, string uploadId = null)
		{
			IntegrateItemsCore(items, uploadId);
		}

		/// <summary>
		/// Retrieves the ids of all items whose download failed.
		/// </summary>
		public ReadOnlyCollection<string> GetDownloadErrorItemIds()
		{
			return GetDownloadErrorItemIdsCore();
		}

		/// <summary>
		/// Returns the items with the given ids; each id that has no corresponding stored item is skipped.
		/// </summary>
		public ReadOnlyCollection<SyncItem> GetRequestedItems(IEnumerable<string> syncIds)
		{
			return GetRequestedItemsCore(syncIds);
		}

		protected abstract SyncItemState SetItemAsSyncedCore(string syncId, long version, int epoch, string uploadId);

		/// <summary>
		/// Indicates whether there are any items with the given <see cref="SyncItemState"/>.
		/// </summary>
		public bool HasItemsWithState(SyncItemState state)
		{
			return HasItemsWithStateCore(state);
		}

		/// <summary>
		/// Marks the given item as up-to-date (state <see cref="SyncItemState.Synced"/>) only if it is the specified version.
		/// If its version is greater than the specified version, then this method has no effect.
		/// </summary>
		/// <exception cref="ArgumentException">
		/// Thrown if the specified version is greater than the item's version.
		/// </exception>
		public SyncItemState SetItemAsSynced(string syncId, long version, int epoch, string uploadId)
		{
			return SetItemAsSyncedCore(syncId, version, epoch, uploadId);
		}

		/// <summary>
		/// Sets the state of the given items to <see cref="SyncItemState.SubmitError"/>.
		/// If an item is not in the {SubmittingChanges, SubmittingInitial} state, it is skipped.
		/// </summary>
		public void SetItemsAsSubmitError(IEnumerable<string> syncIds, string uploadId = null)
		{
			SetItemsAsSubmitErrorCore(syncIds, uploadId);
		}

		/// <summary>
		/// Marks the given items as having their contents be unknown
		/// by setting their states to <see cref="SyncItemState.ModifiedAfterEpoch"/>
		/// If an item is not in the {Synced | LocalUpdateError} state, it is skipped.
		/// </summary>
		/// <exception cref="ArgumentException">
		/// Thrown if an item is not in a mutable state.
		/// <see cref="SyncItemState.IsItemContentMutable(SyncItemState)"/>.
		/// </exception>
		public void SetItemsAsModifiedAfterEpoch(int? epoch)
		{
			SetItemsAsModifiedAfterEpochCore(epoch);
		}

		protected abstract void StoreUploadCore(string uploadId, IEnumerable<string> syncIds, DateTimeOffset time);
		/// <summary>
		/// Stores information about an upload, so that it can be cancelled.
		/// </summary>
		public void StoreUpload(string uploadId, IEnumerable<string> syncIds, DateTimeOffset time)
		{
			StoreUploadCore(uploadId, syncIds, time);
		}

		protected abstract void DeleteUploadCore(string uploadId);
		/// <summary>
		/// Cleans up the upload info for the specified upload.
		/// </summary>
		/// <remarks>
		/// Note that this may be done after storing the result of an upload, or if the upload is known to have been cancelled.
		/// </remarks>
		public void DeleteUpload(string uploadId)
		{
			DeleteUploadCore(uploadId);
		}

		protected abstract ReadOnlyCollection<string> GetUploadsCore(DateTimeOffset? olderThan);
		/// <summary>
		/// Gets the identifiers of all uploads that took place more than 1 day ago.
		/// </summary>
		public ReadOnlyCollection<string> GetExpiredUploads()
		{
			return GetUploadsCore(DateTimeOffset.Now.AddDays(-1));
		}

		public ReadOnlyCollection<string> GetUploads()
		{
			return GetUploadsCore(null);
		}

		protected abstract string GetServerIdCore();
		protected abstract void SetServerIdCore(string serverId);
		/// <summary>
		/// Gets or sets the sync server id for the repository. This corresponds
		/// to the sync target.
		/// </summary>
		public string GetServerId()
		{
			return GetServerIdCore();
		}
		public void SetServerId(string serverId)
		{
			SetServerIdCore(serverId);
		}

		protected abstract string GetClientIdCore();
		protected abstract void SetClientIdCore(string clientId);
		/// <summary>
		/// Gets or sets the client id for the repository. This identifies
		/// this device in the context of the sync target.
		/// </summary>
		/// <remarks>
		/// The client id is optional and may be null. If it is set to a
		/// non-null value, it should be globally unique (i.e. constructed
		/// by generating a new Guid with <see cref="System.Guid.NewGuid()"/>.)
		/// Clients must not modify this value when it is already set, but
		/// may set it only when it is null.
		/// </remarks>
		public string GetClientId()
		{
			return GetClientIdCore();
		}
		public void SetClientId(string clientId)
		{
			SetClientIdCore(clientId);
		}

		protected abstract string GetMilestoneCore();
		protected abstract void SetMilestoneCore(string milestone);
		/// <summary>
		/// Gets or sets the most recent milestone, if any. The value is
		/// expected to be opaque except in relation to the server --
		/// clients do not consult this value directly, but only through
		/// APIs and interfaces meant to manipulate it.
		/// </summary>
		/// <remarks>
		/// The milestone is optional and may be null.
		/// Modification of this metadata by a client at any time other
		/// than the indicated times listed in the implementation may
		/// result in loss of user data.
		/// </remarks>
		public string GetMilestone()
		{
			return GetMilestoneCore();
		}
		public void SetMilestone(string milestone)
		{
			SetMilestoneCore(milestone);
		}

		protected abstract string GetServerRevisionCore();
		protected abstract void SetServerRevisionCore(string serverRevision);
		/// <summary>
		/// Gets or sets the server revision, if any. The value is
		/// expected to be opaque except in relation to the server --
		/// clients do not consult this value directly, but only through
		/// APIs and interfaces meant to manipulate it.
		/// </summary>
		/// <remarks>
		/// The server revision is optional and may be null.
		/// Modification of this metadata by a client at any time other
		/// than the indicated times listed in the implementation may
		/// result in loss of user data.
		/// </remarks>
		public string GetServerRevision()
		{
			return GetServerRevisionCore();
		}
		public void SetServerRevision(string serverRevision)
		{
			SetServerRevisionCore(serverRevision);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
