using System.Collections.Generic;
using System.ComponentModel;
using Libronix.Utility;
using Newtonsoft.Json;
using Lorvinix.Sync.Server;

namespace Lorvinix.Sync.WebService
{
    public class SyncGetLatestItemsRequest
    {
        /// <summary>
        /// The server ID and client ID.
        /// </summary>
        [JsonProperty("clientIds", NullValueHandling = NullValueHandling.Ignore)]
        public SyncClientIds ClientIds { get; set; }

        /// <summary>
        /// The permission milestone.
        /// </summary>
        [JsonProperty("permissionMilestone", NullValueHandling = NullValueHandling.Ignore)]
        public SyncMilestone? PermissionMilestone { get; set; }

        /// <summary>
        /// The item milestone; sync items will be returned if their milestone is greater than this milestone.
        /// </summary>
        [JsonProperty("itemMilestone", NullValueHandling = NullValueHandling.Ignore)]
        public SyncMilestone? ItemMilestone { get; set; }

        /// <summary>
        /// <c>true</c> if items can be merged (two-way rolling delta sync).
        /// </summary>
        /// <remarks>
        /// This modifies the behavior of the <see cref="SyncLatestItemsResult{TItem}.Items"/> property.
        /// Furthermore, <see cref="SyncLatestItemsResult{TItem}.ItemMilestone"/> MUST NOT be greater than
        /// <see cref="ItemMilestone"/>, but MAY be equal to it.
        /// </remarks>
        [JsonProperty("canPatch", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(false)]
        public bool CanPatch { get; set; }

        /// <summary>
        /// The list of item ids requested from the server.
        /// This MUST be used if you want the server to patch your items instead of replacing them.
        /// </summary>
        [JsonProperty("requests", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<string> RequestedItemIds { get; set; }

        /// <summary>
        /// The list of item ids being uploaded along with this request.
        /// This MUST be used if you want the server to patch your items instead of replacing them.
        /// </summary>
        [JsonProperty("uploads", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<string> UploadedItemIds { get; set; }
    }
}
