/*
 * Carries the same error fields as the short-named error report, but under full camel-case JSON
 * names, leaving out null fields; ToString renders it as JSON.
 */
using Libronix.Utility.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorvinix.Sync
{
	public class SyncErrorHack
	{
		[JsonProperty("submittedItemId", NullValueHandling = NullValueHandling.Ignore)]
		public string SubmittedItemId { get; set; }

		[JsonProperty("errorCode", NullValueHandling = NullValueHandling.Ignore)]
		public string ErrorCode { get; set; }

		[JsonProperty("errorMessage", NullValueHandling = NullValueHandling.Ignore)]
		public string ErrorMessage { get; set; }

		/// <summary>
		/// Holds any JSON token shape.
		/// </summary>
		[JsonProperty("details", NullValueHandling = NullValueHandling.Ignore)]
		public JToken Details { get; set; }

		public override string ToString()
		{
			return JsonUtility.ToJson(this);
		}
	}
}
