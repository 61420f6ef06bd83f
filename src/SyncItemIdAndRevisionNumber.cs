/*
 * Plain data holder pairing an item ID with a nullable revision number; serialization fills and
 * reads it, and it has no logic.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorvinix.Sync
{
    /// <summary>
    /// Contains a pair of strings.  Used to encapsulate JSON input/output.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "Used via serialization.")]
    public sealed class SyncItemIdAndRevisionNumber
    {
        public string ItemId { get; set; }
        public long? RevisionNumber { get; set; }
    }
}
