/*
 * Defines two sync item types and a fixed date source for the tests. Each item type copies its own
 * fields in a private copy constructor used by CloneCore, compares content in IsEquivalentToCore,
 * and has JSON properties that are left out when null.
 */
using System;
using Lorvinix.Sync.Patch;
using Newtonsoft.Json;

namespace Lorvinix.Sync.Tests
{
	/// <summary>
	/// A small item type, declared the way a caller of the library declares one.
	/// </summary>
	public sealed class NoteItem : SyncItem
	{
		public NoteItem()
		{
		}

		[JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
		public string Text { get; set; }

		/// <summary>
		/// Equal only when the text is equal. Other inherited fields are not compared here.
		/// </summary>
		protected override bool IsEquivalentToCore(SyncItem other) => other is NoteItem note && note.Text == Text;

		protected override SyncItem CloneCore() => new NoteItem(this);

		public override void ClearContent() => Text = null;

		protected override void ValidateCore()
		{
			// A null text passes. Any text longer than 1000 characters throws.
			if (Text != null && Text.Length > 1000)
				throw new SyncItemException("Text is too long.");
		}

		private NoteItem(NoteItem other)
			: base(other)
		{
			Text = other.Text;
		}
	}

	/// <summary>
	/// A patchable item type with content large enough for patches to save bytes.
	/// </summary>
	public sealed class DocumentItem : JsonPatchableSyncItem<DocumentItem>
	{
		public DocumentItem()
		{
		}

		[JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
		public string Title { get; set; }

		[JsonProperty("body", NullValueHandling = NullValueHandling.Ignore)]
		public string Body { get; set; }

		[JsonProperty("tag", NullValueHandling = NullValueHandling.Ignore)]
		public string Tag { get; set; }

		/// <summary>
		/// Also defers to the patchable base class, so equality is not decided by the three strings
		/// alone.
		/// </summary>
		protected override bool IsEquivalentToCore(SyncItem other) =>
			other is DocumentItem doc && doc.Title == Title && doc.Body == Body && doc.Tag == Tag && base.IsEquivalentToCore(other);

		protected override SyncItem CloneCore() => new DocumentItem(this);

		protected override void ValidateCore()
		{
		}

		private DocumentItem(DocumentItem other)
			: base(other)
		{
			Title = other.Title;
			Body = other.Body;
			Tag = other.Tag;
		}

		/// <summary>
		/// Gives a 3000-character string of one repeated character.
		/// </summary>
		public static string LongText(char ch) => new string(ch, 3000);
	}

	static class TestDates
	{
		/// <summary>
		/// Each call returns the same fixed date with a +02:00 offset. The 1234567 ticks add
		/// 0.1234567 seconds to the 5-second mark. The minute must be 0 to 59, or DateTimeOffset
		/// throws.
		/// </summary>
		public static DateTimeOffset At(int minute) => new DateTimeOffset(2026, 1, 2, 3, minute, 5, TimeSpan.FromHours(2)).AddTicks(1234567);
	}
}
