/*
 * Checks the results of sync submissions and latest-items queries against the items they describe,
 * and picks a recommended resolution for a conflict between a submitted item and the server's
 * copy. IsValidSubmitResult relies on IsValidConflictResolution to check each conflict's
 * recommendation. AreValidLatestItems applies one ordering rule separately to permissions and to
 * items. ResolveConflict writes its decision into the conflict it is given, then clears the items
 * that decision makes redundant, so callers read the outcome from the conflict object afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Libronix.Utility;

namespace Lorvinix.Sync.Server
{
    public static class SyncServerUtility
    {
        #region SyncSubmitResult methods

        /// <summary>
        /// A merge may name no item, or only one that carries the submitted item's Id and a
        /// revision number. Either overwrite choice must name no item, and any other recommendation
        /// is rejected.
        /// </summary>
        public static bool IsValidConflictResolution(string submittedItemId, SyncItem conflictingItem, SyncConflictResolution recommendation, SyncItem recommendedItem)
        {
            if (recommendation == SyncConflictResolution.MergeItems)
                return recommendedItem == null || (recommendedItem.Id == submittedItemId && recommendedItem.RevisionNumber.HasValue);
            else if (recommendation == SyncConflictResolution.OverwriteClientItem || recommendation == SyncConflictResolution.OverwriteServerItem)
                return recommendedItem == null;
            return false;
        }

        public static bool IsValidSubmitResult(IEnumerable<SyncItem> items, SyncSubmitResult<SyncItem> result)
        {
            if (result == null)
                return false;
            // Counts every submitted item, not just those the result mentions, so an item with no
            // entry is still valid. The count caps the total number of entries checked after the
            // loop.
            int numAccountedFor = 0;
            foreach (var item in items)
            {
                var itemId = item.Id;
                var successful = result.SuccessfulItemIds.EmptyIfNull().Where(x => x == itemId).ToList();
                var conflicts = result.Conflicts.EmptyIfNull().Where(x => x.SubmittedItemId == itemId).ToList();
                var errors = result.Errors.EmptyIfNull().Where(x => x.SubmittedItemId == itemId).ToList();
                // Each item may appear at most once across successes, conflicts and errors; zero
                // appearances are allowed.
                if (successful.Count + conflicts.Count + errors.Count > 1)
                    return false;
                var conflict = conflicts.SingleOrDefault();
                if (conflict != null)
                {
                    if (conflict.SubmittedItemId != item.Id)
                        return false;
                    if (conflict.OriginalItem != null && conflict.OriginalItem.Id != itemId)
                        return false;
                    // The server copy must be newer than the submitted one. With nullable
                    // revisions the <= comparison is false when either side is null, so a missing
                    // revision passes this check.
                    if (conflict.ConflictingItem != null && (conflict.ConflictingItem.Id != itemId || conflict.ConflictingItem.RevisionNumber <= item.RevisionNumber))
                        return false;
                    // SubmittedItem, if echoed back, must match the item that was sent in full.
                    if (conflict.SubmittedItem != null && !conflict.SubmittedItem.IsEquivalentTo(item))
                        return false;
                    if (!IsValidConflictResolution(conflict.SubmittedItemId, conflict.ConflictingItem, conflict.Recommendation, conflict.RecommendedItem))
                        return false;
                }
                ++numAccountedFor;
            }
            // Rejects entries for ids that were not submitted: two items with three entries in
            // total gives 3 > 2. Entries for unknown ids escape the per-item checks, so this total
            // is their only guard.
            if (result.SuccessfulItemIds.EmptyIfNull().Count() + result.Conflicts.EmptyIfNull().Count() + result.Errors.EmptyIfNull().Count() > numAccountedFor)
                return false;
            return true;
        }

        #endregion

        #region SyncLatestItemsResult methods

        public static bool AreValidLatestItems(SyncLatestItemsResult<SyncItem> result)
        {
            if (result == null)
                return false;
            var permissions = result.Permissions;
            if (permissions != null)
            {
                long? highestRevisionNumber = null;
                string highestRevisionNumberId = null;
                foreach (var permission in permissions)
                {
                    // Each permission needs an Id and a revision. The loop then requires ascending
                    // revisions, with ties ordered by ordinal Id: revisions 3, 5, 5 with ids x, b,
                    // a fail at the last entry, because a sorts before b.
                    if (permission.Id == null || permission.RevisionNumber == null)
                        return false;
                    if (highestRevisionNumber != null)
                    {
                        if (permission.RevisionNumber.Value < highestRevisionNumber.Value)
                            return false;
                        else if (permission.RevisionNumber == highestRevisionNumber)
                        {
                            if (string.CompareOrdinal(permission.Id, highestRevisionNumberId) < 0)
                                return false;
                        }
                        else if (permission.RevisionNumber > highestRevisionNumber)
                            highestRevisionNumber = permission.RevisionNumber;
                    }
                    else
                        highestRevisionNumber = permission.RevisionNumber;
                    // Always holds the previous entry's Id, so a tie is compared against the entry
                    // just before it.
                    highestRevisionNumberId = permission.Id;
                }
            }
            var items = result.Items;
            if (items != null)
            {
                long? highestRevisionNumber = null;
                string highestRevisionNumberId = null;
                foreach (var item in items)
                {
                    // Applies the same ordering rule as for permissions, independently of it; a
                    // null collection for either is accepted.
                    if (item.Id == null || item.RevisionNumber == null)
                        return false;
                    if (highestRevisionNumber != null)
                    {
                        if (item.RevisionNumber.Value < highestRevisionNumber.Value)
                            return false;
                        else if (item.RevisionNumber == highestRevisionNumber)
                        {
                            if (string.CompareOrdinal(item.Id, highestRevisionNumberId) < 0)
                                return false;
                        }
                        else if (item.RevisionNumber > highestRevisionNumber)
                            highestRevisionNumber = item.RevisionNumber;
                    }
                    else
                        highestRevisionNumber = item.RevisionNumber;
                    highestRevisionNumberId = item.Id;
                }
            }
            return true;
        }

        #endregion

        #region SyncConflict<TSyncItem> methods

        public static void ResolveConflict<TSyncItem>(SyncConflict<TSyncItem> conflict)
            where TSyncItem : SyncItem
        {
            // Without a callback, conflicts that the fixed rules cannot settle fall through to the
            // modified-date comparison.
            ResolveConflict(conflict, null);
        }

        public static void ResolveConflict<TSyncItem>(SyncConflict<TSyncItem> conflict, Func<SyncConflict<TSyncItem>, bool> tryResolveConflict)
            where TSyncItem : SyncItem
        {
            // The items are captured before the conflict's properties may be cleared below, so
            // later steps still see them. SubmittedItem must be non-null, because it is
            // dereferenced without a check.
            var originalItem = conflict.OriginalItem;
            var conflictingItem = conflict.ConflictingItem;
            var submittedItem = conflict.SubmittedItem;
            // Rules are tried in order and the first match wins. A submitted deletion yields to an
            // existing server item, and a missing or deleted server item yields to the submission.
            // Equal content (ignoring revision and modified date), or an unchanged submission,
            // keeps the server copy, and an unchanged server copy takes the submission.
            if (conflictingItem != null && submittedItem.IsDeleted)
                conflict.Recommendation = SyncConflictResolution.OverwriteClientItem;
            else if (conflictingItem == null || conflictingItem.IsDeleted)
                conflict.Recommendation = SyncConflictResolution.OverwriteServerItem;
            else if (submittedItem.IsEquivalentTo(conflictingItem, SyncItem.EquivalenceOptions.IgnoreRevisionNumber | SyncItem.EquivalenceOptions.IgnoreModifiedDate))
                conflict.Recommendation = SyncConflictResolution.OverwriteClientItem;
            else if (originalItem != null && originalItem.IsEquivalentTo(submittedItem, SyncItem.EquivalenceOptions.IgnoreRevisionNumber | SyncItem.EquivalenceOptions.IgnoreModifiedDate))
                conflict.Recommendation = SyncConflictResolution.OverwriteClientItem;
            else if (originalItem != null && originalItem.IsEquivalentTo(conflictingItem, SyncItem.EquivalenceOptions.IgnoreRevisionNumber | SyncItem.EquivalenceOptions.IgnoreModifiedDate))
                conflict.Recommendation = SyncConflictResolution.OverwriteServerItem;
            else if (tryResolveConflict != null && tryResolveConflict(conflict))
            {
                // The callback sets Recommendation and RecommendedItem itself, and a merged item
                // is given the conflicting item's revision number. ConflictingItem is non-null
                // here, because the null case was taken earlier.
                if (conflict.RecommendedItem != null && conflict.Recommendation == SyncConflictResolution.MergeItems)
                    conflict.RecommendedItem.RevisionNumber = conflictingItem.RevisionNumber;
            }
            else
                conflict.Recommendation = conflictingItem.ModifiedDate > submittedItem.ModifiedDate ? SyncConflictResolution.OverwriteClientItem : SyncConflictResolution.OverwriteServerItem;
            // Submitted and original items are dropped, except for a merge with no merged item,
            // which keeps them on the conflict.
            if (!(conflict.Recommendation == SyncConflictResolution.MergeItems && conflict.RecommendedItem == null))
            {
                conflict.SubmittedItem = null;
                conflict.OriginalItem = null;
            }
            if (conflict.Recommendation == SyncConflictResolution.MergeItems && conflict.RecommendedItem != null)
            {
                // A merge that reproduces the submitted item exactly (default equivalence, so
                // revision and dates count) becomes OverwriteServerItem. The local copy is used
                // because SubmittedItem was cleared above, and ConflictingItem is cleared either
                // way.
                if (conflict.RecommendedItem.IsEquivalentTo(submittedItem))
                    conflict.Recommendation = SyncConflictResolution.OverwriteServerItem;
                conflict.ConflictingItem = null;
            }
        }

        #endregion
    }
}
