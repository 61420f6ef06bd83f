using System.ComponentModel;
using Newtonsoft.Json;

namespace Lorvinix.Sync.WebService
{
    public class SyncServerInfoResponse
    {
        public const int CurrentVersion = 0;

        /// <summary>
        /// The version of the API.
        /// </summary>
        [JsonProperty("v", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(0)]
        public int Version { get; set; }

        /// <summary>
        /// The server ID.
        /// </summary>
        [JsonProperty("serverId", NullValueHandling = NullValueHandling.Ignore)]
        public string ServerId { get; set; }
    }
}
