/*
 * Holds the server's reply to a latest-items request: changed permissions, changed items and a
 * milestone for each, which callers can pass back to get the next delta. Null properties are left
 * out of the JSON, and Version is left out when it is 0. Cast rebuilds the result for a more
 * specific item type, which is needed when items were read as SyncItem.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Libronix.Utility;
using Libronix.Utility.Json;
using Newtonsoft.Json;

namespace Lorvinix.Sync
{
    /// <summary>
    /// Represents the result of the latestItems server function.
    /// </summary>
    /// <typeparam name="TSyncItem">Type of sync item this result is for.</typeparam>
    public class SyncLatestItemsResult<TSyncItem> where TSyncItem : SyncItem
    {
        /// <summary>
        /// Current version number used to distinguish different formats.
        /// </summary>
        public const int CurrentVersion = 0;

        /// <summary>
        /// Version number of this result.
        /// </summary>
        [JsonProperty("v", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(0)]
        public int Version { get; set; }

        /// <summary>
        /// The corresponding permissions.
        /// </summary>
        [JsonProperty("permissions", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<SyncPermission> Permissions { get; set; }

        /// <summary>
        /// The milestone for permissions.
        /// </summary>
        [JsonProperty("permissionMilestone", NullValueHandling = NullValueHandling.Ignore)]
        public SyncMilestone? PermissionMilestone { get; set; }

        /// <summary>
        /// Requested items.
        /// </summary>
        [JsonProperty("items", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<TSyncItem> Items { get; set; }

        /// <summary>
        /// The milestone for items.
        /// </summary>
        [JsonProperty("itemMilestone", NullValueHandling = NullValueHandling.Ignore)]
        public SyncMilestone? ItemMilestone { get; set; }

        /// <summary>
        /// Casts this instance to another item type.
        /// </summary>
        /// <typeparam name="T">Type to cast to.</typeparam>
        /// <returns>Result with same information but casted type.</returns>
        /// <exception cref="InvalidCastException">Content was not of type <typeparamref name="T"/></exception>
        /// <remarks>
        /// This is necessary because JSON.NET is not able to perform linq operations on a deserialized IEnumerable.
        /// "Items" must be manually casted.
        /// </remarks>
        public SyncLatestItemsResult<T> Cast<T>() where T : SyncItem
        {
            // Version is not copied, so the new result always has version 0. Items treats null as
            // empty, casts every element immediately and turns an empty list back into null. For
            // example, two items read as SyncItem become a two-element collection of T, no items
            // becomes null, and one item of the wrong type throws InvalidCastException here.
            // Permissions is passed on as the same reference.
            return new SyncLatestItemsResult<T>
            {
                Permissions = Permissions,
                PermissionMilestone = PermissionMilestone,
                Items = Items.EmptyIfNull().Cast<T>().ToReadOnlyCollection().NullIfEmpty(),
                ItemMilestone = ItemMilestone,
            };
        }

        /// <summary>
        /// Returns this result serialized to a JSON string.
        /// </summary>
        /// <returns>JSON representation of this result.</returns>
        public override string ToString()
        {
            // The JSON form uses the same property names and omission rules as the server reply.
            return this.ToJson();
        }
    }
}
