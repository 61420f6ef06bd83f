/*
 * A sync item that also carries a list of validation error strings. It is content-equivalent only
 * to another item of the same kind whose errors match in the same order.
 */
using Libronix.Utility;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace Lorvinix.Sync.V3
{
    /// <summary>
    /// Represents an invalid <see cref="SyncItem"/>, such as when validation errors occur.
    /// </summary>
    public sealed class InvalidSyncItem : SyncItem
    {
        public InvalidSyncItem(string syncId, IEnumerable<string> validationErrors, bool isDeleted, long? version,
            int? epoch, DateTimeOffset modifiedDate, string extraPropertiesJson)
            : base(syncId, isDeleted, version, epoch, modifiedDate, extraPropertiesJson)
        {
            if (validationErrors == null)
                throw new ArgumentNullException("validationErrors");

            // ToList copies the errors when the item is constructed, so later changes to the
            // caller's sequence do not alter this item.
            m_validationErrors = validationErrors.ToList().AsReadOnly();
        }

        /// <summary>
        /// Gets the validation errors.
        /// </summary>
        public ReadOnlyCollection<string> ValidationErrors
        {
            get { return m_validationErrors; }
        }

        protected override bool IsContentEquivalentToCore(SyncItem other)
        {
            var invalidSyncItem = other as InvalidSyncItem;
            // Any other item that is not an InvalidSyncItem, including null, compares as not
            // equivalent.
            return invalidSyncItem != null && invalidSyncItem.ValidationErrors.SequenceEqual(m_validationErrors);
        }

        readonly ReadOnlyCollection<string> m_validationErrors;
    }
}
