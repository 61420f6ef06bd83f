/*
 * Drives the JSON sync service over real HTTP on the loopback address. Two in-memory clients sync
 * notes through a local sync web server. Small listeners that give one fixed answer check how HTTP
 * errors and unreadable bodies turn into client exceptions. CreateClient pairs an in-memory
 * repository with a JSON service for one client id, and Sync runs one normal, unrestricted sync
 * for that client.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Libronix.Utility.Net;
using Lorvinix.Sync.Client;
using Lorvinix.Sync.Client.InMemory;
using Lorvinix.Sync.WebServer;
using Lorvinix.Sync.WebService;
using Xunit;

namespace Lorvinix.Sync.Tests
{
	public class HttpSyncTests
	{
		/// <summary>
		/// compresses sets whether request bodies are compressed, so the round-trip test runs once
		/// each way.
		/// </summary>
		static (SyncClient Client, InMemorySyncClientRepository<NoteItem> Repository) CreateClient(Uri uri, string clientId, bool compresses)
		{
			var repository = new InMemorySyncClientRepository<NoteItem>(null);
			var service = new JsonSyncService<NoteItem>(uri, clientId, new WebServiceRequestSettings()) { CompressesRequestContent = compresses };
			return (new SyncClient(repository, service), repository);
		}

		// A sync URI on 127.0.0.1 at a port that nothing listens on.
		static Uri FreeLoopbackUri()
		{
			// Port 0 makes the system pick a free port. The listener is stopped before returning,
			// so nothing holds the port when the caller uses it.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var uri = new Uri("http://127.0.0.1:" + ((IPEndPoint) probe.LocalEndpoint).Port + "/sync/");
			probe.Stop();
			return uri;
		}

		static SyncClientSyncResult Sync(SyncClient client) => client.Sync(SyncPurpose.Normal, SyncRestrictions.None, new WorkState());

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void TwoClientsSyncOverHttp(bool compresses)
		{
			using var server = new SyncWebServer<NoteItem>();
			server.Start();
			var (client1, repository1) = CreateClient(server.BaseUri, "c1", compresses);
			var (client2, repository2) = CreateClient(server.BaseUri, "c2", compresses);

			// The non-ASCII text and the date's offset check that both survive the JSON round trip
			// unchanged.
			repository1.CreateOrEditItem(new NoteItem { Id = "a", Text = "über", ModifiedDate = TestDates.At(1) });
			// client1 uploads one item, and client2 then downloads it at revision 1.
			Assert.Equal(1, Sync(client1).UploadSuccessCount);
			Assert.Equal(1, Sync(client2).DownloadSuccessCount);
			var received = repository2.GetItems().Single();
			Assert.Equal(("über", TestDates.At(1), 1L), (received.Text, received.ModifiedDate.Value, received.RevisionNumber.Value));
			Assert.Equal(TestDates.At(1).Offset, received.ModifiedDate.Value.Offset);

			received.Text = "edited";
			received.ModifiedDate = TestDates.At(2);
			repository2.CreateOrEditItem(received);
			// c2 has to upload its edit before c1 syncs, because c1 can only download what the
			// server already holds.
			Sync(client2);
			Sync(client1);
			Assert.Equal("edited", repository1.GetItems().Single().Text);

			// A delete from c1 reaches c2 and removes the item from c2's repository.
			repository1.CreateOrEditItem(new NoteItem { Id = "a", IsDeleted = true, ModifiedDate = TestDates.At(3) });
			Sync(client1);
			Sync(client2);
			Assert.Empty(repository2.GetItems());
		}

		[Theory]
		[InlineData("up", "{ not json")]
		[InlineData("down", "{\"itemMilestone\": 12}")]
		public async Task UnreadableBodiesAreBadRequests(string path, string body)
		{
			using var server = new SyncWebServer<NoteItem>();
			server.Start();
			using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
			// Both an unparseable up body and a down body that gives the milestone as a number get
			// a 400 response whose text contains does not read.
			var response = await http.PostAsync(new Uri(server.BaseUri, path), new System.Net.Http.StringContent(body));
			Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
			Assert.Contains("does not read", await response.Content.ReadAsStringAsync());
		}

		/// <summary>
		/// A listener on 127.0.0.1 that answers every request with one status and body.
		/// </summary>
		sealed class FixedAnswer : IDisposable
		{
			/// <summary>
			/// A background loop answers each request with the same status and body for as long as
			/// the listener listens. Dispose closes the listener, after which no more requests are
			/// answered.
			/// </summary>
			public FixedAnswer(HttpStatusCode status, string body)
			{
				Uri = FreeLoopbackUri();
				// The prefix is the full sync URI. It ends in a slash, as HttpListener prefixes
				// require.
				m_listener.Prefixes.Add(Uri.AbsoluteUri);
				m_listener.Start();
				Task.Run(async () =>
				{
					while (m_listener.IsListening)
					{
						var context = await m_listener.GetContextAsync();
						byte[] bytes = Encoding.UTF8.GetBytes(body);
						context.Response.StatusCode = (int) status;
						context.Response.OutputStream.Write(bytes, 0, bytes.Length);
						context.Response.Close();
					}
				});
			}

			public Uri Uri { get; }

			public void Dispose() => m_listener.Close();

			readonly HttpListener m_listener = new HttpListener();
		}

		[Theory]
		[InlineData(HttpStatusCode.Unauthorized, "", SyncClientExceptionErrorKind.Unauthorized)]
		[InlineData(HttpStatusCode.ServiceUnavailable, "", SyncClientExceptionErrorKind.ServiceUnavailable)]
		[InlineData(HttpStatusCode.BadRequest, "bad", SyncClientExceptionErrorKind.Other)]
		[InlineData(HttpStatusCode.OK, "{\"v\":7,\"serverId\":\"s\"}", SyncClientExceptionErrorKind.Other, "Unsupported version 7")]
		[InlineData(HttpStatusCode.OK, "not json", SyncClientExceptionErrorKind.Other, "does not read")]
		public void ConnectFailuresAreSyncClientExceptions(HttpStatusCode status, string body, SyncClientExceptionErrorKind kind, string message = null)
		{
			using var answer = new FixedAnswer(status, body);
			var service = new JsonSyncService<NoteItem>(answer.Uri, "c1", new WebServiceRequestSettings());
			var exception = Assert.Throws<SyncClientException>(() => service.Connect(new WorkState()));
			Assert.Equal(kind, exception.ErrorKind);
			if (message != null)
				Assert.Contains(message, exception.Message);
		}

		[Fact]
		public void SubmitBadRequestAndNoServerAreSyncClientExceptions()
		{
			using (var answer = new FixedAnswer(HttpStatusCode.BadRequest, "no such client"))
			{
				var service = new JsonSyncService<NoteItem>(answer.Uri, "c1", new WebServiceRequestSettings());
				// A 400 reply to a submit puts the reply body into the exception message.
				var exception = Assert.Throws<SyncClientException>(() => service.SubmitItems(new SyncItem[0], new SyncSubmitItemsSettings(), new WorkState()));
				Assert.Contains("no such client", exception.Message);
			}

			// With nothing listening, the connect fails at the HTTP level, and the web-service
			// exception is kept as the inner exception.
			var refused = Assert.Throws<SyncClientException>(() => new JsonSyncService<NoteItem>(FreeLoopbackUri(), "c1", new WebServiceRequestSettings()).Connect(null));
			Assert.IsType<WebServiceException>(refused.InnerException);
		}
	}
}
