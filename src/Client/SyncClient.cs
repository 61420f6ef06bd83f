/*
 * Synchronizes a local repository of sync items with a remote sync service, and checks the two for
 * disagreement. A sync is one guarded pass: begin the repository's sync, upload modified items in
 * batches (repeating while the server leaves items unprocessed or reports conflicts), decide
 * whether a download is needed, page down the latest permissions and items until nothing new
 * arrives, then disconnect and end the repository's sync. If connecting reveals a new server ID,
 * the repository is reset and the whole pass starts over. Repository item changes and user-event
 * updates become upload and download request events, which are muted while a sync is starting. A
 * serializable exception type carries an error kind with its message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Libronix.Utility;
using Libronix.Utility.Json;
using Libronix.Utility.Logging;
using Libronix.Utility.Threading;

namespace Lorvinix.Sync.Client
{
    /// <summary>
    /// One repository/service pair; only one Sync may run at a time per instance, enforced through
    /// m_syncStage under m_syncStageLock, and uploaded-item milestones carry over between syncs in
    /// m_uploadedItemMilestones.
    /// </summary>
    public sealed class SyncClient
    {
        public string ShortName => m_repository.SyncItemName;

        public override string ToString()
        {
            return StringUtility.FormatInvariant("Repository = ({0}), Service = ({1})", m_repository, m_service);
        }

        /// <summary>
        /// Taken from settings; it is exposed here and not read anywhere else in this class.
        /// </summary>
        public TimeSpan? SyncUploadDelay => m_syncUploadDelay;

        /// <summary>
        /// Hooks the repository's ItemModified event only while at least one handler is attached:
        /// the first add subscribes and removing the last handler unsubscribes, so an unused client
        /// keeps no handler on the repository.
        /// </summary>
        public event EventHandler SyncUploadRequested
        {
            add
            {
                if (m_syncUploadRequested == null)
                    m_repository.ItemModified += RepositoryOnItemModified;
                m_syncUploadRequested += value;
            }
            remove
            {
                m_syncUploadRequested -= value;
                if (m_syncUploadRequested == null)
                    m_repository.ItemModified -= RepositoryOnItemModified;
            }
        }

        /// <summary>
        /// Same lazy subscription as SyncUploadRequested, but against the user event manager's
        /// Updated event, and only when a manager and a non-empty event name were supplied;
        /// otherwise handlers are stored but nothing raises them.
        /// </summary>
        public event EventHandler SyncDownloadRequested
        {
            add
            {
                if (m_syncDownloadRequested == null && m_userEventManager != null && !string.IsNullOrEmpty(m_userEventName))
                    m_userEventManager.Updated += UserEventManagerOnUpdated;
                m_syncDownloadRequested += value;
            }
            remove
            {
                m_syncDownloadRequested -= value;
                // The condition matches the add accessor, so unsubscribing mirrors exactly what
                // subscribing did.
                if (m_syncDownloadRequested == null && m_userEventManager != null && !string.IsNullOrEmpty(m_userEventName))
                    m_userEventManager.Updated -= UserEventManagerOnUpdated;
            }
        }

        public SyncClient(ISyncClientRepository repository, ISyncService service)
            : this(repository, service, null)
        {
        }

        /// <summary>
        /// Settings may be null, in which case there is no upload delay, the default submit count
        /// is used, the user-event shortcut is off and the logger is named SyncClient.
        /// </summary>
        public SyncClient(ISyncClientRepository repository, ISyncService service, SyncClientSettings settings)
        {
            m_repository = repository;
            m_service = service;
            // Patching support is fixed at construction; Sync may still turn patching off for a
            // single run.
            m_canPatch = repository.SupportsPatching();
            m_uploadedItemMilestones = new List<SyncMilestone>();
            m_syncStageLock = new object();

            if (settings != null)
            {
                m_syncUploadDelay = settings.SyncUploadDelay;
                m_maxItemsPerSubmit = settings.MaxItemsPerSubmit;
                m_userEventManager = settings.UserEventManager;
                m_userEventName = settings.UserEventName;
            }

            string loggerName = settings != null && !StringUtility.IsNullOrEmpty(settings.LoggerName) ? settings.LoggerName : "SyncClient";
            m_log = LogManager.GetLogger(loggerName);
        }

        /// <summary>
        /// Returns counts and elapsed time; cancellation through state ends early but still returns
        /// the partial result with ElapsedTime set. Throws InvalidOperationException if a sync on
        /// this instance is already in progress. A restart builds a fresh result, so counts from an
        /// abandoned attempt are dropped, while the stopwatch keeps running across restarts.
        /// </summary>
        public SyncClientSyncResult Sync(SyncPurpose purpose, SyncRestrictions restrictions, IWorkState state)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            SyncClientSyncResult result;

            // Restart target after a server ID change; jumping out of the try still runs the
            // finally, so the previous connection and repository sync are closed before the next
            // attempt.
            retry:
            for (;;)
            {
                // Reset for each attempt so the finally block undoes only the steps this attempt
                // reached.
                m_beganSync = false;
                m_isConnected = false;

                lock (m_syncStageLock)
                {
                    if (m_syncStage != SyncStage.NotSyncing)
                        throw new InvalidOperationException("SyncClient is already syncing.");

                    // AboutToSync mutes the request events while BeginSync and the error counts
                    // run, so changes made there don't raise another sync request.
                    m_syncStage = SyncStage.AboutToSync;
                }

                result = new SyncClientSyncResult();
                try
                {
                    m_log.Debug(StringUtility.FormatInvariant("Starting sync for {0}.", ShortName));
                    m_repository.BeginSync();
                    m_beganSync = true;

                    // When errors are not retried, the counts of items already in submit or
                    // download error go straight into the result.
                    var shouldRetryErrors = SyncPurposeUtility.ShouldRetryErrors(purpose);
                    if (!shouldRetryErrors)
                    {
                        result.UploadErrorCount = m_repository.CountSyncItemState(SyncClientItemState.SubmitError);
                        result.DownloadErrorCount = m_repository.CountSyncItemState(SyncClientItemState.DownloadError);
                    }

                    // Patching needs a known item revision; with no milestones or an item revision
                    // of 0, uploads are sent whole.
                    var usePatchingUpload = m_canPatch;
                    if (usePatchingUpload)
                    {
                        SyncMilestones knownMilestones = m_repository.GetLastKnownMilestones();
                        if (knownMilestones == null || (knownMilestones.ItemMilestone?.RevisionNumber ?? 0) == 0)
                            usePatchingUpload = false;
                    }

                    // triedFullUpload records whether the SyncOptions.None gather has run,
                    // didUpload feeds the later download decision, and totalUploadLoop counts
                    // repeated submit passes.
                    var triedFullUpload = false;
                    var didUpload = false;
                    var totalUploadLoop = 0;

                    for (;;)
                    {
                        // From here on the stage is Syncing, so repository modifications raise
                        // SyncUploadRequested again.
                        lock (m_syncStageLock)
                            m_syncStage = SyncStage.Syncing;

                        IList<SyncItem> submitItems = null;
                        var submitSettings = new SyncSubmitItemsSettings();
                        if (restrictions.HasFlag(SyncRestrictions.DisallowUpload))
                        {
                            m_log.Info("Skipping sync up because SyncRestrictions.DisallowSyncUp is set.");
                            submitItems = ListUtility.CreateReadOnlyCollection<SyncItem>();
                        }
                        else
                        {
                            // The first pass of a purpose that retries errors gathers items
                            // including errored ones and submits them unpatched. If that yields
                            // nothing, if errors aren't retried, or if the full gather already
                            // ran, a normal gather runs instead and may patch.
                            if (!triedFullUpload)
                            {
                                if (shouldRetryErrors)
                                    submitItems = m_repository.GatherModifiedItems(SyncOptions.RetryErrors, state);
                            }

                            if (submitItems != null && submitItems.Count > 0)
                            {
                                submitSettings.CanPatch = false;
                            }
                            else
                            {
                                triedFullUpload = true;
                                submitItems = m_repository.GatherModifiedItems(SyncOptions.None, state);
                                submitSettings.CanPatch = usePatchingUpload;
                            }
                        }

                        if (m_log.IsDebugEnabled)
                            m_log.Debug("Gathered modified items: [{0}]", StringUtility.Join(submitItems.ToStrings(), ", "));

                        // goto stop leaves through the finally, so disconnect and EndSync still
                        // happen.
                        if (state.Canceled)
                            goto stop;

                        bool retryUpload = false;
                        if (submitItems.Count > 0)
                        {
                            m_log.Info("Found {0} items to submit for {1}", submitItems.Count, ShortName);
                            didUpload = true;

                            // Batches are capped by count (the settings value, else 100) and by a
                            // total JSON byte size of 250,000.
                            var batchTracker = new BatchTracker<SyncItem>
                            {
                                MaxCountPerBatch = m_maxItemsPerSubmit ?? c_maxItemsPerSubmit,
                                MaxSizePerBatch = c_maxBytesPerSubmit,
                                ItemSizeGetter = x => x.ToJsonByteCount()
                            };

                            foreach (var batch in submitItems.EnumerateBatches(batchTracker.StartsNewBatch))
                            {
                                // The connection is made on the first batch; if the server ID
                                // changed, the repository has already been reset and the whole
                                // sync restarts.
                                if (!TryConnectToServer(state))
                                    goto retry;

                                SyncSubmitResult<SyncItem> serviceResult;
                                using (LogUtility.TimedInfo(m_log, "Submitting {0} of {1} items.", batch.Count, submitItems.Count))
                                    serviceResult = m_service.SubmitItems(batch, submitSettings, state);

                                m_log.Debug("Integrating submit result: {0}", serviceResult);
                                m_repository.IntegrateSubmitResult(serviceResult, result, state);

                                // Each accepted item is remembered with this submit's new revision
                                // number, so later downloads can report it as uploaded until the
                                // item milestone catches up.
                                if (serviceResult.SuccessfulItemIds.EmptyIfNull().Any())
                                    m_uploadedItemMilestones.AddRange(serviceResult.SuccessfulItemIds.Select(id => SyncMilestone.FromRevisionNumberAndItemId(serviceResult.NewRevisionNumber, id)));

                                int successCount = serviceResult.SuccessfulItemIds.EmptyIfNull().Count();
                                int conflictCount = serviceResult.Conflicts.EmptyIfNull().Count();
                                int errorCount = serviceResult.Errors.EmptyIfNull().Count();
                                m_log.Info("Integrated {0} successes, {1} conflicts, and {2} errors.", successCount, conflictCount, errorCount);

                                if (state.Canceled)
                                    goto stop;

                                // Example: a batch of 100 returning 95 successes, 3 conflicts and
                                // 1 error totals 99, so another pass is requested. The conflict
                                // branch applies only if no earlier batch in this pass set
                                // retryUpload, and the last branch adds one full gather after a
                                // successful retry-errors pass.
                                if (successCount + conflictCount + errorCount != batch.Count)
                                {
                                    // If some items were not processed by the server, upload again.
                                    m_log.Warn("Server processed {0} of {1} items; uploading again.", successCount + conflictCount + errorCount, batch.Count);
                                    retryUpload = true;
                                }
                                else if (conflictCount != 0 && !retryUpload)
                                {
                                    // If any items caused conflicts, upload again now that the
                                    // conflicts have been stored.
                                    m_log.Info("Server processed one or more conflicts; uploading again.");
                                    retryUpload = true;
                                }
                                else if (!triedFullUpload)
                                {
                                    // If this was an upload of retried items and the server responded
                                    // successfully, submit again in case there's more to upload.
                                    triedFullUpload = true;
                                    retryUpload = true;
                                }
                            }
                        }

                        // With the cap at 10, a tenth pass that still wants to retry raises
                        // totalUploadLoop to 10 and ends uploading, so there are at most ten
                        // submit passes.
                        if (!retryUpload)
                            break;

                        // Limit the number of submit requests per synchronization.
                        totalUploadLoop++;
                        if (totalUploadLoop == c_maxUploadLoopCount)
                            break;
                    }

                    // Only true when the cap stopped the loop, because a normal exit breaks before
                    // the counter is incremented.
                    if (totalUploadLoop == c_maxUploadLoopCount)
                        m_log.Warn("Uploaded items {0} times.", totalUploadLoop);

                    // Check for failed downloads that should be attempted again.
                    var requestedItemIds = m_repository.GetItemsNeedingDownload(shouldRetryErrors ? SyncOptions.RetryErrors : SyncOptions.None).ToSet();
                    if (requestedItemIds.Count > 0)
                        m_log.Info("Items for {0} needing download: [{1}]", ShortName, StringUtility.Join(requestedItemIds, ", "));

                    // This break leaves the outer restart loop, so cleanup runs and the method
                    // returns the result.
                    if (state.Canceled)
                        break;

                    // newServerRevision holds the user event's revision text; it is saved only if
                    // it differs from the stored one and the download loop completes with
                    // progress.
                    string newServerRevision = null;
                    var isServerRevisionNew = false;
                    var skipDownload = false;
                    // Optimization: Check the "latest revision" user event to see if
                    // the server revision has been changed since the last sync.
                    if (m_userEventManager != null && !string.IsNullOrEmpty(m_userEventName) &&
                        m_userEventManager.LastUpdateSucceeded != false)
                    {
                        // Comparing the stored revision with the event's, where "initial" stands
                        // for no event revision, lets an unchanged server skip the download unless
                        // there is local work.
                        string oldServerRevision = m_repository.GetServerRevision();
                        var eventRevision = m_userEventManager.GetEventRevision(m_userEventName);
                        newServerRevision = eventRevision == null ? "initial" : eventRevision.Value.ToLowerNoDashString();

                        if (oldServerRevision == newServerRevision)
                        {
                            // We may still need to download.
                            skipDownload = true;

                            // && binds tighter than ||, so this reads: a download purpose with
                            // items requested, or shutdown with uploads still awaiting milestones,
                            // or anything uploaded in this run, or a refresh.
                            if (SyncPurposeUtility.ShouldDownload(purpose) && requestedItemIds.Count != 0 ||
                                purpose == SyncPurpose.Shutdown && m_uploadedItemMilestones.Count != 0 ||
                                didUpload || purpose == SyncPurpose.Refresh)
                            {
                                // We should continue with the download step. During the
                                // download step, if no further progress is made, then we
                                // will just exit the sync and not touch the server revision.
                                skipDownload = false;
                            }
                        }
                        else
                        {
                            isServerRevisionNew = true;
                        }
                    }
                    else if (!SyncPurposeUtility.ShouldDownload(purpose) && !didUpload &&
                        m_uploadedItemMilestones.Count == 0)
                    {
                        // If we are shutting down and there are no uploaded items waiting to
                        // have their milestones updated, then we don't need to download anything.
                        skipDownload = true;
                    }

                    if (skipDownload)
                        break;

                    // A server ID change found here restarts the sync through continue, which runs
                    // the finally first; the upload step may already have connected.
                    if (!TryConnectToServer(state))
                        continue;

                    // Collects requested IDs that the server did return, so they are neither
                    // requested again nor counted against progress below.
                    var leakedItemIds = new HashSet<string>();
                    // A missing milestone set becomes an empty one, so the comparisons below never
                    // meet null.
                    SyncMilestones lastKnownMilestones = m_repository.GetLastKnownMilestones() ?? new SyncMilestones();
                    m_log.Debug("Got last known milestones: {0}", lastKnownMilestones);

                    if (state.Canceled)
                        break;

                    // Download items
                    m_log.Info("Downloading items for {0}", ShortName);
                    // Each round asks for changes after lastKnownMilestones, integrates
                    // permissions and then items, and advances the milestones; it ends when the
                    // server sends nothing or no progress is made.
                    for (;;)
                    {
                        // A null RequestedItemIds is sent when nothing is requested, and CanPatch
                        // reuses the upload step's decision.
                        var latestItemsSettings = new SyncLatestItemsSettings {
                            RequestedItemIds = requestedItemIds.NullIfEmpty(),
                            UploadedItemIds = m_uploadedItemMilestones.Select(x => x.ItemId),
                            CanPatch = usePatchingUpload
                        };

                        SyncLatestItemsResult<SyncItem> serviceResult;
                        using (LogUtility.TimedDebug(m_log, "Getting latest items", lastKnownMilestones))
                            serviceResult = m_service.GetLatestItems(lastKnownMilestones, latestItemsSettings, state);

                        if (m_log.IsDebugEnabled)
                            m_log.Debug("Got latest items: {0}", serviceResult.ToString().Truncate(10000));

                        var items = serviceResult.Items.EmptyIfNull().ToList();
                        var permissions = serviceResult.Permissions.EmptyIfNull().ToList();

                        if (state.Canceled)
                            goto stop;

                        m_log.Debug("Integrating latest permissions.");
                        m_repository.IntegrateLatestPermissions(permissions, serviceResult.PermissionMilestone, result, state);
                        if (permissions.Count != 0)
                            m_log.Info("Integrated {0} new permissions: [{1}]", permissions.Count, StringUtility.Join(permissions.Select(x => StringUtility.FormatInvariant("{{ {0}, {1} }}", x.Id, x.RevisionNumber)), ", "));

                        if (state.Canceled)
                            goto stop;

                        m_log.Debug("Integrating latest items.");
                        m_repository.IntegrateLatestItems(items, serviceResult.ItemMilestone, result, state);
                        if (items.Count != 0)
                            m_log.Info("Integrated {0} new items: [{1}]", items.Count, StringUtility.Join(items.Select(x => StringUtility.FormatInvariant("{{ {0}, {1} }}", x.Id, x.RevisionNumber)), ", "));

                        if (state.Canceled)
                            goto stop;

                        // Milestones are read again after integration; a change in either one
                        // shows that this response moved the client forward.
                        var newLastKnownMilestones = m_repository.GetLastKnownMilestones() ?? new SyncMilestones();
                        bool didGetNewItemsOrPermissions = newLastKnownMilestones.ItemMilestone != lastKnownMilestones.ItemMilestone ||
                            newLastKnownMilestones.PermissionMilestone != lastKnownMilestones.PermissionMilestone;
                        m_log.Info("{0} last known milestones: {1}", didGetNewItemsOrPermissions ? "New" : "Unchanged", newLastKnownMilestones);

                        // Pending uploads at or before the new item milestone are dropped, since
                        // the downloaded state now covers them.
                        if (m_uploadedItemMilestones.Count != 0)
                            m_uploadedItemMilestones.RemoveWhere(x => x <= newLastKnownMilestones.ItemMilestone);

                        // An empty reply ends the download; requested IDs still outstanding have
                        // no server copy, so their need-download marks are deleted.
                        if (items.Count == 0 && permissions.Count == 0)
                        {
                            if (requestedItemIds.Count == 0)
                                break;

                            // The client has marked the item(s) as needing download, but the server has no such items.
                            m_repository.DeleteItemsNeedingDownload(requestedItemIds);

                            break;
                        }

                        // Remember which of our requested items the server actually sent back.
                        if (requestedItemIds.Count != 0)
                        {
                            foreach (var downloadedItem in items)
                            {
                                if (requestedItemIds.Contains(downloadedItem.Id))
                                    leakedItemIds.Add(downloadedItem.Id);
                            }
                        }

                        // Check for more items that need download.
                        var newRequestedItemIds = m_repository.GetItemsNeedingDownload(shouldRetryErrors ? SyncOptions.RetryErrors : SyncOptions.None).ToSet();
                        if (newRequestedItemIds.Count != 0)
                            m_log.Info("Items now needing download: [{0}]", StringUtility.Join(newRequestedItemIds, ", "));

                        newRequestedItemIds.ExceptWith(leakedItemIds);

                        // If server milestones didn't change and these milestones lack the downloaded items,
                        // then we have a major problem and this is a dead end; don't keep going in circles.
                        if (newLastKnownMilestones.ItemMilestone == lastKnownMilestones.ItemMilestone &&
                            newLastKnownMilestones.PermissionMilestone == lastKnownMilestones.PermissionMilestone &&
                            newRequestedItemIds.SetEquals(requestedItemIds))
                        {
                            m_log.Error("Items and/or permissions were downloaded, but no progress was made.");
                            m_log.Error("Latest items: {0}", serviceResult.ToString().Truncate(10000));
                            // Counted as a download error, and the server revision is left unsaved
                            // so the next sync attempts the download again.
                            result.DownloadErrorCount++;

                            // Do not update the server revision.
                            isServerRevisionNew = false;

                            // Leave the failure items marked as failure items and allow the client to retry next session.
                            break;
                        }

                        requestedItemIds = newRequestedItemIds;
                        lastKnownMilestones = newLastKnownMilestones;

                        if (state.Canceled)
                            goto stop;
                    }

                    // Reached only after the download loop ends without cancellation or an
                    // exception, so an interrupted download keeps the old revision.
                    if (isServerRevisionNew)
                        m_repository.SetServerRevision(newServerRevision);
                }
                finally
                {
                    // Cleanup order is disconnect, end the repository sync, then reopen the stage;
                    // each step runs only if reached, so a throw from BeginSync or Connect causes
                    // no unmatched EndSync or Disconnect.
                    if (m_isConnected)
                    {
                        m_isConnected = false;
                        m_service.Disconnect(state);
                    }

                    if (m_beganSync)
                    {
                        m_beganSync = false;
                        m_repository.EndSync();
                    }

                    lock (m_syncStageLock)
                        m_syncStage = SyncStage.NotSyncing;

                    m_log.Debug("Done syncing.");
                }

                // Normal completion leaves the restart loop; restarts come only from goto retry
                // and continue.
                break;
            }

            stop:
            stopwatch.Stop();
            result.ElapsedTime = stopwatch.Elapsed;
            return result;
        }

        /// <summary>
        /// Pages through the server's items by milestone, compares each non-deleted one with the
        /// repository's copy, and returns whether any disagreement was found. Differing synced
        /// items, server items missing locally, and synced local IDs never matched are reported;
        /// with Repair each is also passed to RepairSyncItem. Locally modified items are skipped,
        /// and cancellation stops paging but the leftover pass still runs.
        /// </summary>
        public bool DetectMismatches(IWorkState state, SyncMismatchBehavior mismatchBehavior, ISyncMismatchReporter mismatchReporter)
        {
            bool sawMismatch = false;
            bool repairMismatch = mismatchBehavior == SyncMismatchBehavior.Repair;
            var extendedMismatchReporter = m_repository as ISyncSupportsExtendedMismatchReporting;

            // Locally synced IDs; each one matched by a server item is removed, so what remains
            // after paging exists only on the client.
            var repoItemIds = m_repository.GetSyncedItemIds().ToSet();
            SyncMilestone? milestone = null;
            for (;;)
            {
                if (state.Canceled)
                    break;

                // A null milestone fetches from the start; each later page starts after the last
                // item of the previous page, deleted items included.
                var items = m_service.GetLatestItems(new SyncMilestones { ItemMilestone = milestone }, null, state).Items.EmptyIfNull().ToList();
                if (items.Count == 0 || state.Canceled)
                    break;

                foreach (SyncItem serverItem in items.Where(x => !x.IsDeleted))
                {
                    var hasMismatch = false;
                    var clientItem = m_repository.GetSyncItem(serverItem.Id);
                    // Remove also serves as the membership test; if the ID isn't in the set but
                    // GetSyncItem still returns an item, neither branch reports it.
                    if (repoItemIds.Remove(serverItem.Id))
                    {
                        if (m_repository.GetSyncItemState(serverItem.Id) == SyncClientItemState.Synced)
                        {
                            if (!serverItem.IsEquivalentTo(clientItem))
                            {
                                mismatchReporter.OnMismatch(clientItem.ToString(), serverItem.ToString());
                                hasMismatch = true;
                            }

                            // Repositories that implement ISyncSupportsExtendedMismatchReporting
                            // add their own checks inside a reporting scope named after the client
                            // item.
                            if (extendedMismatchReporter != null)
                            {
                                using (mismatchReporter.BeginScopedReporting(clientItem.ToString()))
                                {
                                    if (extendedMismatchReporter.DetectExtendedMismatches(state, clientItem, serverItem, mismatchBehavior, mismatchReporter))
                                        hasMismatch = true;
                                }
                            }
                        }
                        else
                        {
                            m_log.Debug("Sync item modified while detecting mismatches: " + serverItem.Id);
                        }
                    }
                    else if (clientItem == null)
                    {
                        mismatchReporter.OnMismatch(null, serverItem.ToString());
                        hasMismatch = true;
                    }

                    if (hasMismatch)
                    {
                        sawMismatch = true;
                        if (repairMismatch)
                            m_repository.RepairSyncItem(serverItem.Id);
                    }
                }

                milestone = SyncMilestone.FromSyncItem(items.Last());
            }

            // Local IDs never matched by a non-deleted server item, including those whose server
            // copy is deleted, are reported with no server side; repair runs before the item is
            // read for the report.
            foreach (var itemId in repoItemIds)
            {
                if (repairMismatch)
                    m_repository.RepairSyncItem(itemId);

                mismatchReporter.OnMismatch(m_repository.GetSyncItem(itemId).ToString(), null);
                sawMismatch = true;
            }

            return sawMismatch;
        }

        /// <summary>
        /// Caps on upload passes per sync, default items per submit, and bytes per submit batch.
        /// </summary>
        const int c_maxUploadLoopCount = 10;
        const int c_maxItemsPerSubmit = 100;
        const int c_maxBytesPerSubmit = 250 * 1000;

        private readonly ISyncClientRepository m_repository;
        private readonly ISyncService m_service;
        private readonly bool m_canPatch;
        private readonly TimeSpan? m_syncUploadDelay;
        private readonly int? m_maxItemsPerSubmit;
        private readonly IUserEventManager m_userEventManager;
        private readonly string m_userEventName;
        /// <summary>
        /// Item IDs paired with the revision at which they were accepted; kept across syncs and
        /// trimmed as downloaded milestones pass them.
        /// </summary>
        private readonly List<SyncMilestone> m_uploadedItemMilestones;
        /// <summary>
        /// Guards m_syncStage between Sync and the two raise methods.
        /// </summary>
        private readonly object m_syncStageLock;
        private readonly Logger m_log;
        private SyncStage m_syncStage;
        /// <summary>
        /// Per-attempt flags that tell the finally block which cleanup steps to run.
        /// </summary>
        private bool m_beganSync;
        private bool m_isConnected;
        private EventHandler m_syncUploadRequested;
        private EventHandler m_syncDownloadRequested;

        /// <summary>
        /// Only AboutToSync mutes the request events; in the other two stages they are raised.
        /// </summary>
        private enum SyncStage
        {
            NotSyncing,
            AboutToSync,
            Syncing,
        }

        /// <summary>
        /// Suppressed only during AboutToSync; changes made while the stage is Syncing still raise
        /// the event.
        /// </summary>
        void RaiseSyncUploadRequested()
        {
            bool syncing;
            lock (m_syncStageLock)
                syncing = m_syncStage == SyncStage.AboutToSync;

            if (!syncing)
            {
                m_log.Debug("Raising SyncRequested.");
                m_syncUploadRequested.Raise(this);
            }
        }

        /// <summary>
        /// Follows the same muting rule as RaiseSyncUploadRequested, for the download event.
        /// </summary>
        void RaiseSyncDownloadRequested()
        {
            bool syncing;
            lock (m_syncStageLock)
                syncing = m_syncStage == SyncStage.AboutToSync;

            if (!syncing)
            {
                m_log.Debug("Raising SyncRequested.");
                m_syncDownloadRequested.Raise(this);
            }
        }

        /// <summary>
        /// Connects at most once per attempt. Returns false when the service's server ID differs
        /// from the repository's, after resetting the repository to it; the connection stays marked
        /// open so the finally block disconnects it.
        /// </summary>
        private bool TryConnectToServer(IWorkState state)
        {
            if (m_isConnected)
                return true;

            m_log.Debug("Connecting to service.");
            m_service.Connect(state);
            m_isConnected = true;

            string serverId = m_service.ServerId;
            if (serverId != m_repository.ServerId)
            {
                m_log.Info("Detected new server ID; resetting: {0}", serverId);
                m_repository.ResetServerId(serverId);
                return false;
            }

            m_log.Debug("Connected with server ID: {0}", serverId);
            return true;
        }

        void RepositoryOnItemModified(object sender, EventArgs e)
        {
            RaiseSyncUploadRequested();
        }

        /// <summary>
        /// Only updates whose changed events include this client's event name request a download.
        /// </summary>
        void UserEventManagerOnUpdated(object sender, GenericEventArgs<UserEventManagerUpdate> e)
        {
            if (e.Value.ChangedEvents.EmptyIfNull().Contains(m_userEventName))
                RaiseSyncDownloadRequested();
        }
    }

    /// <summary>
    /// Sync failure that can carry an error kind, which is kept through serialization.
    /// </summary>
    [Serializable]
    public class SyncClientException : Exception
    {
        public SyncClientExceptionErrorKind ErrorKind => m_errorKind;

        readonly SyncClientExceptionErrorKind m_errorKind;

        public SyncClientException()
        {
        }

        public SyncClientException(string message) : base(message)
        {
        }

        /// <summary>
        /// Only this constructor sets ErrorKind; the others leave the enum's default value.
        /// </summary>
        public SyncClientException(string message, SyncClientExceptionErrorKind errorKind) : base(message)
        {
            m_errorKind = errorKind;
        }

        public SyncClientException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// ErrorKind is read back from its name under the key that GetObjectData writes, so the two
        /// keys must stay the same.
        /// </summary>
        protected SyncClientException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            EnumUtility.TryParse(info.GetString("ErrorKind"), out m_errorKind);
        }

        //Add value to SerializationInfo
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // The base data is written first, then the kind is stored as its name rather than its
            // number.
            base.GetObjectData(info, context);
            info.AddValue("ErrorKind", m_errorKind.ToString());
        }
    }
}
