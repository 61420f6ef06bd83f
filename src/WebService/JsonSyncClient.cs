/*
 * Builds and sends the JSON web requests for three sync operations: reading server info, uploading
 * items and fetching the latest items. Each operation has an async and a blocking public method
 * that share one private builder, so both paths send an identical request. The constructor reads
 * the settings once and fixes the output JSON settings, compression choice and authorization
 * header for every request. A creation hook adds headers to each request, and the nested response
 * types expose the status fields that callers read when OK is null.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Libronix.Utility;
using Libronix.Utility.Json;
using Libronix.Utility.Json.Web;
using Libronix.Utility.Net;
using Libronix.Utility.Threading;
using Newtonsoft.Json;

namespace Lorvinix.Sync.WebService
{
    sealed class JsonSyncClient : JsonWebServiceClientBase
    {
        public JsonSyncClient(Uri baseUri, JsonSyncClientSettings settings)
            : base(baseUri, settings)
        {
            m_jsonOutputSettings = settings.JsonOutputSettings;
            m_compressesRequestContent = settings.CompressesRequestContent;
            m_authorizationHeader = settings.AuthorizationHeader;
        }

        public Task<GetServerInfoResponse> GetServerInfoAsync(IWorkState state)
        {
            return CreateGetServerInfoRequest().GetResponseAsync(state);
        }

        public GetServerInfoResponse GetServerInfo(IWorkState state)
        {
            return CreateGetServerInfoRequest().GetResponse(state);
        }

        /// <summary>
        /// The server-info request is created with no path argument and no content.
        /// </summary>
        AutoWebServiceRequest<GetServerInfoResponse> CreateGetServerInfoRequest()
        {
            return CreateRequest<GetServerInfoResponse>();
        }

        public Task<SubmitItemsResponse> SubmitItemsAsync(SyncSubmitItemsRequest request, IWorkState state)
        {
            return CreateSubmitItemsRequest(request).GetResponseAsync(state);
        }

        public SubmitItemsResponse SubmitItems(SyncSubmitItemsRequest request, IWorkState state)
        {
            return CreateSubmitItemsRequest(request).GetResponse(state);
        }

        AutoWebServiceRequest<SubmitItemsResponse> CreateSubmitItemsRequest(SyncSubmitItemsRequest request)
        {
            // Items are posted as JSON to the "up" path, compressed only when the settings ask for
            // it.
            return CreateRequest<SubmitItemsResponse>("up")
                .WithPostMethod()
                .WithContentCompression(m_compressesRequestContent)
                .WithJsonContent(request, m_jsonOutputSettings);
        }

        public Task<GetLatestItemsResponse> GetLatestItemsAsync(SyncGetLatestItemsRequest request, IWorkState state)
        {
            return CreateGetLatestItemsRequest(request).GetResponseAsync(state);
        }

        public GetLatestItemsResponse GetLatestItems(SyncGetLatestItemsRequest request, IWorkState state)
        {
            return CreateGetLatestItemsRequest(request).GetResponse(state);
        }

        AutoWebServiceRequest<GetLatestItemsResponse> CreateGetLatestItemsRequest(SyncGetLatestItemsRequest request)
        {
            // Built the same way as the submit request, but posted to the "down" path with a
            // latest-items body.
            return CreateRequest<GetLatestItemsResponse>("down")
                .WithPostMethod()
                .WithContentCompression(m_compressesRequestContent)
                .WithJsonContent(request, m_jsonOutputSettings);
        }

        /// <summary>
        /// Runs for every request this client creates, so each call carries the auth version
        /// header. The Authorization header is added only when one was configured; when it is null,
        /// none is sent.
        /// </summary>
        protected override void OnRequestCreated(WebServiceRequestBase request)
        {
            var additionalHeaders = new WebHeaderCollection()
            {
                { "x-lorvinix-auth-version", "1.0" },
            };

            if (m_authorizationHeader != null)
                additionalHeaders["Authorization"] = m_authorizationHeader;

            request.WithAdditionalHeaders(additionalHeaders);
        }

        readonly JsonOutputSettings m_jsonOutputSettings;
        readonly bool m_compressesRequestContent;
        readonly string m_authorizationHeader;

        /// <summary>
        /// OK is set when the call succeeds. When it is null, the flags tell the caller why, which
        /// is how JsonSyncService picks the exception it throws.
        /// </summary>
        public sealed class GetServerInfoResponse : IGeneralItemResponse
        {
            public SyncServerInfoResponse OK { get; set; }
            public bool ServiceUnavailable { get; set; }
            public bool Unauthorized { get; set; }
        }

        public sealed class SubmitItemsResponse : IResponseWithRequest
        {
            public SyncSubmitResult<SyncItem> OK { get; set; }
            public string BadRequest { get; set; }
            public bool ServiceUnavailable { get; set; }
            public bool Unauthorized { get; set; }
        }

        public sealed class GetLatestItemsResponse : IResponseWithRequest
        {
            public SyncLatestItemsResult<SyncItem> OK { get; set; }
            public string BadRequest { get; set; }
            public bool ServiceUnavailable { get; set; }
            public bool Unauthorized { get; set; }
        }

        /// <summary>
        /// Lets one error-mapping routine read the unavailable and unauthorized flags from any of
        /// the three responses. IResponseWithRequest adds the BadRequest text, which the
        /// server-info response lacks.
        /// </summary>
        public interface IGeneralItemResponse
        {
            bool ServiceUnavailable { get; set; }
            bool Unauthorized { get; set; }
        }

        public interface IResponseWithRequest : IGeneralItemResponse
        {
            string BadRequest { get; set; }
        }
    }

    /// <summary>
    /// Adds the client-specific options, read once by the JsonSyncClient constructor, to the base
    /// web-service settings.
    /// </summary>
    class JsonSyncClientSettings : JsonWebServiceClientSettings
    {
        public JsonOutputSettings JsonOutputSettings { get; set; }
        public bool CompressesRequestContent { get; set; }
        public string AuthorizationHeader { get; set; }
    }
}
