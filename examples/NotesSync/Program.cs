// The library's short example: two clients sync notes through the stand-in sync web server on
// 127.0.0.1 under a SyncManager; one adds and edits notes, the other syncs and prints them.
using System;
using System.Linq;
using System.Threading;
using Libronix.Utility.Net;
using Lorvinix.Sync;
using Lorvinix.Sync.Client;
using Lorvinix.Sync.Client.InMemory;
using Lorvinix.Sync.WebServer;
using Lorvinix.Sync.WebService;
using Newtonsoft.Json;

using var webServer = new SyncWebServer<NoteItem>();
webServer.Start();
Console.WriteLine("Sync web server at {0}", webServer.BaseUri);

var writer = new InMemorySyncClientRepository<NoteItem>(null);
var reader = new InMemorySyncClientRepository<NoteItem>(null);
using (var manager = new SyncManager { SyncDownloadInterval = null })
{
	manager.AddClient(new SyncClient(writer, new JsonSyncService<NoteItem>(webServer.BaseUri, "writer", new WebServiceRequestSettings())));
	manager.AddClient(new SyncClient(reader, new JsonSyncService<NoteItem>(webServer.BaseUri, "reader", new WebServiceRequestSettings())));
	manager.Start();

	writer.CreateOrEditItem(new NoteItem { Id = "shopping", Text = "milk, bread", ModifiedDate = DateTimeOffset.Now });
	writer.CreateOrEditItem(new NoteItem { Id = "call", Text = "call the plumber", ModifiedDate = DateTimeOffset.Now });
	SyncAndPrint(manager, reader, "after adding two notes");

	writer.CreateOrEditItem(new NoteItem { Id = "shopping", Text = "milk, bread, eggs", ModifiedDate = DateTimeOffset.Now });
	writer.CreateOrEditItem(new NoteItem { Id = "call", IsDeleted = true, ModifiedDate = DateTimeOffset.Now });
	SyncAndPrint(manager, reader, "after an edit and a delete");
}
Console.WriteLine("Stopped.");

static void SyncAndPrint(SyncManager manager, InMemorySyncClientRepository<NoteItem> reader, string when)
{
	// The first sync uploads the writer's changes and downloads them to the reader.
	bool succeeded = manager.SyncNowAsync(SyncPurpose.Normal, null, CancellationToken.None).Result;
	Console.WriteLine("Reader's notes {0} (sync {1}):", when, succeeded ? "succeeded" : "failed");
	foreach (var note in reader.GetItems().OrderBy(x => x.Id, StringComparer.Ordinal))
		Console.WriteLine("  {0} (revision {1}): {2}", note.Id, note.RevisionNumber, note.Text);
}

/// <summary>
/// A note: the item type that the example syncs.
/// </summary>
sealed class NoteItem : SyncItem
{
	public NoteItem()
	{
	}

	[JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
	public string Text { get; set; }

	protected override bool IsEquivalentToCore(SyncItem other) => other is NoteItem note && note.Text == Text;

	protected override SyncItem CloneCore() => new NoteItem(this);

	protected override void ValidateCore()
	{
	}

	private NoteItem(NoteItem other)
		: base(other)
	{
		Text = other.Text;
	}
}
