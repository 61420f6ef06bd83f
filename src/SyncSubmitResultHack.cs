/*
 * Same submit-reply shape as SyncSubmitResult, using identical JSON keys, except that errors are
 * typed as SyncErrorHack. It has no Cast, so it is only a serialization container.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Libronix.Utility.Json;
using Newtonsoft.Json;

namespace Lorvinix.Sync
{
    /// <summary>
    /// Represents the result of the submitItemChanges server function.
    /// Differs from <see cref="SyncSubmitResult{TSyncItem}"/> to work around a JSON.NET issue with serializing
    /// a struct with IEnumerable type (v9.0.1).
    /// http://json.codeplex.com/workitem/25607
    /// </summary>
    public class SyncSubmitResultHack<TSyncItem> where TSyncItem : SyncItem
    {
        /// <summary>
        /// Current version number used to distinguish different formats.
        /// </summary>
        public const int CurrentVersion = 0;

        /// <summary>
        /// Left out when 0, matching SyncSubmitResult.
        /// </summary>
        [JsonProperty("v", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(0)]
        public int Version { get; set; }

        /// <summary>
        /// Uses the same "rev" key as SyncSubmitResult.NewRevisionNumber.
        /// </summary>
        [JsonProperty("rev", NullValueHandling = NullValueHandling.Ignore)]
        public long? NewRevisionNumber { get; set; }

        [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<string> SuccessfulItemIds { get; set; }

        /// <summary>
        /// Uses the same conflict type as SyncSubmitResult, so only the errors list differs.
        /// </summary>
        [JsonProperty("conflicts", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<SyncConflict<TSyncItem>> Conflicts { get; set; }

        /// <summary>
        /// The only member whose type differs from SyncSubmitResult.
        /// </summary>
        [JsonProperty("errors", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<SyncErrorHack> Errors { get; set; }

        /// <summary>
        /// Returns this result serialized to a JSON string.
        /// </summary>
        /// <returns>JSON representation of this result.</returns>
        public override string ToString()
        {
            return this.ToJson();
        }
    }
}
