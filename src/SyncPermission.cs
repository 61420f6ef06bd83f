/*
 * Access state of one item as exchanged with the server: its ID, revision number and whether
 * access is allowed, under the keys "id", "rev" and "access". Null values are left out of the
 * JSON, and ToString gives that JSON text.
 */
using System.Diagnostics.CodeAnalysis;
using Libronix.Utility.Json;
using Newtonsoft.Json;

namespace Lorvinix.Sync
{
    /// <summary>
    /// Descriptor of an item's permissions.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "Used via serialization.")]
    public sealed class SyncPermission
    {
        /// <summary>
        /// Used as the milestone's item ID by SyncMilestone.FromPermission.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// Used as the milestone's revision by SyncMilestone.FromPermission, so permission
        /// milestones order by this value first.
        /// </summary>
        [JsonProperty("rev", NullValueHandling = NullValueHandling.Ignore)]
        public long? RevisionNumber { get; set; }

        /// <summary>
        /// Nullable, so a missing "access" key reads back as null rather than false.
        /// </summary>
        [JsonProperty("access", NullValueHandling = NullValueHandling.Ignore)]
        public bool? HasAccess { get; set; }

        /// <summary>
        /// Returns this permission serialized to a JSON string.
        /// </summary>
        /// <returns>JSON representation of this permission.</returns>
        public override string ToString()
        {
            return this.ToJson();
        }
    }
}
