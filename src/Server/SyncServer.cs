/*
 * Receives uploaded items and serves downloads on the server side. SyncServer sorts each uploaded
 * batch into errors and valid items and hands only the valid ones to an ISyncServerRepository. It
 * then merges the repository's revision number, successes, conflicts and errors into one result,
 * while downloads pass straight through. SyncServerRepository adapts a repository written for one
 * item type to that untyped interface, submitting only items of its type and reporting the rest as
 * errors. SyncClientIds carries the ids passed along with both calls, and
 * ContractForISyncServerRepository states the interface's argument rules as Code Contracts
 * requirements.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Libronix.Utility;
using Libronix.Utility.Json;
using Newtonsoft.Json.Linq;

namespace Lorvinix.Sync.Server
{
    public sealed class SyncClientIds
    {
        public string ServerId { get; set; }
        public string ClientId { get; set; }
        public string UserId { get; set; }
    }

    public sealed class SyncServer
    {
        private readonly ISyncServerRepository m_repository;

        public SyncServer(ISyncServerRepository repository)
        {
            if (repository == null)
                throw new ArgumentNullException("repository");

            m_repository = repository;
        }

        public string ServerId { get { return m_repository.ServerId; } }
        public string ServerName { get { return m_repository.ServerName; } }

        public SyncSubmitResult<SyncItem> SubmitItems(SyncClientIds clientIds, IEnumerable<SyncItem> items, SyncSubmitItemsSettings settings)
        {
            if (clientIds == null)
                throw new ArgumentNullException("clientIds");
            if (items == null)
                throw new ArgumentNullException("items");
            // Every id seen is recorded, rejected or not, so any later copy of it counts as a
            // duplicate.
            var uploadedItemIds = new HashSet<string>();
            var validItems = new List<SyncItem>();
            var errors = new List<SyncError>();
            foreach (var item in items)
            {
                var submittedId = item.Id;
                // With no id there is nothing to put in SubmittedItemId, so the error carries only
                // a message.
                if (submittedId == null)
                {
                    errors.Add(new SyncError { ErrorMessage = "Id must be specified." });
                    continue;
                }
                if (!uploadedItemIds.Add(submittedId))
                {
                    errors.Add(new SyncError
                    {
                        SubmittedItemId = submittedId,
                        ErrorMessage = "More than one revision of the same item must not be submitted in the same batch.",
                    });
                    // A duplicate rejects the id altogether: the later copy is never added, and
                    // the lambda matches copies accepted earlier. For ids a, b, a, only b reaches
                    // the repository, with one duplicate error for a.
                    validItems.RemoveWhere(x => x.Id == submittedId);
                    continue;
                }
                // ModifiedDate is checked first, so an item without it is not validated and its
                // error has no error code.
                if (!item.ModifiedDate.HasValue)
                    errors.Add(new SyncError { SubmittedItemId = submittedId, ErrorMessage = "ModifiedDate must be specified." });
                else
                {
                    try
                    {
                        item.Validate();
                        validItems.Add(item);
                    }
                    catch (SyncItemException ex)
                    {
                        // An error the exception supplies is reported as it is; otherwise one is
                        // built with the item's JSON as debug details. Any exception other than
                        // SyncItemException from Validate propagates out of SubmitItems.
                        errors.Add(ex.SyncError ?? new SyncError
                        {
                            SubmittedItemId = submittedId,
                            ErrorMessage = ex.Message,
                            ErrorCode = SyncErrorCode.InvalidItemUploaded,
                            DebugDetails = JsonUtility.ToJToken(item),
                        });
                    }
                }
            }

            long? newRevisionNumber = null;
            var successfulItemIds = new List<string>();
            var conflicts = new List<SyncConflict<SyncItem>>();
            // The repository is called only if some item passed; otherwise NewRevisionNumber stays
            // null and the result holds just the errors found here.
            if (validItems.Count != 0)
            {
                var result = m_repository.SubmitItems(clientIds, validItems, settings);

                newRevisionNumber = result.NewRevisionNumber;
                successfulItemIds.AddRange(result.SuccessfulItemIds.EmptyIfNull());
                errors.AddRange(result.Errors.EmptyIfNull());
                conflicts.AddRange(result.Conflicts.EmptyIfNull());
            }

            return new SyncSubmitResult<SyncItem>
            {
                NewRevisionNumber = newRevisionNumber,
                SuccessfulItemIds = successfulItemIds.AsReadOnly().NullIfEmpty(),
                Conflicts = conflicts.AsReadOnly().NullIfEmpty(),
                Errors = errors.AsReadOnly().NullIfEmpty(),
            };
        }

        /// <summary>
        /// Only clientIds is checked; milestones and settings reach the repository as given.
        /// </summary>
        public SyncLatestItemsResult<SyncItem> GetLatestItems(SyncClientIds clientIds, SyncMilestones milestones, SyncLatestItemsSettings settings)
        {
            if (clientIds == null)
                throw new ArgumentNullException("clientIds");
            return m_repository.GetLatestItems(clientIds, milestones, settings);
        }
    }

    public abstract class SyncServerRepository<TSyncItem> : ISyncServerRepository
        where TSyncItem : SyncItem
    {
        #region Abstract methods

        protected abstract string GetServerIdCore();
        protected abstract string GetServerNameCore();
        protected abstract SyncSubmitResult<TSyncItem> SubmitItemsCore(SyncClientIds clientIds, IEnumerable<TSyncItem> items, SyncSubmitItemsSettings settings);
        protected abstract SyncLatestItemsResult<TSyncItem> GetLatestItemsCore(SyncClientIds clientIds, SyncMilestones milestones, SyncLatestItemsSettings settings);

        #endregion

        #region Implementation of ISyncServerRepository

        /// <summary>
        /// The Core methods are called on each read; nothing is cached here.
        /// </summary>
        public string ServerId { get { return GetServerIdCore(); } }
        public string ServerName { get { return GetServerNameCore(); } }

        public SyncSubmitResult<SyncItem> SubmitItems(SyncClientIds clientIds, IEnumerable<SyncItem> items, SyncSubmitItemsSettings settings)
        {
            if (clientIds == null)
                throw new ArgumentNullException("clientIds");
            if (items == null)
                throw new ArgumentNullException("items");
            var readonlyItems = items.ToReadOnlyCollection();
            // Items of other SyncItem types never reach SubmitItemsCore; they come back as
            // InvalidItemUploaded errors with no message, after the core's own errors. A
            // repository for NoteItem given one NoteItem and one item of another type submits one
            // and reports one.
            var result = SubmitItemsCore(clientIds, readonlyItems.OfType<TSyncItem>(), settings).Cast<SyncItem>();
            if (readonlyItems.Where(x => !(x is TSyncItem)).Any())
            {
                result.Errors = result.Errors.EmptyIfNull().Concat(readonlyItems.Where(x => !(x is TSyncItem))
                    .Select(x => new SyncError { SubmittedItemId = x.Id, ErrorCode = SyncErrorCode.InvalidItemUploaded }));
            }
            return result;
        }

        public SyncLatestItemsResult<SyncItem> GetLatestItems(SyncClientIds clientIds, SyncMilestones milestones, SyncLatestItemsSettings settings)
        {
            if (clientIds == null)
                throw new ArgumentNullException("clientIds");
            return GetLatestItemsCore(clientIds, milestones, settings).Cast<SyncItem>();
        }

        #endregion

        /// <summary>
        /// Gives one WrongServerId error per item and no revision number or successes; Select is
        /// lazy, so items is read again whenever Errors is enumerated.
        /// </summary>
        protected SyncSubmitResult<TSyncItem> CreateSubmitResultForWrongServerId(IEnumerable<TSyncItem> items)
        {
            return new SyncSubmitResult<TSyncItem>
            {
                Errors = items.Select(item => new SyncError { SubmittedItemId = item.Id, ErrorCode = SyncErrorCode.WrongServerId }),
            };
        }
    }

    internal abstract class ContractForISyncServerRepository : ISyncServerRepository
    {
        public string ServerId { get { return default(string); } }
        public string ServerName { get { return default(string); } }

        public SyncSubmitResult<SyncItem> SubmitItems(SyncClientIds clientIds, IEnumerable<SyncItem> items, SyncSubmitItemsSettings settings)
        {
            // Only clientIds and items are required; settings may be null.
            Contract.Requires<ArgumentNullException>(clientIds != null, "clientIds");
            Contract.Requires<ArgumentNullException>(items != null, "items");

            return default(SyncSubmitResult<SyncItem>);
        }

        public SyncLatestItemsResult<SyncItem> GetLatestItems(SyncClientIds clientIds, SyncMilestones milestones, SyncLatestItemsSettings settings)
        {
            // Only clientIds is required; milestones and settings may be null.
            Contract.Requires<ArgumentNullException>(clientIds != null, "clientIds");

            return default(SyncLatestItemsResult<SyncItem>);
        }
    }
}
