/*
 * Runs one sync pass between a local repository and a document server. A lock-guarded flag stops
 * overlapping passes. Each pass sets up the client and server ids, then loops: it uploads pending
 * items, retries items whose download failed, and downloads the latest items until no resync is
 * pending. Subclasses supply item creation, upload batching, parent-item downloads, bad-request
 * handling and sync-id validation. Statuses are merged so the first error sticks, and the merged
 * status is mapped to a SyncResult. User-event updates that name this client's ShortName are
 * forwarded as download requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Libronix.Utility;
using Libronix.Utility.IfNotNull;
using Libronix.Utility.Json;
using Libronix.Utility.Logging;
using Libronix.Utility.Threading;
using Lorvinix.Sync.Client;
using Lorvinix.Sync.V3.Responses;
using Newtonsoft.Json;

namespace Lorvinix.Sync.V3
{
	public abstract class SyncV3Client : ISyncClient
	{
		/// <summary>
		/// NeedsResync has no entry here, so Map accepts only the other five statuses.
		/// </summary>
		static readonly Dictionary<SyncStatus, SyncResult> s_resultMappings = new()
		{
			{ SyncStatus.Success, SyncResult.Success },
			{ SyncStatus.ClientError, SyncResult.ClientError },
			{ SyncStatus.ServerError, SyncResult.ServerError },
			{ SyncStatus.FatalError, SyncResult.FatalError },
			{ SyncStatus.ServerUnavailable, SyncResult.ServerUnavailable }
		};
		static readonly Logger s_log = LogManager.GetLogger("SyncV3Client");

		/// <summary>
		/// NeedsResync is not an error; it tells the sync loop to start the pass again from the
		/// upload step.
		/// </summary>
		protected enum SyncStatus
		{
			Success = 0,
			ClientError = 1,
			ServerError = 2,
			FatalError = 3,
			ServerUnavailable = 4,
			NeedsResync = 5
		}

		/// <summary>
		/// The one-argument constructor leaves SyncItem null and is used for failures; the
		/// two-argument one requires a non-null item.
		/// </summary>
		protected sealed class DownloadResult
		{
			public DownloadResult(SyncStatus status)
			{
				Status = status;
			}

			public DownloadResult(SyncStatus status, SyncItem syncItem)
			{
				Status = status;
				SyncItem = syncItem ?? throw new ArgumentNullException(nameof(syncItem));
			}

			public SyncStatus Status { get; }
			public SyncItem SyncItem { get; }
		}

		/// <summary>
		/// Read and written only under m_syncClientStatusLock.
		/// </summary>
		enum SyncClientStatus
		{
			NotSyncing = 0,
			Syncing = 1
		}

		readonly DocumentClient m_client;
		/// <summary>
		/// Called once per SyncAsync; the repository it returns is disposed when that pass ends.
		/// </summary>
		readonly Func<SyncClientRepository> m_openRepository;
		readonly object m_syncClientStatusLock;
		readonly IUserEventManager m_userEventManager;
		SyncClientStatus m_syncClientStatus;
		/// <summary>
		/// Backing delegate for SyncDownloadRequested; whether it is null decides whether this
		/// client listens to the user event manager.
		/// </summary>
		EventHandler m_syncDownloadRequested;

		/// <summary>
		/// Only openRepository is checked for null; userEventManager may be null, and every use of
		/// it checks first.
		/// </summary>
		protected SyncV3Client(Func<SyncClientRepository> openRepository, DocumentClient client, TimeSpan? syncUploadDelay, IUserEventManager userEventManager)
		{
			m_syncClientStatusLock = new object();
			m_openRepository = openRepository ?? throw new ArgumentNullException(nameof(openRepository));
			m_client = client;
			SyncUploadDelay = syncUploadDelay;
			m_userEventManager = userEventManager;
			m_syncClientStatus = SyncClientStatus.NotSyncing;
		}

		public event EventHandler SyncStarted;
		public event EventHandler SyncFinished;
		public event EventHandler SyncUploadRequested;

		/// <summary>
		/// The client subscribes to the user event manager when the first handler is added and
		/// unsubscribes when the last one is removed, so it listens only while someone wants
		/// download requests.
		/// </summary>
		public event EventHandler SyncDownloadRequested
		{
			add
			{
				if (m_syncDownloadRequested == null && m_userEventManager != null)
					m_userEventManager.Updated += UserEventManagerOnUpdated;

				m_syncDownloadRequested += value;
			}
			remove
			{
				m_syncDownloadRequested -= value;

				if (m_syncDownloadRequested == null && m_userEventManager != null)
					m_userEventManager.Updated -= UserEventManagerOnUpdated;
			}
		}

		protected abstract string ShortNameCore { get; }

		public string ShortName => ShortNameCore;

		public TimeSpan? SyncUploadDelay { get; }

		protected Logger Log => s_log;

		/// <summary>
		/// Always reports no mismatch without looking at its arguments.
		/// </summary>
		public bool DetectMismatches(IWorkState state, SyncMismatchBehavior mismatchBehavior, ISyncMismatchReporter mismatchReporter)
		{
			return false;
		}

		protected abstract Task<SyncStatus> CreateNewItemsAsync(SyncClientRepository repository, string serverId, string clientId, IWorkState workState);
		protected abstract IEnumerable<ReadOnlyCollection<SyncItem>> GetBatchedItemsToSubmit(SyncClientRepository repository, bool includeErrorItems, int? maxItems);

		public void RaiseSyncUpRequested(object obj, EventArgs args)
		{
			EventHandlerUtility.Raise(SyncUploadRequested, this);
		}

		public async Task<SyncResult> SyncAsync(SyncPurpose purpose, SyncRestrictions restrictions, IWorkState workState)
		{
			// The check and the set happen under one lock, so of two callers racing here only one
			// can start a pass; the other gets InvalidOperationException.
			lock (m_syncClientStatusLock)
			{
				if (m_syncClientStatus == SyncClientStatus.Syncing)
					throw new InvalidOperationException("SyncClient is already syncing.");
				m_syncClientStatus = SyncClientStatus.Syncing;
			}

			OnSyncStarted();
			EventHandlerUtility.Raise(SyncStarted, this);

			// Disposing this scope resets the flag and raises SyncFinished on every exit from the
			// block, including early returns and exceptions.
			using (Scope.Create(() =>
				{
					lock (m_syncClientStatusLock)
					{
						m_syncClientStatus = SyncClientStatus.NotSyncing;
					}
					OnSyncFinished();
					EventHandlerUtility.Raise(SyncFinished, this);
				}))
			{
				using (var repository = m_openRepository())
				{
					var beginSyncStatus = await BeginSync(repository, workState).ConfigureAwait(false);
					// Cancellation is reported as ClientError everywhere in the pass.
					if (workState.Canceled)
						return SyncResult.ClientError;
					if (beginSyncStatus != SyncStatus.Success)
					{
						s_log.Error($"Error calling BeginSync: {beginSyncStatus}.");
						return Map(beginSyncStatus);
					}

					// The client id is created once as a lower-case GUID without dashes and kept
					// in the repository for later passes.
					if (repository.GetClientId() == null)
						repository.SetClientId(GuidUtility.ToLowerNoDashString(Guid.NewGuid()));

					// The server id is fetched only when the repository has none; a failed request
					// is turned into a status by HandleResponseErrorsAsync.
					if (repository.GetServerId() == null)
					{
						var serverIdResponse = await m_client.GetServerIdAsync().ConfigureAwait(false);
						if (serverIdResponse.OK == null)
						{
							s_log.Error("Error while requesting serverId.");
							return Map(await HandleResponseErrorsAsync(repository, serverIdResponse).ConfigureAwait(false));
						}

						repository.SetServerId(serverIdResponse.OK.ServerId);
					}

					// Each loop pass uploads, handles earlier download errors, then downloads. A
					// NeedsResync from the upload or error-item step restarts the pass at once
					// without merging into syncStatus, so a recovery is not counted as an error.
					var syncStatus = SyncStatus.Success;
					var shouldRetryErrors = purpose.ShouldRetryErrors();
					for (;;)
					{
						if (workState.Canceled)
							return SyncResult.ClientError;
						if (restrictions.HasFlag(SyncRestrictions.DisallowUpload))
						{
							s_log.Info($"Skipping sync up because {nameof(SyncRestrictions)}.{nameof(SyncRestrictions.DisallowUpload)} is set.");
						}
						else
						{
							var syncUpStatus = await SyncUpAsync(repository, shouldRetryErrors, workState).ConfigureAwait(false);
							if (syncUpStatus == SyncStatus.NeedsResync)
								continue;
							syncStatus = MergeStatus(syncStatus, syncUpStatus);
						}

						if (!purpose.ShouldDownload())
							break;

						var downloadErrorItemList = repository.GetDownloadErrorItemIds();
						if (downloadErrorItemList.Count != 0)
						{
							s_log.Warn("Found {0} download error item IDs (shouldRetryErrors={1}): {2}",
								downloadErrorItemList.Count, shouldRetryErrors, downloadErrorItemList.Take(100).Join(","));
						}

						// When errors are not retried, any existing download-error items count as
						// ServerError without contacting the server.
						var downloadErrorItemsStatus = shouldRetryErrors ? await DownloadErrorItemsAsync(repository, downloadErrorItemList, workState).ConfigureAwait(false)
							: downloadErrorItemList.Any() ? SyncStatus.ServerError : SyncStatus.Success;
						if (downloadErrorItemsStatus == SyncStatus.NeedsResync)
							continue;
						syncStatus = MergeStatus(syncStatus, downloadErrorItemsStatus);

						var syncDown = purpose.ShouldDownload();
						string serverRevision = null;
						// The revision shortcut applies only when a user event manager exists and
						// its LastUpdateSucceeded is not false. A missing event revision becomes
						// "initial". If it equals the stored revision and the purpose is not
						// Refresh, the download is skipped.
						if (syncDown && m_userEventManager is { LastUpdateSucceeded: not false })
						{
							serverRevision = m_userEventManager.GetEventRevision(ShortName).IfNotNull(x => GuidUtility.ToLowerNoDashString(x)) ?? "initial";
							if (serverRevision == repository.GetServerRevision() && purpose != SyncPurpose.Refresh)
								syncDown = false;
						}

						if (syncDown)
						{
							var syncDownStatus = await SyncDownAsync(repository, workState).ConfigureAwait(false);
							// The revision is stored only after a successful download, so a failed
							// download is tried again on the next pass.
							if (syncDownStatus == SyncStatus.Success && serverRevision != null)
								repository.SetServerRevision(serverRevision);
							syncStatus = MergeStatus(syncStatus, syncDownStatus);
						}

						// Expired uploads are dropped. The loop runs again if any were dropped or
						// if the download returned NeedsResync. On the next pass MergeStatus lets
						// the new status replace NeedsResync.
						var expiredUploads = repository.GetExpiredUploads();
						foreach (var expiredUpload in expiredUploads)
							repository.DeleteUpload(expiredUpload);

						if (!expiredUploads.Any() && syncStatus != SyncStatus.NeedsResync)
							break;
					}

					// A successful pass is still downgraded while the repository holds failed
					// items. Submit errors are checked first and give ClientError; download errors
					// give ServerError.
					if (syncStatus == SyncStatus.Success && repository.HasItemsWithState(SyncItemState.SubmitError))
						syncStatus = SyncStatus.ClientError;
					else if (syncStatus == SyncStatus.Success && repository.HasItemsWithState(SyncItemState.DownloadError))
						syncStatus = SyncStatus.ServerError;

					return Map(syncStatus);
				}
			}
		}

		protected virtual Task<SyncStatus> BeginSync(SyncClientRepository repository, IWorkState workState)
		{
			return Task.FromResult(SyncStatus.Success);
		}

		protected virtual Task<bool> DownloadManyMissingParentItemsAsync(SyncClientRepository repository, IEnumerable<SyncItem> syncItems)
		{
			return Task.FromResult(false);
		}

		protected abstract Task<SyncStatus> DownloadMissingParentItemsAsync(SyncClientRepository repository, SyncItem syncItem);

		protected virtual SyncStatus HandleConflict(SyncClientRepository repository, ConflictingItem conflict, string uploadResultId)
		{
			repository.IntegrateItem(conflict.Recommended, uploadResultId);
			return SyncStatus.Success;
		}

		protected abstract SyncStatus HandleBadRequest(BadRequestResponse badRequest);

		protected virtual void OnSyncStarted()
		{
		}

		protected virtual void OnSyncFinished()
		{
		}

		/// <summary>
		/// Checks run in a fixed order: unavailable, then not found, then bad request. Anything
		/// else is ClientError.
		/// </summary>
		protected async Task<SyncStatus> HandleResponseErrorsAsync(SyncClientRepository repository, DocumentClient.DocumentResponse response)
		{
			if (response.UnavailableResponse != null)
			{
				Log.Warn(StringUtility.FormatInvariant("The server is unavailable. Code: {0}", response.UnavailableResponse.Code));
				return SyncStatus.ServerUnavailable;
			}

			if (response.NotFound)
			{
				Log.Error("The requested resource was not found.");
				return SyncStatus.ClientError;
			}

			if (response.BadRequestResponse != null)
			{
				// The subclass returns Success to mean the bad request is a server-id mismatch and
				// recovery should continue; any other status is returned as is.
				var errorStatus = HandleBadRequest(response.BadRequestResponse);
				if (errorStatus != SyncStatus.Success)
				{
					s_log.Error("Error while handling bad request.");
					return errorStatus;
				}

				Log.Error("ServerId mismatch. Beginning disaster recovery.");

				var serverIdResponse = await m_client.GetServerIdAsync().ConfigureAwait(false);
				if (serverIdResponse.OK == null)
				{
					Log.Error("Error while requesting serverId.");
					return SyncStatus.ClientError;
				}

				var previousServerId = repository.GetServerId();
				// The epoch of the old server id is looked up in the server's previous ids. If the
				// old id is not listed, previousEpoch is null and is passed on that way.
				var previousEpoch = serverIdResponse.OK.PreviousIds.EmptyIfNull().SingleOrDefault(x => x.ServerId == previousServerId).IfNotNull(x => (int?) x.Epoch);
				repository.SetItemsAsModifiedAfterEpoch(previousEpoch);

				repository.SetServerId(serverIdResponse.OK.ServerId);
				// The new server id is stored before NeedsResync is returned, so the restarted
				// pass talks to the new server.
				return SyncStatus.NeedsResync;
			}

			s_log.Error("An unknown error has occurred.");
			return SyncStatus.ClientError;
		}

		/// <summary>
		/// Submits the batched items. When the server rejects a batch as too large, the cap is
		/// halved and the batches are enumerated again. Example: a rejected batch of 40 gives caps
		/// of 20, 10, 5, 2 and then 1. When a single item is still rejected, it is marked as a
		/// submit error and skipped, and the cap is cleared.
		/// </summary>
		async Task<SyncStatus> SyncUpAsync(SyncClientRepository repository, bool includeErrorItems, IWorkState workState)
		{
			var serverId = repository.GetServerId();
			var clientId = repository.GetClientId();

			// Fails the whole upload step before anything is submitted if item creation does not
			// succeed.
			var createNewItemsStatus = await CreateNewItemsAsync(repository, serverId, clientId, workState).ConfigureAwait(false);
			if (createNewItemsStatus != SyncStatus.Success)
			{
				s_log.Error("Error while creating new items.");
				return createNewItemsStatus;
			}

			int? maxItemCountToSubmit = null;
			var itemsToSkip = new HashSet<string>();
			bool shouldRetry;
			do
			{
				shouldRetry = false;

				// Items skipped in earlier rounds are filtered out of every batch, so an item is
				// not sent again after it has failed.
				foreach (var batch in GetBatchedItemsToSubmit(repository, includeErrorItems, maxItemCountToSubmit).Select(x => x.Where(y => !itemsToSkip.Contains(y.RenderedSyncId)).ToReadOnlyCollection()))
				{
					if (workState.Canceled)
						return SyncStatus.ClientError;

					if (batch.Count == 0)
						continue;

					var batchSyncIds = batch.Select(x => x.RenderedSyncId).ToReadOnlyCollection();
					var submitResponse = await m_client.SubmitItemsAsync(serverId, clientId, batch).ConfigureAwait(false);
					if (submitResponse.RequestEntityTooLarge)
					{
						// The first too-large reply seeds the cap from the size of the rejected
						// batch; Math.Max keeps the halving at least 1, so 3 becomes 1.
						if (maxItemCountToSubmit == null)
							maxItemCountToSubmit = batch.Count;

						if (maxItemCountToSubmit != 1)
						{
							maxItemCountToSubmit = Math.Max(1, maxItemCountToSubmit.Value / 2);
							// Leaving the foreach with a non-null cap makes the do-while ask for
							// new batches under the smaller cap.
							break;
						}

						repository.SetItemsAsSubmitError(batchSyncIds);
						itemsToSkip.Add(batchSyncIds.Single());
						maxItemCountToSubmit = null;
						shouldRetry = true;
						break;
					}

					// Any reply that is not too large clears the cap. The batches already being
					// enumerated keep the cap they were requested with.
					maxItemCountToSubmit = null;

					if (submitResponse.Accepted != null)
					{
						// Accepted batches are recorded with their upload id and time. A later
						// download reports the upload's results, and GetExpiredUploads can later
						// find and drop it.
						repository.StoreUpload(submitResponse.Accepted.UploadId, batchSyncIds, DateTimeOffset.UtcNow);
						continue;
					}

					s_log.Error("Error while submitting items.");
					var submitError = await HandleResponseErrorsAsync(repository, submitResponse).ConfigureAwait(false);
					// Server-side or recovery statuses abort the upload step; a ClientError marks
					// the batch as submit errors and skips its items.
					if (submitError != SyncStatus.ClientError)
						return submitError;
					if (submitError == SyncStatus.ClientError)
					{
						repository.SetItemsAsSubmitError(batchSyncIds);
						itemsToSkip.AddRange(batchSyncIds);
					}
				}
			} while (maxItemCountToSubmit != null || shouldRetry);

			// Any skipped item makes the whole upload step a ClientError.
			return itemsToSkip.Any() ? SyncStatus.ClientError : SyncStatus.Success;
		}

		/// <summary>
		/// Downloads earlier failures again in batches. If any result asks for a resync, the step
		/// returns NeedsResync before anything is integrated. Otherwise only successes are
		/// integrated and the statuses are merged, so the first failure sets the result.
		/// </summary>
		async Task<SyncStatus> DownloadErrorItemsAsync(SyncClientRepository repository, IEnumerable<string> downloadErrorItems, IWorkState workState)
		{
			var status = SyncStatus.Success;
			if (workState.Canceled)
				return SyncStatus.ClientError;

			var downloadErrorItemList = downloadErrorItems.ToReadOnlyCollection();
			var downloadResults = await TryBatchDownloadAsync(repository, downloadErrorItemList).ConfigureAwait(false);
			if (downloadResults.Any(x => x.Status == SyncStatus.NeedsResync))
				return SyncStatus.NeedsResync;
			repository.IntegrateItems(downloadResults.Where(x => x.Status == SyncStatus.Success).Select(x => x.SyncItem));

			// TryBatchDownloadAsync returns one result per id in input order, so the index pairs
			// each result with its sync id for logging.
			var index = 0;
			foreach (var downloadResult in downloadResults)
			{
				status = MergeStatus(status, downloadResult.Status);
				if (downloadResult.Status != SyncStatus.Success)
					s_log.Error("Error while downloading previous error item. SyncId: {0}", downloadErrorItemList[index]);
				index++;
			}

			return status;
		}

		/// <summary>
		/// Pages through the latest server changes. For each upload result it marks items as
		/// synced, downloads items it lacks, records errors, applies conflicts and deletes the
		/// upload. It then integrates the downloaded items, resubmits requested items and saves the
		/// page's milestone. Result precedence is NeedsResync, then ServerError, then Success.
		/// </summary>
		async Task<SyncStatus> SyncDownAsync(SyncClientRepository repository, IWorkState workState)
		{
			var serverId = repository.GetServerId();
			if (serverId == null)
			{
				s_log.Error("Server ID was unknown. Skipping sync down.");
				return SyncStatus.ClientError;
			}

			var needsResync = false;
			var serverError = false;

			// Download new items.
			var downloadedItemIds = new HashSet<string>();
			// Each task is awaited before the iterator is advanced; RetrieveAllLatestItems relies
			// on this.
			foreach (var getItemsTask in RetrieveAllLatestItems(repository, m_client))
			{
				if (workState.Canceled)
					return SyncStatus.ClientError;

				var latestItems = await getItemsTask.ConfigureAwait(false);
				if (latestItems.OK == null)
				{
					s_log.Error("Error while retrieving new items from the server.");
					return await HandleResponseErrorsAsync(repository, latestItems).ConfigureAwait(false);
				}

				foreach (var uploadResult in latestItems.OK.Uploads.EmptyIfNull())
				{
					if (workState.Canceled)
						return SyncStatus.ClientError;

					var successfulItems = uploadResult.Success.EmptyIfNull().ToReadOnlyCollection();
					if (successfulItems.Any(x => !IsValidSyncId(x.Id)))
					{
						s_log.Error("The server returned a success upload result with an invalid SyncId.");
						return SyncStatus.ServerError;
					}

					var missingItems = new List<string>();

					// Only bother to get the data when we don't already have it.
					var shouldDownloadServerRevision = new ReadOnlyCollection<SyncItemState>(new[] { SyncItemState.None, SyncItemState.Synced, SyncItemState.DownloadError });

					foreach (var successfulItem in successfulItems)
					{
						// SetItemAsSynced returns the item's state. Only the listed states lead to
						// a fresh download of the server copy.
						var syncItemState = repository.SetItemAsSynced(successfulItem.Id, successfulItem.Version, successfulItem.Epoch, uploadResult.Id);
						if (shouldDownloadServerRevision.Contains(syncItemState))
						{
							// downloadedItemIds spans all pages of this pass, so an item named in
							// several upload results is downloaded once.
							if (!downloadedItemIds.Contains(successfulItem.Id))
							{
								missingItems.Add(successfulItem.Id);
								downloadedItemIds.Add(successfulItem.Id);
							}
						}
					}

					// We need to download new copies of items where we just learned what their server revisions are.
					if (missingItems.Count != 0)
					{
						s_log.Warn("{0} items from upload {1} must be downloaded.", missingItems.Count, uploadResult.Id);
						if (workState.Canceled)
							return SyncStatus.ClientError;

						// Any single failed download aborts the whole download step with that
						// item's status.
						var missingGetItemResult = await TryBatchDownloadAsync(repository, missingItems).ConfigureAwait(false);
						for (var i = 0; i < missingGetItemResult.Count; i++)
						{
							if (missingGetItemResult[i].Status != SyncStatus.Success)
							{
								s_log.Error("Error while downloading missing item. SyncId: {0}", missingItems[i]);
								return missingGetItemResult[i].Status;
							}
						}
						repository.IntegrateItems(missingGetItemResult.Select(x => x.SyncItem));
					}

					var errorItems = uploadResult.Errors.EmptyIfNull().ToReadOnlyCollection();
					if (errorItems.Any(x => !IsValidSyncId(x.Id)))
					{
						s_log.Error("The server returned an error upload result with an invalid SyncId.");
						return SyncStatus.ServerError;
					}

					if (errorItems.Count != 0)
					{
						s_log.Warn("Upload {0} had {1} errors: {2}", uploadResult.Id, errorItems.Count,
							string.Join("; ", errorItems.Take(10).Select(x => StringUtility.FormatInvariant("{0}: {1}", x.ErrorCode, x.Message))));
					}

					// Called even when errorItems is empty, with the upload id attached.
					repository.SetItemsAsSubmitError(errorItems.Select(x => x.Id), uploadResult.Id);

					// All four versions of every conflict are checked first, so no conflict is
					// applied if any version failed validation.
					var invalidConflictingItems = uploadResult.Conflicts.EmptyIfNull()
						.SelectMany(conflict => new[] { conflict.Conflict, conflict.Original, conflict.Recommended, conflict.Submitted }).OfType<InvalidSyncItem>().ToReadOnlyCollection();
					if (invalidConflictingItems.Any())
					{
						s_log.Error("SyncItems did not pass validation.{0}{1}",
							Environment.NewLine, invalidConflictingItems.Select(item => StringUtility.FormatInvariant("SyncId: {0}; Errors: {1}", item.RenderedSyncId, item.ValidationErrors.Join(Environment.NewLine))).Join(Environment.NewLine));
						return SyncStatus.ServerError;
					}

					// Handle conflicts.
					foreach (var conflict in uploadResult.Conflicts.EmptyIfNull())
					{
						var conflictStatus = HandleConflict(repository, conflict, uploadResult.Id);
						if (conflictStatus != SyncStatus.Success)
						{
							s_log.Error("Error while handling conflict. UploadId: {0}", uploadResult.Id);
							return conflictStatus;
						}

						// Each handled conflict forces a resync so the resolved items are uploaded
						// again.
						needsResync = true;
					}

					repository.DeleteUpload(uploadResult.Id);
				}

				var invalidItems = latestItems.OK.Items.EmptyIfNull().OfType<InvalidSyncItem>().ToReadOnlyCollection();
				if (invalidItems.Any(x => !IsValidSyncId(x.RenderedSyncId)))
				{
					s_log.Error("The server returned a download item with an invalid SyncId.");
					return SyncStatus.ServerError;
				}

				// Items that failed validation are still integrated but make the step end in
				// ServerError; items with bad sync ids abort it instead.
				if (invalidItems.Any())
				{
					serverError = true;
					s_log.Error($"The server returned {invalidItems.Count} items that failed validation.");
					foreach (var invalidItem in invalidItems)
						s_log.Error("Item ID: " + invalidItem.RenderedSyncId + ". Validation errors:" + Environment.NewLine + invalidItem.ValidationErrors.Join(Environment.NewLine));
					repository.IntegrateItems(invalidItems);
				}

				var downloadedItems = latestItems.OK.Items.EmptyIfNull().Except(invalidItems).ToList();
				if (downloadedItems.Count != 0)
				{
					// If the subclass handles parent items in bulk and returns true, all items are
					// integrated together; otherwise each item's parents are fetched before the
					// item itself.
					if (await DownloadManyMissingParentItemsAsync(repository, downloadedItems).ConfigureAwait(false))
					{
						repository.IntegrateItems(downloadedItems);
					}
					else
					{
						foreach (var downloadedItem in downloadedItems)
						{
							if (workState.Canceled)
								return SyncStatus.ClientError;
							await DownloadMissingParentItemsAsync(repository, downloadedItem).ConfigureAwait(false);
							repository.IntegrateItem(downloadedItem);
						}
					}
				}

				// Upload requested items.
				var requests = latestItems.OK.Requests.EmptyIfNull().ToReadOnlyCollection();
				if (requests.Any(x => !IsValidSyncId(x)))
				{
					s_log.Error("The server requested an item with an invalid SyncId.");
					return SyncStatus.ServerError;
				}

				if (requests.Count != 0)
				{
					// Requested items are fetched from the repository and sent in one submission.
					var itemsToSubmit = repository.GetRequestedItems(latestItems.OK.Requests).ToReadOnlyCollection();
					if (workState.Canceled)
						return SyncStatus.ClientError;
					var submitResponse = await m_client.SubmitItemsAsync(serverId, repository.GetClientId(), itemsToSubmit).ConfigureAwait(false);
					if (submitResponse.Accepted == null)
					{
						s_log.Error("Error while submitting requested items to the server.");
						return await HandleResponseErrorsAsync(repository, submitResponse).ConfigureAwait(false);
					}
				}

				// The milestone is saved after each page, so pages already processed are not
				// fetched again if a later page fails.
				repository.SetMilestone(latestItems.OK.Milestone);
			}
			return needsResync ? SyncStatus.NeedsResync : serverError ? SyncStatus.ServerError : SyncStatus.Success;
		}

		/// <summary>
		/// Maps one item response to a result. A missing OK body goes through the shared error
		/// handling, an InvalidSyncItem gives ServerError, and anything else is a success carrying
		/// the item.
		/// </summary>
		async Task<DownloadResult> CreateDownloadResultAsync(SyncClientRepository repository, string syncId, DocumentClient.SyncItemResponse response)
		{
			if (response.OK == null)
			{
				s_log.Error("Error while requesting specific item. SyncId: {0}", syncId);
				return new DownloadResult(await HandleResponseErrorsAsync(repository, response).ConfigureAwait(false));
			}

			if (response.OK is InvalidSyncItem responseItem)
			{
				s_log.Error("SyncItem did not pass validation. SyncId: {0}. Errors: {1}", syncId, responseItem.ValidationErrors.Join(Environment.NewLine));
				return new DownloadResult(SyncStatus.ServerError);
			}

			return new DownloadResult(SyncStatus.Success, response.OK);
		}

		abstract protected bool IsValidSyncId(string syncId);

		protected async Task<DownloadResult> TryDownloadAsync(SyncClientRepository repository, string syncId)
		{
			var response = await m_client.GetSyncItemAsync(syncId).ConfigureAwait(false);
			return await CreateDownloadResultAsync(repository, syncId, response).ConfigureAwait(false);
		}

		/// <summary>
		/// Requests items in batches of at most the client's MaxSyncItemBatchSize and pairs each
		/// response with its id by index. For example, 250 ids with a size of 100 give requests of
		/// 100, 100 and 50.
		/// </summary>
		protected async Task<ReadOnlyCollection<DownloadResult>> TryBatchDownloadAsync(SyncClientRepository repository, IEnumerable<string> syncIds)
		{
			var items = syncIds.ToReadOnlyCollection();
			var results = new List<DownloadResult>(items.Count);
			foreach (var syncIdBatch in items.EnumerateBatches(m_client.MaxSyncItemBatchSize))
			{
				var responses = await m_client.GetSyncItemBatchAsync(syncIdBatch).ConfigureAwait(false);
				for (var i = 0; i < syncIdBatch.Count; i++)
					results.Add(await CreateDownloadResultAsync(repository, syncIdBatch[i], responses[i]).ConfigureAwait(false));
			}

			return results.AsReadOnly();
		}

		/// <summary>
		/// Lazy iterator: a page request is issued only when the caller advances. Reading Result
		/// after the yield relies on the caller having awaited the task. Paging follows the
		/// returned milestone while the server reports Partial and stops at the first response
		/// without OK.
		/// </summary>
		static IEnumerable<Task<DocumentClient.LatestItemsResponse>> RetrieveAllLatestItems(SyncClientRepository repository, DocumentClient client)
		{
			var serverId = repository.GetServerId();
			var clientId = repository.GetClientId();

			var milestone = repository.GetMilestone();

			bool partial;

			do
			{
				var responseTask = client.GetLatestItemsAsync(serverId, clientId, milestone);
				yield return responseTask;

				var response = responseTask.Result;
				if (response.OK == null)
					break;

				partial = response.OK.Partial;
				milestone = response.OK.Milestone;
			}
			while (partial);
		}

		static SyncResult Map(SyncStatus status)
		{
			return s_resultMappings[status];
		}

		/// <summary>
		/// The first error sticks and anything else is replaced. For example, Success then
		/// ServerError gives ServerError, ServerError then ClientError keeps ServerError, and
		/// NeedsResync then Success gives Success.
		/// </summary>
		static SyncStatus MergeStatus(SyncStatus original, SyncStatus newer)
		{
			return new[] { SyncStatus.ClientError, SyncStatus.ServerError, SyncStatus.FatalError, SyncStatus.ServerUnavailable }.Contains(original) ? original : newer;
		}

		/// <summary>
		/// Raises a download request only when the updated event names include this client's
		/// ShortName.
		/// </summary>
		void UserEventManagerOnUpdated(object sender, GenericEventArgs<UserEventManagerUpdate> e)
		{
			if ((e.Value.ChangedEvents.EmptyIfNull()).Contains(ShortName))
				EventHandlerUtility.Raise(m_syncDownloadRequested, this);
		}
	}
}
