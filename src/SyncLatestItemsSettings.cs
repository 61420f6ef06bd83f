/*
 * Carries the options for a latest-items request: requested and uploaded item IDs, CanPatch and
 * IncludeFullTombstones; it has no logic.
 */
using System.Collections.Generic;

namespace Lorvinix.Sync
{
    public sealed class SyncLatestItemsSettings
    {
        public IEnumerable<string> RequestedItemIds { get; set; }
        public IEnumerable<string> UploadedItemIds { get; set; }
        public bool CanPatch { get; set; }
        public bool IncludeFullTombstones { get; set; }
    }
}
