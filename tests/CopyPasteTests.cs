/*
 * Tests the copy and paste of steel elements between host documents through CopyPasteManagerEx. A
 * copy keeps a cutting of engine objects under the cut id. A paste gives each pasted steel element
 * an engine object of its own, with its material and joint references pointed at pasted objects.
 * Destroying a cut drops its cutting and its copy database. HostModel builds the sample model and
 * CopyPasteJob drives the host side. EngineObjects reads a document's engine objects from the uid
 * dictionary of its steel attachments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Steel;
using Autodesk.SteelConnectionsDB;
using Example;
using Xunit;
using Document = Autodesk.Revit.DB.Document;

public class CopyPasteTests
{
	static CopyPasteManagerEx Manager => CopyPasteManagerEx.Instance;

	/// <summary>
	/// Lists the uids in the uid dictionary of the document's steel attachments and resolves each
	/// one in that document.
	/// </summary>
	static List<FilerObject> EngineObjects(Document doc)
	{
		SteelAttDocument att = SteelModelManager.Instance.GetAttachments(doc);
		return att.RevitLink.ExtUidDictionary.Uids.Select(uid => SteelModelManager.Instance.GetASObject(doc, uid)).ToList();
	}

	[Fact]
	public void PastedSteelElementsNameTheirOwnCopiesAndTheJointTravelsWithACopiedBeam()
	{
		HostModel a = HostModel.Build();
		Guid cut = Guid.NewGuid(), cut2 = Guid.NewGuid();
		Document b = HostModel.NewDocument(false);
		// Copies column, rafter and wall from a to b under the cut id. The map is also looked up
		// for the metal below, so it holds more than the three ids passed.
		Dictionary<ElementId, ElementId> map = CopyPasteJob.CopyAndPaste(a, b, cut, a.ColumnElement.Id, a.RafterElement.Id, a.Wall.Id);

		Assert.True(Manager.HasCutting(cut));
		// Twelve engine objects reach b though only two beams were copied, so the objects tied to
		// them travel too, among them the joint.
		Assert.Equal(12, EngineObjects(b).Count);
		foreach (ElementId source in new[] { a.ColumnElement.Id, a.RafterElement.Id })
		{
			Guid uid = SteelElementProperties.GetSteelElementProperties(b.GetElement(map[source])).UniqueID;
			Beam beam = Assert.IsType<Beam>(SteelModelManager.Instance.GetASObject(b, uid));
			// The pasted beam's Material key resolves in b to the pasted copy of a's metal, not to
			// a's element.
			Material material = Assert.IsType<Material>(b.GetElement(beam.Material));
			Assert.Equal(map[a.Metal.Id], material.Id);
		}
		// A second paste of the same cut into b. Single picks the one joint whose uid differs from
		// a's joint, which has to be the joint of this paste.
		Dictionary<ElementId, ElementId> map2 = CopyPasteJob.Paste(a, b, cut, a.ColumnElement.Id, a.RafterElement.Id);
		SteelElementProperties secondColumn = SteelElementProperties.GetSteelElementProperties(b.GetElement(map2[a.ColumnElement.Id]));
		AutoConstructionObject secondJoint = EngineObjects(b).OfType<AutoConstructionObject>().Single(j => j.GetUniqueId() != a.Joint.GetUniqueId());
		Assert.NotEqual(a.Column.GetUniqueId(), secondColumn.UniqueID);
		Assert.IsType<Beam>(SteelModelManager.Instance.GetASObject(b, secondColumn.UniqueID));
		// The second column's external uids name the second joint and that joint's second member,
		// so they point into this paste and not the first.
		Assert.Equal(new[] { secondJoint.GetUniqueId(), secondJoint.InputMembers[1] }, secondColumn.ExternalUniqueIds);

		(Document d, Beam ownBeam, ElementId pastedColumn) = CopyPasteJob.PasteWithDummyParent(a, cut2);
		List<FilerObject> inD = EngineObjects(d);
		Assert.Equal(12, inD.Count);
		Assert.Single(inD.OfType<Plate>());
		Assert.Single(inD.OfType<ScrewBoltPattern>());
		AutoConstructionObject joint = inD.OfType<AutoConstructionObject>().Single();
		Guid pastedColumnUid = SteelElementProperties.GetSteelElementProperties(d.GetElement(pastedColumn)).UniqueID;
		Assert.Equal(new[] { pastedColumnUid, ownBeam.GetUniqueId() }, joint.InputMembers);
		Assert.Contains(ownBeam.GetUniqueId(), SteelElementProperties.GetSteelElementProperties(d.GetElement(pastedColumn)).ExternalUniqueIds);

		// Taken while cut2 is the latest cut; destroying cut2 must set its CopyDb to null.
		CopyPasteDataEx cut2Data = Manager.GetCurrentCopyPasteData();
		Manager.OnCutWillBeDestroyed(cut);
		Manager.OnCutWillBeDestroyed(cut2);
		Assert.False(Manager.HasCutting(cut));
		Assert.False(Manager.HasCutting(cut2));
		Assert.Null(cut2Data.CopyDb);
	}

	[Fact]
	public void CopyingNoSteelElementMakesNoCuttingAndItsPastePastesNothing()
	{
		HostModel a = HostModel.Build();
		Guid cut = Guid.NewGuid();
		// Only a wall is copied: with no steel element no cutting is kept, and the paste leaves b
		// without steel attachments.
		Manager.OnCopyElements(a.Doc, new HashSet<ElementId> { a.Wall.Id }, cut);
		Assert.False(Manager.HasCutting(cut));

		Document b = HostModel.NewDocument(false);
		Manager.BeforePasteElements(b, cut);
		Manager.OnPasteElements(b, cut, HostModel.CopyElements(a.Doc, b, new[] { a.Wall.Id }));
		Assert.Null(SteelModelManager.Instance.GetAttachments(b));
	}

	[Fact]
	public void EveryPastedMaterialIsRegisteredUnderItsNewUniqueIdAndAnIdTextMaterialKeyFollowsThePaste()
	{
		HostModel a = HostModel.Build();
		Guid cut = Guid.NewGuid();
		Document b = HostModel.NewDocument(true);
		// A material with no external name is keyed by its element id as text.
		a.Column.Material = a.Concrete.Id.ToString();
		// Only the column is copied, yet the map also holds both materials, Metal and Concrete.
		Dictionary<ElementId, ElementId> map = CopyPasteJob.CopyAndPaste(a, b, cut, a.ColumnElement.Id);
		Manager.OnCutWillBeDestroyed(cut);
		Guid pastedColumn = SteelElementProperties.GetSteelElementProperties(b.GetElement(map[a.ColumnElement.Id])).UniqueID;
		// The id-as-text key is rewritten to the pasted concrete's UniqueId, not to the pasted
		// element id as text.
		Assert.Equal(b.GetElement(map[a.Concrete.Id]).UniqueId, ((Beam)SteelModelManager.Instance.GetASObject(b, pastedColumn)).Material);

		foreach (Material source in new[] { a.Metal, a.Concrete })
		{
			Element pasted = b.GetElement(map[source.Id]);
			Assert.Equal(pasted.UniqueId, SteelElementProperties.GetExternalMaterial(b, pasted.Id));
		}
		// The source concrete in a stays without an external material after the copy.
		Assert.Equal(string.Empty, SteelElementProperties.GetExternalMaterial(a.Doc, a.Concrete.Id));
	}

	[Fact]
	public void ARefusedDummyParentLeavesTheReferenceAsItWas()
	{
		HostModel a = HostModel.Build();
		Guid cut = Guid.NewGuid();
		(Document d, Beam ownBeam, ElementId pastedColumn) = CopyPasteJob.PasteWithDummyParent(a, cut, false);
		Guid firstJoint = EngineObjects(d).OfType<AutoConstructionObject>().Single().GetUniqueId();

		// Pasting the same cut into d again, this time accepting ownBeam, gives the new joint
		// ownBeam and leaves the first joint as it was.
		CopyPasteJob.PasteWithDummyParent(a, d, ownBeam, cut, true);
		Manager.OnCutWillBeDestroyed(cut);

		List<AutoConstructionObject> joints = EngineObjects(d).OfType<AutoConstructionObject>().ToList();
		Assert.Equal(2, joints.Count);
		Assert.Equal(a.Rafter.GetUniqueId(), joints.Single(j => j.GetUniqueId() == firstJoint).InputMembers[1]);
		Assert.Contains(a.Rafter.GetUniqueId(), SteelElementProperties.GetSteelElementProperties(d.GetElement(pastedColumn)).ExternalUniqueIds);
		Assert.Equal(ownBeam.GetUniqueId(), joints.Single(j => j.GetUniqueId() != firstJoint).InputMembers[1]);
	}
}
