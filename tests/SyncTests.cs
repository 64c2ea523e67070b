/*
 * Tests SyncJob copying new, changed and erased objects from host model a into a second document
 * c, and SteelModelChangesIncrement choosing which host elements to redraw. Objects are matched
 * across documents by unique id and compared by their SaveData output.
 */
using System;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.Revit.DB;
using Autodesk.SteelConnectionsDB;
using Example;
using Xunit;
using Document = Autodesk.Revit.DB.Document;

public class SyncTests
{
	[Fact]
	public void NewChangedAndErasedObjectsOfASyncToC()
	{
		HostModel a = HostModel.Build();
		Document c = SyncJob.SyncAllOfA(a);
		Guid[] uidsOfA = a.Att.RevitLink.ExtUidDictionary.Uids.ToArray();
		// c is expected to hold the same uids in the same order, and each object to serialize
		// identically.
		Assert.Equal(uidsOfA, SteelModelManager.Instance.GetAttachments(c).RevitLink.ExtUidDictionary.Uids);
		foreach (Guid uid in uidsOfA)
			Assert.Equal(SteelModelManager.Instance.GetASObject(a.Doc, uid).SaveData(), SteelModelManager.Instance.GetASObject(c, uid).SaveData());

		SyncJob.SyncColumnMaterial(a, c, a.Concrete.Id.ToString());
		Assert.Equal(a.Concrete.Id.ToString(), Assert.IsType<Beam>(SteelModelManager.Instance.GetASObject(c, a.Column.GetUniqueId())).Material);

		SyncJob.SyncErasedPlate(a, c);
		Assert.Null(SteelModelManager.Instance.GetASObject(c, a.EndPlate.GetUniqueId()));
		Assert.Equal(uidsOfA.Length - 1, SteelModelManager.Instance.GetAttachments(c).RevitLink.ExtUidDictionary.Uids.Count());
		// A sync into a document from NewDocument(false) returns false.
		Assert.False(SyncJob.Sync(new SteelModelChangesIncrement(new[] { a.Column.GetUniqueId() }), a.Doc, HostModel.NewDocument(false)));
	}

	[Fact]
	public void OnlyChangedObjectsThatAHostElementCarriesAreRedrawn()
	{
		HostModel a = HostModel.Build();
		SteelModelChangesIncrement increment = new(new[] { a.Rafter.GetUniqueId() });
		increment.ChangedItems.Add(a.Column.GetUniqueId());
		increment.ChangedItems.Add(a.EndPlate.GetUniqueId());

		// Of the rafter, column and end plate, only the column yields a host element to redraw.
		Assert.Equal(new[] { a.ColumnElement.Id }, increment.GetElementsToRedraw(a.Doc));
		// An empty increment yields null rather than an empty collection.
		Assert.Null(new SteelModelChangesIncrement().GetElementsToRedraw(a.Doc));
	}
}
