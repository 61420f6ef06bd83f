/*
 * Extension helpers for copying sync items: one copies and sets a new revision number, the other
 * only copies. Both give null for a null item, rely on Clone returning the same derived type, and
 * the cast throws otherwise.
 */
using JetBrains.Annotations;

namespace Lorvinix.Sync
{
    public static class SyncItemUtility
    {
        [ContractAnnotation("item:null => null")]
        public static TSyncItem CloneWithRevisionNumber<TSyncItem>([CanBeNull] this TSyncItem item, long? revisionNumber) where TSyncItem : SyncItem
        {
            // The revision number is set on the object Clone returned, leaving the receiver's own
            // RevisionNumber unchanged; a null item gives null.
            TSyncItem result = (TSyncItem) item?.Clone();
            if (result != null)
                result.RevisionNumber = revisionNumber;
            return result;
        }

        [CanBeNull, ContractAnnotation("item:null => null")]
        public static TSyncItem CloneOrNull<TSyncItem>([CanBeNull] this TSyncItem item) where TSyncItem : SyncItem
        {
            // The null-conditional call returns null for a null item without calling Clone.
            return (TSyncItem) item?.Clone();
        }
    }
}
