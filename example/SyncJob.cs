using System;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.SteelConnectionsDB;
using Document = Autodesk.Revit.DB.Document;

namespace Example
{
	/// <summary>Model changes synced from A to another document, as the worksharing sync does it.</summary>
	internal static class SyncJob
	{
		/// <summary>Resolved on the source, saved, loaded and applied to the target's attachments.</summary>
		public static bool Sync(SteelModelChangesIncrement increment, Document source, Document target, bool resolveDependencies = false)
		{
			increment.ResolveChanges(source, resolveDependencies);
			byte[] bytes = increment.GetBinaryData();
			return new SteelModelChangesIncrement(bytes).ApplyTo(SteelModelManager.Instance.GetAttachments(target));
		}

		/// <summary>A document C that gets every engine object of A.</summary>
		public static Document SyncAllOfA(HostModel a)
		{
			Document c = HostModel.NewDocument(true);
			Sync(new SteelModelChangesIncrement(a.Att.RevitLink.ExtUidDictionary.Uids), a.Doc, c, true);
			return c;
		}

		/// <summary>The column's material changed in A and synced to C inside an open write transaction on C.</summary>
		public static SteelModelChangesIncrement SyncColumnMaterial(HostModel a, Document c, string material)
		{
			a.Column.Material = material;
			SteelModelChangesIncrement changed = new();
			changed.ChangedItems.Add(a.Column.GetUniqueId());
			using (FabricationTransaction t = new(c, false, "Sync", false, false))
			{
				Sync(changed, a.Doc, c);
				t.Commit();
			}
			return changed;
		}

		/// <summary>The end plate erased in A and the erase synced to C.</summary>
		public static void SyncErasedPlate(HostModel a, Document c)
		{
			using (new DocumentAccess(a.Att.Db))
				a.EndPlate.DelFromDb();
			SteelModelChangesIncrement erased = new();
			erased.ErasedItems.Add(a.EndPlate.GetUniqueId());
			Sync(erased, a.Doc, c);
		}

		public static void Run(HostModel a)
		{
			Console.WriteLine("== Syncing model changes ==");
			Document c = SyncAllOfA(a);
			HostModel.Print(c, "1. C after every engine object of A was applied as new:");

			SteelModelChangesIncrement changed = SyncColumnMaterial(a, c, a.Concrete.Id.ToString());
			FilerObject column = SteelModelManager.Instance.GetASObject(c, a.Column.GetUniqueId());
			Console.WriteLine($"2. the column's material changed in A to '{a.Column.Material}'; in C it is now '{(column as Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement).Material}'");
			Console.WriteLine($"   elements to redraw in A: {string.Join(", ", changed.GetElementsToRedraw(a.Doc))}; changed uids: {string.Join(", ", changed.GetChangedItemsGuids())}");

			SyncErasedPlate(a, c);
			HostModel.Print(c, "3. C after the end plate was erased in A:");

			SteelModelChangesIncrement empty = new();
			Console.WriteLine($"   an increment with no ids: bytes {(empty.GetBinaryData() is null ? "null" : "some")}, ApplyTo {empty.ApplyTo(SteelModelManager.Instance.GetAttachments(c))}");
			Console.WriteLine($"   the column's change synced to a document without steel data: ApplyTo {Sync(changed, a.Doc, HostModel.NewDocument(false))}");
		}
	}
}
