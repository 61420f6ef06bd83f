/*
 * Carries the single CanPatch option for submitting item changes; it has no logic.
 */
namespace Lorvinix.Sync
{
    public sealed class SyncSubmitItemsSettings
    {
        public bool CanPatch { get; set; }
    }
}
