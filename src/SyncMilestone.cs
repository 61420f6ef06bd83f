/*
 * Immutable checkpoint of sync progress: a revision number, an optional item ID within that
 * revision, and the last revision known to be completed. Its text form
 * "revision:itemId¦lastCompleted" is written by ToString and parsed by FromString, and
 * SyncMilestoneJsonConverter uses that text form for JSON. Equality, hashing and ordering use only
 * the revision number and item ID. When the item ID is null, the constructor makes the last
 * completed revision equal the revision number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using JetBrains.Annotations;
using Libronix.Utility;
using Newtonsoft.Json;

namespace Lorvinix.Sync
{
    /// <summary>
    /// Stores the state from a sync command that can be passed to a subsequent command to get a delta.
    /// </summary>
    [JsonConverter(typeof(SyncMilestoneJsonConverter))]
    [SuppressMessage("Microsoft.Design", "CA1036:OverrideMethodsOnComparableTypes",
        Justification = "Want to use Microsoft.CodeAnalysis.PublicApiAnalyzers.")]
    public struct SyncMilestone
        : IEquatable<SyncMilestone>,
          IComparable<SyncMilestone>,
          IComparable
    {
        /// <summary>
        /// Creates a new instance of this type.
        /// </summary>
        /// <param name="revisionNumber">The new milestone revision number.</param>
        /// <param name="itemId">The new milestone item ID.</param>
        /// <param name="lastCompletedRevisionNumber">The previous milestone revision number.</param>
        /// <returns>A new instance.</returns>
        public static SyncMilestone Create([CanBeNull] long? revisionNumber, [CanBeNull] string itemId, [CanBeNull] long? lastCompletedRevisionNumber)
        {
            // The only factory that sets the last completed revision explicitly; even so, the
            // constructor replaces it with revisionNumber when itemId is null.
            return new SyncMilestone(revisionNumber, itemId, lastCompletedRevisionNumber);
        }

        /// <summary>
        /// Creates a new instance of this type.
        /// </summary>
        /// <param name="revisionNumber">The milestone revision number.</param>
        /// <param name="itemId">The milestone item ID.</param>
        public static SyncMilestone FromRevisionNumberAndItemId([CanBeNull] long? revisionNumber, [CanBeNull] string itemId)
        {
            // The last completed revision is left as null, unless itemId is null, in which case it
            // becomes revisionNumber.
            return new SyncMilestone(revisionNumber, itemId);
        }

        /// <summary>
        /// Creates a new instance from a sync item.
        /// </summary>
        /// <param name="syncItem">The sync item.</param>
        public static SyncMilestone FromSyncItem([NotNull] SyncItem syncItem)
        {
            // Takes the item's revision and Id; an item with a null Id gives a milestone whose
            // last completed revision equals its revision.
            return new SyncMilestone(syncItem.RevisionNumber, syncItem.Id);
        }

        /// <summary>
        /// Creates a new instance from a permission.
        /// </summary>
        /// <param name="permission">The permission.</param>
        public static SyncMilestone FromPermission([NotNull] SyncPermission permission)
        {
            // Same as FromSyncItem, using the permission's revision and Id.
            return new SyncMilestone(permission.RevisionNumber, permission.Id);
        }

        /// <summary>
        /// Parses the ToString format. Null returns null, and an empty string returns the default
        /// milestone with all fields null. For example, "42:abc¦40" gives revision 42, ID "abc" and
        /// last completed 40. "42" gives revision 42, no ID and last completed 42, because the
        /// constructor copies the revision. "42:abc" gives last completed null. Non-numeric
        /// revision text makes Int64.Parse throw FormatException.
        /// </summary>
        public static SyncMilestone? FromString([CanBeNull] string text)
        {
            if (text == null)
                return null;

            if (text.Length == 0)
                return new SyncMilestone();

            string[] parts;

            // The limit of two parts splits only at the first ':', so any later ':' stays inside
            // the item ID.
            parts = text.Split(new[] { ':' }, 2);

            long? revisionNumber = parts[0].Length == 0 ? (long?) null : Int64.Parse(parts[0], CultureInfo.InvariantCulture);

            string[] parts2;
            string itemId;
            long? lastCompletedRevisionNumber;
            if (parts.Length == 2)
            {
                // This split is unlimited, so an ID containing '¦' gives more than two parts and
                // takes the else branch. For example, "5:a¦b¦6" gives ID "a¦b¦6" with last
                // completed null.
                parts2 = parts[1].Split(new[] { '¦' });
                if (parts2.Length == 2)
                {
                    itemId = parts2[0];
                    // An empty part after '¦', as in "42:abc¦", means last completed is null.
                    lastCompletedRevisionNumber = parts2[1].Length == 0 ? (long?)null : Int64.Parse(parts2[1], CultureInfo.InvariantCulture);
                }
                else
                {
                    itemId = parts[1];
                    lastCompletedRevisionNumber = null;
                }
            }
            else
            {
                itemId = null;
                lastCompletedRevisionNumber = null;
            }

            return new SyncMilestone(revisionNumber, itemId, lastCompletedRevisionNumber);
        }

        /// <summary>
        /// The revision number (synced), or <c>null</c>.
        /// </summary>
        public long? RevisionNumber
        {
            get { return m_revisionNumber; }
        }

        /// <summary>
        /// The item ID (synced), or <c>null</c>.
        /// </summary>
        /// <remarks>
        /// Might not be synced if there are multiple items associated with a single revision number.
        /// </remarks>
        public string ItemId
        {
            get { return m_itemId; }
        }

        /// <summary>
        /// The last successful sync (not necessarily synced), or <c>null</c>.
        /// </summary>
        public long? LastCompletedRevisionNumber
        {
            get { return m_lastCompletedRevisionNumber; }
        }

        /// <summary>
        /// Compares this milestone to another.
        /// </summary>
        /// <param name="other">The other to compare as.</param>
        /// <returns>True if the milestones are equal; false otherwise.</returns>
        public bool Equals(SyncMilestone other)
        {
            // LastCompletedRevisionNumber is not compared, so milestones that differ only in that
            // value are equal; GetHashCode matches this by hashing the same two fields.
            return m_revisionNumber == other.m_revisionNumber && m_itemId == other.m_itemId;
        }

        /// <summary>
        /// Compares this milestone to another object.
        /// </summary>
        /// <param name="obj">The other object to compare as.</param>
        /// <returns>True if <paramref name="obj"/> is a <see cref="SyncMilestone"/> and is equal to this milestone; false otherwise.</returns>
        public override bool Equals(object obj)
        {
            // The exact-type check rejects boxed values of any other type, including null.
            return !ReferenceEquals(null, obj) && obj.GetType() == GetType() && Equals((SyncMilestone)obj);
        }

        /// <summary>
        /// Combields the hash code of the revision number and item ID.
        /// </summary>
        /// <returns>A hash code for this milestone.</returns>
        public override int GetHashCode()
        {
            return HashCodeUtility.CombineHashCodes(ObjectUtility.GetHashCode(m_revisionNumber), ObjectUtility.GetHashCode(m_itemId));
        }

        /// <summary>
        /// Compares this milestone to another.  First by revision number; second by item ID.
        /// </summary>
        /// <param name="other">The other to compare as.</param>
        /// <returns>
        /// A value that indicates the relative order of the objects being compared. The return value has these
        /// meanings: Less than zero: This object is less than the other parameter.
        /// Zero: This object is equal to other. Greater than zero: This object is greater than other.
        /// </returns>
        public int CompareTo(SyncMilestone other)
        {
            // Comparer<long?>.Default sorts a null revision before any number. Ties are broken by
            // an ordinal comparison of the item IDs, which also sorts null first. For example,
            // (5,"b") < (6,"a") and (5,"a") < (5,"b").
            int cmpRev = Comparer<long?>.Default.Compare(m_revisionNumber, other.m_revisionNumber);
            return cmpRev != 0 ? cmpRev : StringComparer.Ordinal.Compare(m_itemId, other.m_itemId);
        }

        int IComparable.CompareTo(object obj)
        {
            return ComparableImpl.CompareToObject(this, obj);
        }

        /// <calculated>left.Equals(right)</calculated>
        public static bool operator ==(SyncMilestone left, SyncMilestone right)
        {
            return left.Equals(right);
        }
        /// <calculated>!left.Equals(right)</calculated>
        public static bool operator !=(SyncMilestone left, SyncMilestone right)
        {
            return !left.Equals(right);
        }
        /// <calculated>left.CompareTo(right) &lt; 0</calculated>
        public static bool operator <(SyncMilestone left, SyncMilestone right)
        {
            return left.CompareTo(right) < 0;
        }
        /// <calculated>left.CompareTo(right) &gt; 0</calculated>
        public static bool operator >(SyncMilestone left, SyncMilestone right)
        {
            return left.CompareTo(right) > 0;
        }
        /// <calculated>left.CompareTo(right) &lt;= 0</calculated>
        public static bool operator <=(SyncMilestone left, SyncMilestone right)
        {
            return left.CompareTo(right) <= 0;
        }
        /// <calculated>left.CompareTo(right) &gt;= 0</calculated>
        public static bool operator >=(SyncMilestone left, SyncMilestone right)
        {
            return left.CompareTo(right) >= 0;
        }

        public override string ToString()
        {
            // With no item ID, only the revision is written, and a null revision writes an empty
            // string; this is why FromString turns "" back into the default milestone. With an ID,
            // the '¦' separator is always written, and a null last completed revision leaves it
            // trailing, as in "42:abc¦".
            return m_itemId == null ? m_revisionNumber.ToString() : m_revisionNumber + ":" + m_itemId + "¦" + m_lastCompletedRevisionNumber;
        }

        private SyncMilestone([CanBeNull] long? revisionNumber, [CanBeNull] string itemId, [CanBeNull] long? lastCompletedRevisionNumber = null)
        {
            m_revisionNumber = revisionNumber;
            m_itemId = itemId;
            // Forcing last completed to equal the revision when there is no item ID lets the
            // ID-less text form leave it out without losing information.
            m_lastCompletedRevisionNumber = itemId == null ? revisionNumber : lastCompletedRevisionNumber;
        }

        /// <summary>
        /// All three fields are readonly and set only by the private constructor, so instances
        /// never change after creation.
        /// </summary>
        private readonly string m_itemId;
        private readonly long? m_revisionNumber;
        private readonly long? m_lastCompletedRevisionNumber;
    }
}
