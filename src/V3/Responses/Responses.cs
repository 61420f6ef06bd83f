/*
 * Plain settable data classes for the V3 response bodies, with no behaviour of their own. They
 * nest: LatestItems carries items, UploadResult entries and string requests. Each UploadResult
 * splits one upload's outcomes into SuccessfulItem, ConflictingItem and ErrorItem lists, and
 * ServerIdInfo lists PreviousServerId entries.
 */
using System;
using System.Collections.ObjectModel;
using Libronix.Utility;
using Newtonsoft.Json;

namespace Lorvinix.Sync.V3.Responses
{
    public sealed class BadRequestResponse
    {
        public string Message { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// Holds up to four versions of one item under a single Id; nothing here requires any of them
    /// to be set.
    /// </summary>
    public sealed class ConflictingItem
    {
        public string Id { get; set; }
        public SyncItem Original { get; set; }
        public SyncItem Conflict { get; set; }
        public SyncItem Submitted { get; set; }
        public SyncItem Recommended { get; set; }
    }

    public sealed class ErrorItem
    {
        public string Id { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }
    }

    public sealed class LatestItems
    {
        public string Milestone { get; set; }
        public bool Partial { get; set; }
        /// <summary>
        /// The collections are read-only to holders, but every property has a public setter, so an
        /// instance can be filled in after construction.
        /// </summary>
        public ReadOnlyCollection<SyncItem> Items { get; set; }
        public ReadOnlyCollection<UploadResult> Uploads { get; set; }
        public ReadOnlyCollection<string> Requests { get; set; }
    }

    public sealed class NotAcceptableResponse
    {
        public ReadOnlyCollection<string> AcceptableTypes { get; set; }
    }

    public sealed class PreviousServerId
    {
        public string ServerId { get; set; }
        public int Epoch { get; set; }
    }

    public sealed class ServerIdInfo
    {
        public string ServerId { get; set; }
        public ReadOnlyCollection<PreviousServerId> PreviousIds { get; set; }
    }

    public sealed class SuccessfulItem
    {
        public string Id { get; set; }
        /// <summary>
        /// Version is a 64-bit long, while Epoch is a 32-bit int, the same type as
        /// PreviousServerId.Epoch.
        /// </summary>
        public long Version { get; set; }
        public int Epoch { get; set; }
    }

    public sealed class UnavailableResponse
    {
        public string Code { get; set; }
    }

    public sealed class UploadInfo
    {
        public string UploadId { get; set; }
    }

    public sealed class UploadResult
    {
        public string Id { get; set; }
        public ReadOnlyCollection<SuccessfulItem> Success { get; set; }
        public ReadOnlyCollection<ConflictingItem> Conflicts { get; set; }
        public ReadOnlyCollection<ErrorItem> Errors { get; set; }
    }
}
