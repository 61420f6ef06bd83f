// Stand-in for the sync web server that JsonSyncService talks to. It only carries HTTP on 127.0.0.1;
// the answers come from the library's own SyncServer.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Libronix.Utility.Json;
using Lorvinix.Sync.Server;
using Lorvinix.Sync.Server.InMemory;
using Lorvinix.Sync.WebService;
using Newtonsoft.Json;

namespace Lorvinix.Sync.WebServer
{
	public sealed class SyncWebServer<TSyncItem> : IDisposable
		where TSyncItem : SyncItem, new()
	{
		public SyncWebServer()
			: this(new InMemorySyncServerRepository<TSyncItem>())
		{
		}

		public SyncWebServer(ISyncServerRepository repository, int port = 0)
		{
			Server = new SyncServer(repository);
			m_port = port;
		}

		public SyncServer Server { get; }

		public Uri BaseUri { get; private set; }

		public void Start()
		{
			BaseUri = new Uri("http://127.0.0.1:" + (m_port != 0 ? m_port : GetFreePort()) + "/sync/");
			m_listener = new HttpListener();
			m_listener.Prefixes.Add(BaseUri.AbsoluteUri);
			m_listener.Start();
			m_listening = Task.Run(ListenAsync);
		}

		public void Stop()
		{
			if (m_listener == null)
				return;
			m_listener.Close();
			m_listening.Wait();
			m_listener = null;
		}

		public void Dispose() => Stop();

		private async Task ListenAsync()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = await m_listener.GetContextAsync().ConfigureAwait(false);
				}
				catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
				{
					return;
				}
				_ = Task.Run(() => Handle(context));
			}
		}

		private void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			string path = request.Url.AbsolutePath.Substring(BaseUri.AbsolutePath.Length).Trim('/');
			try
			{
				object answer;
				if (request.HttpMethod == "GET" && path.Length == 0)
				{
					answer = new SyncServerInfoResponse { Version = SyncServerInfoResponse.CurrentVersion, ServerId = Server.ServerId };
				}
				else if (request.HttpMethod == "POST" && path == "up")
				{
					var submit = ReadBody<SyncSubmitItemsRequest>(request);
					answer = Server.SubmitItems(submit.ClientIds ?? new SyncClientIds(), submit.Items ?? Enumerable.Empty<SyncItem>(), new SyncSubmitItemsSettings { CanPatch = submit.CanPatch });
				}
				else if (request.HttpMethod == "POST" && path == "down")
				{
					var latest = ReadBody<SyncGetLatestItemsRequest>(request);
					answer = Server.GetLatestItems(latest.ClientIds ?? new SyncClientIds(),
						new SyncMilestones { PermissionMilestone = latest.PermissionMilestone, ItemMilestone = latest.ItemMilestone },
						new SyncLatestItemsSettings { CanPatch = latest.CanPatch, RequestedItemIds = latest.RequestedItemIds, UploadedItemIds = latest.UploadedItemIds });
				}
				else
				{
					Respond(context, HttpStatusCode.NotFound, "No such resource: " + request.Url.AbsolutePath);
					return;
				}
				Respond(context, HttpStatusCode.OK, answer.ToJson(SyncJsonUtility.CreateOutputSettings<TSyncItem>()));
			}
			catch (Exception ex) when (ex is JsonException || ex is InvalidDataException || ex is FormatException)
			{
				Respond(context, HttpStatusCode.BadRequest, "The request body does not read: " + ex.Message);
			}
		}

		private static T ReadBody<T>(HttpListenerRequest request)
			where T : class
		{
			Stream body = request.InputStream;
			if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
				body = new GZipStream(body, CompressionMode.Decompress);
			using (var reader = new StreamReader(body, Encoding.UTF8))
				return JsonUtility.FromJson<T>(reader.ReadToEnd(), SyncJsonUtility.CreateInputSettings<TSyncItem>()) ?? throw new JsonSerializationException("The request body is empty.");
		}

		private static void Respond(HttpListenerContext context, HttpStatusCode status, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			context.Response.StatusCode = (int) status;
			context.Response.ContentType = status == HttpStatusCode.OK ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		private static int GetFreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private readonly int m_port;
		private HttpListener m_listener;
		private Task m_listening;
	}
}
