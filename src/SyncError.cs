/*
 * Per-item error report serialized with short JSON names, leaving out null fields; ToString
 * renders it as JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Libronix.Utility.Json;

namespace Lorvinix.Sync
{
	public class SyncError
	{
		[JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
		public string SubmittedItemId { get; set; }

		[JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
		public string ErrorCode { get; set; }

		[JsonProperty("msg", NullValueHandling = NullValueHandling.Ignore)]
		public string ErrorMessage { get; set; }

		[JsonProperty("details", NullValueHandling = NullValueHandling.Ignore)]
		public JToken Details { get; set; }

		/// <summary>
		/// Excluded from Newtonsoft serialization in both directions, so it is never sent or read
		/// with the rest.
		/// </summary>
		[JsonIgnore]
		public JToken DebugDetails { get; set; }

		public override string ToString()
		{
			return JsonUtility.ToJson(this);
		}
	}
}
