/*
 * Tests SteelModelChangesIncrement. They cover merging an undo step into an increment and
 * reverting it with the inverse changes, and the rules AddChanges keeps among new, changed and
 * erased uids. They also cover the binary form, both what GetBinaryData writes and hand-built
 * older blocks at versions five and seven. AssertLog captures what SCAssert reports, so a test can
 * require that nothing was reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.SteelConnectionsDB;
using Example;
using Xunit;

public class IncrementTests
{
	[Fact]
	public void AMergedUndoStepIsUndoneToExactlyTheFirstIncrement()
	{
		HostModel a = HostModel.Build();
		SteelModelChangesIncrement first = IncrementJob.NewItemsOfA(a);
		SteelModelChangesIncrement second = IncrementJob.UndoStep(a);
		SteelModelChangesIncrement merged = new(first);
		merged.AddChanges(second);
		// After the merge, the new items are just the column and rafter, with no changed or erased
		// uid left.
		Assert.True(merged.NewItems.SetEquals(new[] { a.Column.GetUniqueId(), a.Rafter.GetUniqueId() }));
		Assert.Empty(merged.ChangedItems);
		Assert.Empty(merged.ErasedItems);

		// Applying the inverse of the second step must report nothing and bring the merged
		// increment back to the first one byte for byte.
		string asserts = AssertLog.Capture(() => merged.AddInverseChanges(SteelModelChangesIncrement.CalculateInverseChanges(first, second)));
		Assert.Equal(string.Empty, asserts);
		Assert.True(merged.NewItems.SetEquals(first.NewItems));
		Assert.Equal(first.GetBinaryData(), merged.GetBinaryData());
	}

	[Fact]
	public void AddChangesKeepsNewOverChangedDropsNewThenErasedAndRefusesAChangeAfterAnErase()
	{
		Guid created = Guid.NewGuid(), erased = Guid.NewGuid(), changed = Guid.NewGuid();
		SteelModelChangesIncrement increment = new(new[] { created, erased });
		SteelModelChanges step = new();
		// Erasing a uid that is new in the increment drops it entirely. Erasing one that is not
		// new records an erase. A change to a new uid leaves it new.
		step.ErasedItems["1"] = erased;
		step.ErasedItems["2"] = changed;
		step.ChangedItems["3"] = created;
		increment.AddChanges(step);
		Assert.Equal(new[] { created }, increment.NewItems);
		Assert.Empty(increment.ChangedItems);
		Assert.Equal(new[] { changed }, increment.ErasedItems);

		SteelModelChangesIncrement later = new();
		// A change to a uid already erased is reported on standard error and not recorded.
		later.ChangedItems.Add(changed);
		string asserts = AssertLog.Capture(() => increment.AddChanges(later));
		Assert.Contains("object modified after being erased", asserts);
		Assert.Empty(increment.ChangedItems);
	}

	[Fact]
	public void SavedBytesReadBackToTheSameIncrementWithItsDynamicProfile()
	{
		HostModel a = HostModel.Build();
		SteelModelChangesIncrement first = IncrementJob.NewItemsOfA(a);
		byte[] bytes = first.GetBinaryData();
		MemoryStream profileBytes = new();
		HostModel.WeldedI.SaveTo(profileBytes);

		Assert.Equal(first.GetNumBytes() + profileBytes.Length, bytes.Length);
		SteelModelChangesIncrement loaded = null;
		Assert.Equal(string.Empty, AssertLog.Capture(() => loaded = new SteelModelChangesIncrement(bytes)));
		Assert.Equal(first.Id, loaded.Id);
		Assert.True(loaded.NewItems.SetEquals(first.NewItems));
		Assert.Equal(bytes, loaded.GetBinaryData());
	}

	/// <summary>
	/// Writes the version as two bytes, then the id, a count of one with the erased uid, and three
	/// zero ints. It adds a fourth zero int when withProfiles is set, then trailingBytes zero
	/// bytes.
	/// </summary>
	static byte[] HandBuiltBlock(ushort version, Guid id, Guid erased, bool withProfiles, int trailingBytes)
	{
		List<byte> bytes = new(BitConverter.GetBytes(version));
		bytes.AddRange(id.ToByteArray());
		bytes.AddRange(BitConverter.GetBytes(1));
		bytes.AddRange(erased.ToByteArray());
		bytes.AddRange(BitConverter.GetBytes(0));
		bytes.AddRange(BitConverter.GetBytes(0));
		bytes.AddRange(BitConverter.GetBytes(0));
		if (withProfiles)
			bytes.AddRange(BitConverter.GetBytes(0));
		bytes.AddRange(new byte[trailingBytes]);
		return bytes.ToArray();
	}

	[Fact]
	public void OlderBlocksReadWithoutAProfileBlockAtVersionFiveAndWithSixteenTrailingBytesAtVersionSeven()
	{
		Guid id = Guid.NewGuid(), erased = Guid.NewGuid();
		// Version five has no profile count. Version seven has one plus sixteen extra zero bytes,
		// and both must load without a report.
		foreach (byte[] block in new[] { HandBuiltBlock(5, id, erased, false, 0), HandBuiltBlock(7, id, erased, true, 16) })
		{
			SteelModelChangesIncrement loaded = null;
			Assert.Equal(string.Empty, AssertLog.Capture(() => loaded = new SteelModelChangesIncrement(block)));
			Assert.Equal(id, loaded.Id);
			Assert.Equal(new[] { erased }, loaded.ErasedItems);
		}
	}
}
