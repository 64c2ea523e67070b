using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.SteelConnectionsDB;
using Document = Autodesk.Revit.DB.Document;

namespace Example
{
	/// <summary>Model change increments merged, undone, saved and loaded, as the worksharing and undo sides use them.</summary>
	internal static class IncrementJob
	{
		/// <summary>The column, the rafter (with its dynamic profile) and the plate of A as new items, their data taken from A.</summary>
		public static SteelModelChangesIncrement NewItemsOfA(HostModel a)
		{
			SteelModelChangesIncrement first = new(new[] { a.Column.GetUniqueId(), a.Rafter.GetUniqueId(), a.EndPlate.GetUniqueId() });
			first.ResolveChanges(a.Doc);
			return first;
		}

		/// <summary>An undo step that erases the plate and changes the column, as undo hands it over.</summary>
		public static SteelModelChangesIncrement UndoStep(HostModel a)
		{
			SteelModelChanges changes = new();
			changes.ErasedItems[a.EndPlate.Handle] = a.EndPlate.GetUniqueId();
			changes.ChangedItems[a.Column.Handle] = a.Column.GetUniqueId();
			SteelModelChangesIncrement second = new();
			second.AddChanges(changes);
			return second;
		}

		public static void Run(HostModel a)
		{
			Console.WriteLine("== Model change increments ==");
			SteelModelChangesIncrement first = NewItemsOfA(a);
			Print(a.Doc, "1. first, resolved from A", first);
			SteelModelChangesIncrement second = UndoStep(a);
			Print(a.Doc, "2. second, from an undo step", second);

			SteelModelChangesIncrement merged = new(first);
			merged.AddChanges(second);
			Print(a.Doc, "3. second merged into a copy of first", merged);
			SteelModelChangesIncrementInverse inverse = SteelModelChangesIncrement.CalculateInverseChanges(first, second);
			merged.AddInverseChanges(inverse);
			Print(a.Doc, "3. the merge undone", merged);
			Console.WriteLine($"   undone equals first, byte for byte: {merged.GetBinaryData().SequenceEqual(first.GetBinaryData())}");
			Console.WriteLine("   the same inverse applied once more does not fit:");
			merged.AddInverseChanges(inverse);

			byte[] bytes = first.GetBinaryData();
			SteelModelChangesIncrement loaded = new(bytes);
			Console.WriteLine($"4. first saved: {bytes.Length} bytes, GetNumBytes {first.GetNumBytes()} without its profile bytes; read back and saved again, equal: {loaded.GetBinaryData().SequenceEqual(bytes)}");
			Print(a.Doc, "4. read back", loaded);
		}

		static void Print(Document doc, string title, SteelModelChangesIncrement increment)
		{
			Console.WriteLine($"  {title}:");
			foreach ((string name, HashSet<Guid> items) in new[] { ("new", increment.NewItems), ("changed", increment.ChangedItems), ("erased", increment.ErasedItems) })
				Console.WriteLine($"    {name,-8} [{string.Join(", ", items.Select(uid => HostModel.Describe(doc, uid)))}]");
		}
	}
}
