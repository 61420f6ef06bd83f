/*
 * Pairs the optional permission and item milestones that mark where a sync result left off. A null
 * property means there is no checkpoint for that part. The JSON form serves logging and debugging
 * through ToString.
 */
using Libronix.Utility.Json;
using Newtonsoft.Json;

namespace Lorvinix.Sync
{
    /// <summary>
    /// The state of a sync result.
    /// </summary>
    public class SyncMilestones
    {
        /// <summary>
        /// The state of the permissions used to get the sync data (which may be stitched together).
        /// </summary>
        public SyncMilestone? PermissionMilestone { get; set; }

        /// <summary>
        /// The state of the last item downloaded from a sync request.
        /// </summary>
        public SyncMilestone? ItemMilestone { get; set; }

        /// <summary>
        /// Returns this the milestones serialized to a JSON string.
        /// </summary>
        /// <returns>JSON representation of these milestones.</returns>
        public override string ToString()
        {
            // The properties carry no JsonProperty names, so the JSON keys are the C# property
            // names.
            return this.ToJson();
        }
    }
}
