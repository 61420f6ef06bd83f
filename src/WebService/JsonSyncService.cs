/*
 * Implements the sync service over JSON HTTP, building a fresh JsonSyncClient for each call.
 * Connect fetches the server info, checks the API version and stores the server ID. SubmitItems
 * and GetLatestItems then put that stored ID, which is null if Connect has not succeeded, into
 * each request alongside the client ID. Every call checks for an OK body of the expected version
 * and turns failure flags or web-service exceptions into SyncClientException. Disconnect closes
 * the pooled connections of the configured connection group for the sync URI.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Libronix.Utility;
using Libronix.Utility.Json;
using Libronix.Utility.Logging;
using Libronix.Utility.Net;
using Libronix.Utility.Threading;
using Lorvinix.Sync.Client;
using Lorvinix.Sync.Server;
using Newtonsoft.Json;

namespace Lorvinix.Sync.WebService
{
    public sealed class JsonSyncService<TSyncItem> : ISyncService
        where TSyncItem : SyncItem, new()
    {
        const string c_webServiceExceptionMessagePrefix = "Web service error: ";
        /// <summary>
        /// The arguments are the version the server reported, then the version this code expects.
        /// For example, a server reporting 1 against CurrentVersion 0 gives "Unsupported version 1
        /// (current version 0)."
        /// </summary>
        const string c_unsupportedVersionMessageFormat = "Unsupported version {0} (current version {1}).";
        /// <summary>
        /// The first placeholder receives the client IDs serialized as JSON, and the second the
        /// server's BadRequest text.
        /// </summary>
        const string c_badRequest = "BadRequest returned. Request: {0}, Response: {1}";

        public JsonSyncService(Uri syncUri, string clientId, WebServiceRequestSettings webServiceRequestSettings,
                               string authorizationHeader = null)
        {
            m_syncUri = syncUri;
            m_webServiceRequestSettings = webServiceRequestSettings;
            m_clientId = clientId;
            m_authorizationHeader = authorizationHeader;
        }

        /// <summary>
        /// Both properties are read each time a client is created, so a change applies from the
        /// next call onward.
        /// </summary>
        public bool CompressesRequestContent { get; set; }
        public bool IndentsJson { get; set; }

        public string ServerId
        {
            get { return m_serverId; }
        }

        public void Connect(IWorkState state)
        {
            // Once a server ID is stored, later calls return without contacting the server. A
            // failed attempt leaves the ID null, so the next Connect tries again.
            if (m_serverId != null)
                return;

            try
            {
                var response = CreateJsonSyncClient().GetServerInfo(state);
                var sinfo = response.OK;
                // A null OK means the server answered with some other status, and the response
                // flags choose which exception is thrown.
                if (sinfo == null)
                    throw CreateExceptionForCommonErrors("Connect", response);

                if (sinfo.Version != SyncServerInfoResponse.CurrentVersion)
                {
                    throw new SyncClientException(StringUtility.FormatInvariant(c_unsupportedVersionMessageFormat,
                                                                                sinfo.Version,
                                                                                SyncServerInfoResponse.CurrentVersion));
                }

                // This is checked before anything is stored, so a null or empty ID is never kept
                // and Connect can be called again.
                if (StringUtility.IsNullOrEmpty(sinfo.ServerId))
                    throw new SyncClientException("Server ID is null or empty.");

                m_serverId = sinfo.ServerId;
            }
            catch (WebServiceException ex)
            {
                // Web-service failures reach callers as SyncClientException, with the original
                // exception kept as the inner exception.
                throw new SyncClientException(c_webServiceExceptionMessagePrefix + ex.Message, ex);
            }
        }

        public SyncSubmitResult<SyncItem> SubmitItems(System.Collections.Generic.IEnumerable<SyncItem> items,
                                                      SyncSubmitItemsSettings settings, IWorkState state)
        {
            // Uses the server ID stored by Connect, which is null if Connect has not succeeded.
            var clientIds = new SyncClientIds
            {
                ServerId = m_serverId,
                ClientId = m_clientId,
            };

            var request = new SyncSubmitItemsRequest
            {
                ClientIds = clientIds,
                Items = items,
                CanPatch = settings.CanPatch,
            };

            try
            {
                var response = CreateJsonSyncClient().SubmitItems(request, state);
                var result = response.OK;
                if (result == null)
                    throw CreateExceptionForCommonErrorWithRequest("SubmitItems", request.ClientIds, response);

                // A body that parsed but reports any other version is rejected.
                if (result.Version != SyncSubmitResult<SyncItem>.CurrentVersion)
                {
                    throw new SyncClientException(StringUtility.FormatInvariant(c_unsupportedVersionMessageFormat,
                                                                                result.Version,
                                                                                SyncSubmitResult<SyncItem>.CurrentVersion));
                }

                return result;
            }
            catch (WebServiceException ex)
            {
                throw new SyncClientException(c_webServiceExceptionMessagePrefix + ex.Message, ex);
            }
        }

        public SyncLatestItemsResult<SyncItem> GetLatestItems(SyncMilestones milestones,
                                                              SyncLatestItemsSettings settings, IWorkState state)
        {
            // Null milestones or settings fall back to default instances, so the request below can
            // read their members directly.
            milestones = milestones ?? new SyncMilestones();
            settings = settings ?? new SyncLatestItemsSettings ();

            var clientIds = new SyncClientIds
                            {
                                ServerId = m_serverId,
                                ClientId = m_clientId,
                            };

            // Empty ID lists are turned into null by NullIfEmpty, and the request's
            // NullValueHandling.Ignore then leaves null lists out of the JSON.
            var request = new SyncGetLatestItemsRequest
                          {
                              ClientIds = clientIds,
                              PermissionMilestone = milestones.PermissionMilestone,
                              ItemMilestone = milestones.ItemMilestone,
                              CanPatch = settings.CanPatch,
                              RequestedItemIds = settings.RequestedItemIds.NullIfEmpty(),
                              UploadedItemIds = settings.UploadedItemIds.NullIfEmpty(),
                          };

            try
            {
                var response = CreateJsonSyncClient().GetLatestItems(request, state);
                var result = response.OK;
                if (result == null)
                    throw CreateExceptionForCommonErrorWithRequest("GetLatestItems", request.ClientIds, response);

                if (result.Version != SyncLatestItemsResult<SyncItem>.CurrentVersion)
                {
                    throw new SyncClientException(StringUtility.FormatInvariant(c_unsupportedVersionMessageFormat,
                                                                                result.Version,
                                                                                SyncLatestItemsResult<SyncItem>.CurrentVersion));
                }

                // Each returned item passes through SyncUtility.ReplaceInvalidSyncItem. A missing
                // list is treated as empty on input, and an empty result is stored back as null.
                result.Items = result.Items.EmptyIfNull().Select(SyncUtility.ReplaceInvalidSyncItem).NullIfEmpty ();
                return result;
            }
            catch (WebServiceException ex)
            {
                throw new SyncClientException(c_webServiceExceptionMessagePrefix + ex.Message, ex);
            }
        }

        /// <summary>
        /// BadRequest takes precedence, and its message includes the client IDs that were sent.
        /// Only when it is null do the general flags decide.
        /// </summary>
        SyncClientException CreateExceptionForCommonErrorWithRequest(string callerInfo, SyncClientIds clientIds,
                                                                     JsonSyncClient.IResponseWithRequest response)
        {
            if (response.BadRequest != null)
            {
                return new SyncClientException(StringUtility.FormatInvariant(c_badRequest,
                                                                             JsonUtility.ToJson(clientIds),
                                                                             response.BadRequest));
            }
            return CreateExceptionForCommonErrors(callerInfo, response);
        }

        SyncClientException CreateExceptionForCommonErrors(string callerInfo,
                                                           JsonSyncClient.IGeneralItemResponse response)
        {
            // The flags are checked in order: unavailable first, then unauthorized. If neither is
            // set, the status was unexpected and the exception is built without an error kind.
            if (response.ServiceUnavailable)
            {
                return new SyncClientException(StringUtility.FormatInvariant(
                    "{0} returned service unavailable for SyncItem type {1}.", callerInfo, typeof(TSyncItem)),
                                               SyncClientExceptionErrorKind.ServiceUnavailable);
            }

            if (response.Unauthorized)
            {
                return new SyncClientException(StringUtility.FormatInvariant(
                    "{0} returned forbidden for SyncItem type {1}.", callerInfo, typeof(TSyncItem)),
                                               SyncClientExceptionErrorKind.Unauthorized);
            }

            return new SyncClientException(
                StringUtility.FormatInvariant("{0} received an incorrect status code in its response", callerInfo));
        }

        public void Disconnect(IWorkState state)
        {
            // Without a configured connection group name, nothing is closed.
            var connectionGroupName = m_webServiceRequestSettings.ConnectionGroupName;
            if (connectionGroupName != null)
            {
                // ServicePointManager groups connections by the URI's scheme, host and port, so
                // this finds the pool used by the requests to m_syncUri.
                var servicePoint = ServicePointManager.FindServicePoint(m_syncUri);
                Log.Debug("Closing {0} connections for {1}.", servicePoint.CurrentConnections, m_syncUri);
                servicePoint.CloseConnectionGroup(connectionGroupName);
                Log.Debug("{0} connections remain for {1}.", servicePoint.CurrentConnections, m_syncUri);
            }
        }

        JsonInputSettings CreateInputSettings()
        {
            JsonInputSettings jsonInputSettings = SyncJsonUtility.CreateInputSettings<TSyncItem>();
            // Properties that TSyncItem does not define are skipped instead of failing
            // deserialization, so extra fields from the server do not break reading.
            jsonInputSettings.IgnoresExtraProperties = true;

            return jsonInputSettings;
        }

        JsonOutputSettings CreateOutputSettings()
        {
            JsonOutputSettings jsonOutputSettings = SyncJsonUtility.CreateOutputSettings<TSyncItem>();
            // IndentsJson affects only the request bodies this service writes, not how responses
            // are read.
            jsonOutputSettings.IsIndented = IndentsJson;

            return jsonOutputSettings;
        }

        /// <summary>
        /// Each call builds a new client carrying the current CompressesRequestContent value and
        /// freshly created JSON settings for TSyncItem.
        /// </summary>
        JsonSyncClient CreateJsonSyncClient()
        {
            return new JsonSyncClient(
                m_syncUri,
                new JsonSyncClientSettings
                {
                    RequestSettings = m_webServiceRequestSettings,
                    JsonInputSettings = CreateInputSettings(),
                    JsonOutputSettings = CreateOutputSettings(),
                    CompressesRequestContent = CompressesRequestContent,
                    AuthorizationHeader = m_authorizationHeader,
                });
        }

        readonly Uri m_syncUri;
        readonly WebServiceRequestSettings m_webServiceRequestSettings;
        readonly string m_clientId;
        readonly string m_authorizationHeader;
        /// <summary>
        /// This is the only field that changes: it stays null until Connect succeeds and is never
        /// reassigned after that.
        /// </summary>
        string m_serverId;

        static readonly Logger Log = LogManager.GetLogger("JsonSyncService");
    }
}
