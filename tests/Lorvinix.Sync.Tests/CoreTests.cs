/*
 * Tests sync value types and helpers directly, with no server or client: milestone text, ordering
 * and JSON; legal ids and ids made from text; item validation, equivalence and replacement; the
 * JSON settings for reading and writing items; and casting submit results and conflicts. Each test
 * builds its values in place and asserts on them, so the tests share no state and their order does
 * not matter.
 */
using System;
using System.Linq;
using Libronix.Utility.Json;
using Newtonsoft.Json;
using Xunit;

namespace Lorvinix.Sync.Tests
{
	public class CoreTests
	{
		[Fact]
		public void MilestoneTextFormsRoundTripAndOrder()
		{
			// The full text form "42:abc¦40" reads as revision 42, item id "abc" and last
			// completed revision 40, and it writes back to the same text.
			var full = SyncMilestone.FromString("42:abc¦40").Value;
			Assert.Equal((42L, "abc", 40L), (full.RevisionNumber.Value, full.ItemId, full.LastCompletedRevisionNumber.Value));
			Assert.Equal("42:abc¦40", full.ToString());
			var plain = SyncMilestone.FromString("42").Value;
			// A bare number reads as the last completed revision only.
			Assert.Equal(42L, plain.LastCompletedRevisionNumber);
			Assert.Equal("42", plain.ToString());
			// Empty text gives a default milestone and null text gives null, while a revision that
			// is not a number throws FormatException.
			Assert.Equal(new SyncMilestone(), SyncMilestone.FromString("").Value);
			Assert.Null(SyncMilestone.FromString(null));
			Assert.Throws<FormatException>(() => SyncMilestone.FromString("x:abc"));

			// Ordering uses the revision first, so "5:b" sorts before "6:a", and uses the item id
			// only when revisions tie.
			Assert.True(SyncMilestone.FromString("5:b") < SyncMilestone.FromString("6:a"));
			Assert.True(SyncMilestone.FromString("5:a") < SyncMilestone.FromString("5:b"));
			// Equality and CompareTo leave out the last completed revision, so "5:a¦1" equals
			// "5:a¦2".
			Assert.Equal(SyncMilestone.FromString("5:a¦1"), SyncMilestone.FromString("5:a¦2"));
			Assert.Equal(0, ((IComparable) full).CompareTo(SyncMilestone.FromString("42:abc")));
			Assert.Throws<ArgumentException>(() => ((IComparable) full).CompareTo("42"));
		}

		[Fact]
		public void MilestoneJsonUsesTheTextFormAndRejectsNumbers()
		{
			// JSON writes a milestone as its text form; a missing property reads as null, and a
			// bare number throws FormatException.
			var milestones = new SyncMilestones { ItemMilestone = SyncMilestone.FromString("7:x¦6") };
			string json = JsonConvert.SerializeObject(milestones);
			Assert.Contains("\"7:x¦6\"", json);
			Assert.Equal(milestones.ItemMilestone, JsonConvert.DeserializeObject<SyncMilestones>(json).ItemMilestone);
			Assert.Null(JsonConvert.DeserializeObject<SyncMilestones>("{}").ItemMilestone);
			Assert.Throws<FormatException>(() => JsonConvert.DeserializeObject<SyncMilestone>("42"));
		}

		[Fact]
		public void LegalIdsAndIdsMadeFromText()
		{
			Assert.True(SyncUtility.IsLegalId("abc-1"));
			Assert.False(SyncUtility.IsLegalId("a b"));
			Assert.False(SyncUtility.IsLegalId(""));
			// Legal ids reject spaces, empty text and 101 characters, while "abc-1" is legal.
			Assert.False(SyncUtility.IsLegalId(new string('a', 101)));

			Assert.Equal("abc", SyncUtility.CreateLegalIdFromText("abc"));
			// A space becomes '+', and "é" becomes its UTF-8 bytes C3 and A9, each written with a
			// backtick prefix.
			Assert.Equal("a+b", SyncUtility.CreateLegalIdFromText("a b"));
			Assert.Equal("caf`C3`A9", SyncUtility.CreateLegalIdFromText("café"));

			string longId = SyncUtility.CreateLegalIdFromText(new string('x', 150));
			Assert.Equal(SyncUtility.MaxIdLength, longId.Length);
			// Text longer than the limit keeps 59 characters, then "~" and 40 hex digits, for 59 +
			// 1 + 40 = 100 characters, which must equal MaxIdLength.
			Assert.Matches("^x{59}~[0-9a-f]{40}$", longId);
			// Changing only the last character of the text changes the id, so the suffix depends
			// on all of the text.
			Assert.NotEqual(longId, SyncUtility.CreateLegalIdFromText(new string('x', 149) + "y"));
			Assert.True(SyncUtility.IsLegalId(longId));
		}

		[Fact]
		public void ValidationEquivalenceAndReplacement()
		{
			var note = new NoteItem { Id = "n1", RevisionNumber = 3, ModifiedDate = TestDates.At(1), Text = "hi" };
			note.Validate();
			// An id with a space and a text of 1001 characters each make Validate throw
			// SyncItemException.
			Assert.Throws<SyncItemException>(() => new NoteItem { Id = "bad id" }.Validate());
			Assert.Throws<SyncItemException>(() => new NoteItem { Text = new string('t', 1001) }.Validate());

			Assert.Null(((NoteItem) null).CloneWithRevisionNumber(4));
			var other = (NoteItem) note.Clone();
			Assert.True(note.IsEquivalentTo(other));
			other.RevisionNumber = 4;
			other.ModifiedDate = TestDates.At(2);
			Assert.False(note.IsEquivalentTo(other));
			// With both revision and date changed, ignoring only the revision still leaves them
			// unequal; ignoring both makes them equivalent until the text changes.
			Assert.False(note.IsEquivalentTo(other, SyncItem.EquivalenceOptions.IgnoreRevisionNumber));
			Assert.True(note.IsEquivalentTo(other, SyncItem.EquivalenceOptions.IgnoreRevisionNumber | SyncItem.EquivalenceOptions.IgnoreModifiedDate));
			other.Text = "changed";
			Assert.False(note.IsEquivalentTo(other, SyncItem.EquivalenceOptions.IgnoreRevisionNumber | SyncItem.EquivalenceOptions.IgnoreModifiedDate));
			Assert.False(note.IsEquivalentTo(null));

			// A valid item is returned as the same instance.
			Assert.Same(note, SyncUtility.ReplaceInvalidSyncItem(note));
			var invalid = new NoteItem { Id = "n2", IsDeleted = true, RevisionNumber = 5, ModifiedDate = TestDates.At(3), Text = new string('t', 1001) };
			// An item that fails validation becomes a FutureSyncItem that keeps its id, deleted
			// flag, revision and modified date.
			var replaced = Assert.IsType<FutureSyncItem>(SyncUtility.ReplaceInvalidSyncItem(invalid));
			Assert.Equal(("n2", true, 5L, TestDates.At(3)), (replaced.Id, replaced.IsDeleted, replaced.RevisionNumber.Value, replaced.ModifiedDate.Value));
		}

		[Fact]
		public void SyncJsonSettingsReadItemsAsTheCallersTypeOrAsFutureItems()
		{
			var input = SyncJsonUtility.CreateInputSettings<NoteItem>();
			var output = SyncJsonUtility.CreateOutputSettings<NoteItem>();
			var result = new SyncLatestItemsResult<SyncItem>
			{
				Items = new SyncItem[] { new NoteItem { Id = "a", RevisionNumber = 1, ModifiedDate = TestDates.At(4), Text = "x" } },
				ItemMilestone = SyncMilestone.FromRevisionNumberAndItemId(1, null),
			};
			// The output settings write "mod" with fractional seconds and the original offset, and
			// reading it back with the input settings keeps that offset.
			string json = result.ToJson(output);
			Assert.Contains("\"mod\":\"2026-01-02T03:04:05.1234567+02:00\"", json);

			var read = JsonUtility.FromJson<SyncLatestItemsResult<SyncItem>>(json, input);
			var item = Assert.IsType<NoteItem>(read.Items.Single());
			Assert.True(item.IsEquivalentTo(result.Items.Single()));
			Assert.Equal(TestDates.At(4).Offset, item.ModifiedDate.Value.Offset);

			// This item comes back as a FutureSyncItem, not a NoteItem, and keeps its id and
			// revision.
			var future = JsonUtility.FromJson<SyncLatestItemsResult<SyncItem>>("{\"items\":[{\"id\":\"b\",\"rev\":2,\"shape\":\"new\"}]}", input);
			var futureItem = Assert.IsType<FutureSyncItem>(future.Items.Single());
			Assert.Equal(("b", 2L), (futureItem.Id, futureItem.RevisionNumber.Value));

			var cast = read.Cast<NoteItem>();
			Assert.Equal("a", cast.Items.Single().Id);
			// Cast keeps a null Items as null, and it throws InvalidCastException when an item is
			// a FutureSyncItem.
			Assert.Null(new SyncLatestItemsResult<SyncItem>().Cast<NoteItem>().Items);
			Assert.Throws<InvalidCastException>(() => future.Cast<NoteItem>());
		}

		[Fact]
		public void SubmitResultAndConflictCasts()
		{
			var note = new NoteItem { Id = "a", Text = "mine", ModifiedDate = TestDates.At(5) };
			var theirs = new NoteItem { Id = "a", Text = "theirs", ModifiedDate = TestDates.At(6) };
			var result = new SyncSubmitResult<SyncItem>
			{
				NewRevisionNumber = 9,
				SuccessfulItemIds = new[] { "s" },
				Conflicts = new[]
				{
					new SyncConflict<SyncItem> { SubmittedItemId = "a", SubmittedItem = note, ConflictingItem = theirs },
					new SyncConflict<SyncItem> { SubmittedItemId = "f", ConflictingItem = new FutureSyncItem { Id = "f" } },
				},
				Errors = new[] { new SyncError { SubmittedItemId = "e", ErrorCode = "invalid" } },
			};

			// Cast keeps the new revision and the note conflict; the conflict whose item is a
			// FutureSyncItem becomes an "invalidItemDownloaded" error, listed after the existing
			// errors.
			var cast = result.Cast<NoteItem>();
			Assert.Equal(9, cast.NewRevisionNumber);
			Assert.Equal("a", cast.Conflicts.Single().SubmittedItemId);
			Assert.Equal(new[] { "e:invalid", "f:invalidItemDownloaded" }, cast.Errors.Select(x => x.SubmittedItemId + ":" + x.ErrorCode));
			Assert.Null(new SyncSubmitResult<SyncItem>().Cast<NoteItem>().Conflicts);

			var conflict = cast.Conflicts.Single();
			Assert.True(conflict.CanCast<NoteItem>());
			Assert.False(result.Conflicts.Last().CanCast<NoteItem>());
			// In the merge triple, Newer is the conflicting item and Older is the submitted one;
			// without a conflicting item, ToMergeTriple throws InvalidOperationException.
			var triple = conflict.ToMergeTriple();
			Assert.Same(theirs, triple.Newer);
			Assert.Same(note, triple.Older);
			Assert.Throws<InvalidOperationException>(() => new SyncConflict<NoteItem> { SubmittedItem = note }.ToMergeTriple());

			// ToString gives JSON with the short names "rev", "success" and "sub"; the "do" and
			// "v" keys are expected to be absent.
			string json = result.ToString();
			Assert.Contains("\"rev\":9", json);
			Assert.Contains("\"success\":[\"s\"]", json);
			Assert.Contains("\"sub\":{", json);
			Assert.DoesNotContain("\"do\"", json);
			Assert.DoesNotContain("\"v\"", json);
		}
	}
}
