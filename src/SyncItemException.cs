/*
 * Exception thrown when sync data is malformed, for example by SyncItem.Validate and the derived
 * ValidateCore checks, which SyncUtility.ReplaceInvalidSyncItem catches. Besides the standard
 * constructors, it can wrap a SyncError, whose ErrorMessage becomes the exception message and
 * which stays available through the SyncError property.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Lorvinix.Sync
{
    /// <summary>
    /// Exception indicating malformed sync data.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1064:ExceptionsShouldBePublic",
        Justification = "Not intended to be thrown/caught elsewhere.")]
    [Serializable]
    public class SyncItemException
        : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public SyncItemException()
        {
        }

        /// <summary>
        /// Creates a new exception from a specified error message.
        /// </summary>
        /// <param name="message">Error message.</param>
        public SyncItemException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates a new exception from a specified error message and inner exception.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="innerException">Inner exception.</param>
        public SyncItemException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Creates a new exception from an error object.
        /// </summary>
        /// <param name="syncError">The error.</param>
        public SyncItemException(SyncError syncError)
            : base(syncError.ErrorMessage)
        {
            // Only this constructor stores an error object; every other constructor leaves it
            // null.
            m_syncError = syncError;
        }

        /// <summary>
        /// The error that triggered this exception.
        /// </summary>
        public SyncError SyncError
        {
            // Returns null unless the exception was built from a SyncError.
            get { return m_syncError;  }
        }

        /// <summary>
        /// Assigned once at construction and never changed afterwards.
        /// </summary>
        private readonly SyncError m_syncError;

        /// <summary>
        /// Creates a new exception using custom serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Serialization context.</param>
        protected SyncItemException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
