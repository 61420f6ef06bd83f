/*
 * Holds the server's reply to submitting item changes: the new revision, the IDs that were
 * accepted, conflicts and errors, under short JSON keys with nulls and a zero version left out.
 * Cast moves the result to a more specific item type. Any conflict whose item can't be cast
 * becomes an error instead of an exception.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JetBrains.Annotations;
using Libronix.Utility;
using Libronix.Utility.Json;
using Newtonsoft.Json;

namespace Lorvinix.Sync
{
    /// <summary>
    /// Represents the result of the submitItemChanges server function.
    /// </summary>
    [PublicAPI]
    public class SyncSubmitResult<TSyncItem> where TSyncItem : SyncItem
    {
        /// <summary>
        /// Current version number used to distinguish different formats.
        /// </summary>
        public const int CurrentVersion = 0;

        /// <summary>
        /// Left out of the JSON when 0, so a missing "v" key reads as version 0.
        /// </summary>
        [JsonProperty("v", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(0)]
        public int Version { get; set; }

        /// <summary>
        /// Null when the reply carried no "rev" key.
        /// </summary>
        [JsonProperty("rev", NullValueHandling = NullValueHandling.Ignore)]
        public long? NewRevisionNumber { get; set; }

        /// <summary>
        /// IDs of the submitted items the server accepted.
        /// </summary>
        [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<string> SuccessfulItemIds { get; set; }

        /// <summary>
        /// Conflicts carry items of TSyncItem, so reading them as SyncItem relies on the converters
        /// from SyncJsonUtility.
        /// </summary>
        [JsonProperty("conflicts", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<SyncConflict<TSyncItem>> Conflicts { get; set; }

        /// <summary>
        /// Errors are kept separate from conflicts; Cast adds conflicts that cannot be cast to this
        /// list.
        /// </summary>
        [JsonProperty("errors", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<SyncError> Errors { get; set; }

        /// <summary>
        /// Casts this instance to another item type.
        /// </summary>
        /// <typeparam name="T">Type to cast to.</typeparam>
        /// <returns>
        /// A copy of this instance casted directly. Use of this result is not
        /// guaranteed to be correct and only to avoid throwing an exception.
        ///</returns>
        /// <remarks>
        /// This is necessary because JSON.NET
        /// is not able to deserialize a conflict with an item of derived type
        /// <typeparamref name="T"/> since its actual type was <see cref="SyncItem"/>.
        /// </remarks>
        public SyncSubmitResult<T> Cast<T>() where T : SyncItem
        {
            // Version is not copied, so the result always has version 0. Existing errors come
            // first, followed by one "invalidItemDownloaded" error for each conflict that cannot
            // be cast, keeping its SubmittedItemId. For example, three conflicts with one not
            // castable, plus one existing error, give two conflicts and two errors. Either list
            // becomes null when empty.
            return new SyncSubmitResult<T>
            {
                NewRevisionNumber = NewRevisionNumber,
                SuccessfulItemIds = SuccessfulItemIds,
                // if any conflicts can't be cast, convert to errors instead
                Conflicts = Conflicts.EmptyIfNull().Where(x => x.CanCast<T>()).Select(x => x.Cast<T>()).ToReadOnlyCollection().NullIfEmpty(),
                Errors = Errors.EmptyIfNull().Concat(Conflicts.EmptyIfNull().Where(x => !x.CanCast<T>()).Select(x => new SyncError
                {
                    SubmittedItemId = x.SubmittedItemId,
                    ErrorCode = SyncErrorCode.InvalidItemDownloaded,
                })).ToReadOnlyCollection().NullIfEmpty()
            };
        }

        /// <summary>
        /// Returns this result serialized to a JSON string.
        /// </summary>
        /// <returns>JSON representation of this result.</returns>
        public override string ToString()
        {
            // The JSON form uses the same keys and omission rules as the server reply.
            return this.ToJson();
        }
    }
}
