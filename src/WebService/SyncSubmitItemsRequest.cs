using System.Collections.Generic;
using System.ComponentModel;
using Libronix.Utility;
using Newtonsoft.Json;
using Lorvinix.Sync.Server;

namespace Lorvinix.Sync.WebService
{
    public class SyncSubmitItemsRequest
    {
        /// <summary>
        /// The server ID and client ID.
        /// </summary>
        [JsonProperty("clientIds", NullValueHandling = NullValueHandling.Ignore)]
        public SyncClientIds ClientIds { get; set; }

        /// <summary>
        /// <c>true</c> if items can be merged (two-way rolling delta sync).
        /// </summary>
        [JsonProperty("canPatch", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(false)]
        public bool CanPatch { get; set; }

        /// <summary>
        /// The list of sync items to submit.
        /// </summary>
        [JsonProperty("items", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<SyncItem> Items { get; set; }
    }
}
