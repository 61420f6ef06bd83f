using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Libronix.Utility;
using Libronix.Utility.Threading;

namespace Lorvinix.Sync.Client
{
	public enum SyncClientExceptionErrorKind
	{
		Other,
		ServiceUnavailable,
		Unauthorized,
		WebServiceException
	}

	public enum SyncClientItemState
	{
		None,
		Modified,
		PendingSync,
		Synced,
		SubmitError,
		NeedsDownload,
		DownloadError
	}

	[ObjectiveCVisible]
	public enum SyncManagerState
	{
		Inactive = 0,  // The sync manager is completely inactive.  Not connected, not doing anything.  This is the initial state.  The sync manager will be in this state if the user is not logged in.
		Idle,          // The sync manager is not syncing.  We don't have any pending sync requests.  We aren't waiting to do anything.  The important thing here is that we aren't syncing, we aren't waiting to sync.
		Pending,       // The sync manager is not syncing (similar to idle) but we have pending sync requests.  We are waiting to do a sync.  We might be waiting for the upload or download delay.
		Syncing,       // The sync manager is actually syncing right now
		Error,
		Stopped
	}

	public enum SyncMismatchBehavior
	{
		Report,         //Just report that a mismatch happened, but not fix it
		Repair,         //Report that a mismatch happened but also repair the item so it doesn't happen again.  Only available when we're not 'detecting during every sync'.
	}

	[Flags]
	public enum SyncOptions
	{
		None = 0,
		RetryErrors = 1,     // Retry any items that got an error on a previous sync
	}

	[ObjectiveCVisible]
	public enum SyncPurpose
	{
		Normal = 0,          // A normal sync operation (one that is not startup, shutdown, upload, download, retry errors, or refresh)
		Startup,             // A sync operation at client startup
		Shutdown,            // A sync operation at client shutdown
		Upload,              // A sync operation to upload any pending changes
		Download,            // A sync operation to download any items the client doesn't have
		RetryErrors,         // A sync operation to retry any items that had an error on a previous sync
		Refresh              // A sync operation to fix any broken items
	}

	[Flags]
	public enum SyncRestrictions
	{
		None								= 0,
		DisallowUpload						= 1,  // no uploading of any type (so no shutdown uploads either)
	}

	public enum SyncResult
	{
		Success,
		ClientError,
		ServerError,
		FatalError,
		ServerUnavailable,
	}

	public interface ISyncClient
	{
		event EventHandler SyncUploadRequested;
		event EventHandler SyncDownloadRequested;

		string ShortName { get; }
		TimeSpan? SyncUploadDelay { get; }

		bool DetectMismatches(IWorkState state, SyncMismatchBehavior mismatchBehavior, ISyncMismatchReporter mismatchReporter);
	}

	public interface ISyncClientRepository
	{
		string ClientId { get; }
		string ServerId { get; }
		string SyncItemName { get; }

		void BeginSync();

		ReadOnlyCollection<SyncItem> GatherModifiedItems(SyncOptions options, IWorkState state);
		void IntegrateSubmitResult(SyncSubmitResult<SyncItem> result, SyncClientSyncResult syncResult, IWorkState state);

		SyncMilestones GetLastKnownMilestones();
		void IntegrateLatestPermissions(IEnumerable<SyncPermission> permissions, SyncMilestone? milestone, SyncClientSyncResult syncResult, IWorkState state);
		void IntegrateLatestItems(IEnumerable<SyncItem> items, SyncMilestone? milestone, SyncClientSyncResult syncResult, IWorkState state);
		ReadOnlyCollection<string> GetItemsNeedingDownload(SyncOptions options);

		void EndSync();

		void ResetServerId(string serverId);

		ReadOnlyCollection<string> GetSyncedItemIds();
		SyncItem GetSyncItem(string id);
		SyncClientItemState? GetSyncItemState(string id);
		void RepairSyncItem(string id);

		bool SupportsPatching();

		// for debug purposes only
		int CountSyncItemState(SyncClientItemState state);

		void DeleteItemsNeedingDownload(IEnumerable<string> itemIds);

		string GetServerRevision();
		void SetServerRevision(string revision);

		event EventHandler ItemModified;
	}

	public interface ISyncMismatchReporter
	{
		IDisposable BeginScopedReporting(string itemDescription);
		void OnMismatch(string clientItemDescription, string serverItemDescription);
	}

	public interface ISyncService
	{
		string ServerId { get; }

		void Connect(IWorkState state);
		SyncSubmitResult<SyncItem> SubmitItems(IEnumerable<SyncItem> items, SyncSubmitItemsSettings settings, IWorkState state);
		SyncLatestItemsResult<SyncItem> GetLatestItems(SyncMilestones milestones, SyncLatestItemsSettings settings, IWorkState state);
		void Disconnect(IWorkState state);
	}

	public interface ISyncSupportsExtendedMismatchReporting
	{
		bool DetectExtendedMismatches(IWorkState state, SyncItem clientItem, SyncItem serverItem, SyncMismatchBehavior mismatchBehavior, ISyncMismatchReporter reporter);
	}

	public interface IUserEventManager
	{
		Guid? GetEventRevision(string eventName);
		event EventHandler<GenericEventArgs<UserEventManagerUpdate>> Updated;
		bool? LastUpdateSucceeded { get; }
	}
}
