/*
 * Abstract base for any record that syncs, holding the shared ID, deleted flag, revision number
 * and modified date, which serialize under short keys ahead of derived-class properties. Derived
 * types supply comparison, copying and validation through the protected Core hooks. The public
 * IsEquivalentTo, Clone and Validate methods check the shared fields first and then hand off to
 * those hooks. The copy constructor lets a derived clone copy the shared fields before adding its
 * own.
 */
using System;
using System.ComponentModel;
using System.Linq;
using JetBrains.Annotations;
using Libronix.Utility;
using Libronix.Utility.Json;
using Libronix.Utility.Json.Converters;
using Newtonsoft.Json;

namespace Lorvinix.Sync
{
    /// <summary>
    /// Base class for content that syncs between devices.
    /// </summary>
    public abstract class SyncItem
        : IHasEquivalence<SyncItem>
    {
        /// <summary>
        /// Options for <see cref="IsEquivalentTo"/>.
        /// </summary>
        [Flags]
        public enum EquivalenceOptions
        {
            /// <summary>
            /// Flags can be combined: IgnoreRevisionNumber | IgnoreModifiedDate (value 3) skips
            /// both checks, while None compares every shared field.
            /// </summary>
            None = 0,
            IgnoreRevisionNumber = 1,
            IgnoreModifiedDate = 2,
        }
        /// <summary>
        /// Called only from IsEquivalentTo, after other is known to be non-null and the shared
        /// fields have matched, so overrides need compare only their own properties.
        /// </summary>
        protected abstract bool IsEquivalentToCore(SyncItem other);
        /// <summary>
        /// Clone returns this result unchanged, so overrides must return an instance of their own
        /// derived type for the casts in SyncItemUtility to succeed.
        /// </summary>
        protected abstract SyncItem CloneCore();
        /// <summary>
        /// Throws <see cref="SyncItemException"/> if the content of this object is invalid.
        /// </summary>
        protected abstract void ValidateCore();

        /// <summary>
        /// Default constructor.  Needed for serialization.
        /// </summary>
        protected SyncItem() { }

        /// <summary>
        /// Protectee constructor for initializing the sync properties from the derived class
        /// </summary>
        /// <param name="info">Object to copy from</param>
        protected SyncItem([NotNull] SyncItem info)
        {
            // Copies only the four shared fields; derived copy constructors chain to this and copy
            // their own properties.
            Id = info.Id;
            IsDeleted = info.IsDeleted;
            RevisionNumber = info.RevisionNumber;
            ModifiedDate = info.ModifiedDate;
        }

        /// <summary>
        /// ID of the item.
        /// </summary>
        /// <remarks>
        /// All types derived from SyncItem must have an Id property.
        /// </remarks>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore, Order = -999)]
        public string Id { get; set; }
        
        /// <summary>
        /// True if the item has been deleted.
        /// </summary>
        [JsonProperty("del", DefaultValueHandling = DefaultValueHandling.Ignore, Order = -999)]
        [DefaultValue(false)]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// The revision number of the item.
        /// </summary>
        [JsonProperty("rev", NullValueHandling = NullValueHandling.Ignore, Order = -999)]
        public long? RevisionNumber { get; set; }

        /// <summary>
        /// The last-modified date of the item.
        /// </summary>
        [JsonProperty("mod", NullValueHandling = NullValueHandling.Ignore, Order = -999)]
        [JsonConverter(typeof(IsoDateTimeOffsetJsonConverter))]
        public DateTimeOffset? ModifiedDate { get; set; }

        /// <summary>
        /// The &amp;&amp; chain short-circuits, so a null other returns false and the derived hook
        /// runs only when the shared fields agree. Id and IsDeleted are always compared, and each
        /// flag bit skips one field. For example, items that differ only in revision 3 versus 4 are
        /// equivalent with IgnoreRevisionNumber but not with None.
        /// </summary>
        public bool IsEquivalentTo([CanBeNull] SyncItem other, [InstantHandle] EquivalenceOptions options)
        {
            return other != null &&
                   Id == other.Id &&
                   IsDeleted == other.IsDeleted &&
                   ((options & EquivalenceOptions.IgnoreRevisionNumber) != 0 || RevisionNumber == other.RevisionNumber) &&
                   ((options & EquivalenceOptions.IgnoreModifiedDate) != 0 || ModifiedDate == other.ModifiedDate) &&
                   IsEquivalentToCore(other);
        }

        public bool IsEquivalentTo([CanBeNull] SyncItem other)
        {
            // None means the revision number and modified date must match too.
            return IsEquivalentTo(other, EquivalenceOptions.None);
        }

        /// <summary>
        /// Creates a copy of this sync item.
        /// </summary>
        /// <returns>A copy of this sync item.</returns>
        public SyncItem Clone()
        {
            return CloneCore();
        }
        
        /// <summary>
        /// Throws <see cref="SyncItemException"/> if the content of any property is invalid.
        /// </summary>
        public void Validate()
        {
            // A null Id passes validation; only a non-null Id is checked, and it must be 1 to
            // MaxIdLength characters, each from '!' to '~'. Derived checks run only after the ID
            // passes.
            if (Id != null && !SyncUtility.IsLegalId(Id))
                throw new SyncItemException("Id must be a non-empty string without leading or trailing whitespace.");
            ValidateCore();
        }

        /// <summary>
        /// Clears the content of the item.
        /// </summary>
        /// <remarks>
        /// In most cases this method has no effect. Currently it is only used for bible notes.
        /// If <see cref="IsDeleted"/> is true, then this method MUST have an effect when applicable.
        /// </remarks>
        public virtual void ClearContent()
        {
        }

        /// <summary>
        /// Returns this sync item serialized to a JSON string.
        /// </summary>
        /// <returns>JSON representation of this sync item.</returns>
        public override string ToString()
        {
            // Gives the JSON text for logging or debugging, so an item's string form changes
            // whenever its serialized properties change.
            return this.ToJson();
        }
    }
}
