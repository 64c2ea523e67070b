using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Steel;
using Autodesk.SteelConnectionsDB;
using Document = Autodesk.Revit.DB.Document;

namespace Example
{
	/// <summary>Copy and paste of steel elements, called the way the host calls it.</summary>
	internal static class CopyPasteJob
	{
		/// <summary>The host's copy of elements and of the source's materials, then the paste steps.</summary>
		public static Dictionary<ElementId, ElementId> CopyAndPaste(HostModel a, Document target, Guid cutId, params ElementId[] ids)
		{
			CopyPasteManagerEx.Instance.OnCopyElements(a.Doc, ids.ToHashSet(), cutId);
			return Paste(a, target, cutId, ids);
		}

		/// <summary>A paste of an earlier copy: the host's copy of the elements and of the source's materials, then the paste steps.</summary>
		public static Dictionary<ElementId, ElementId> Paste(HostModel a, Document target, Guid cutId, params ElementId[] ids)
		{
			Dictionary<ElementId, ElementId> map = HostModel.CopyElements(a.Doc, target, ids.Concat(SteelElementProperties.GetAllRevitMaterialsIds(a.Doc)));
			CopyPasteManagerEx.Instance.BeforePasteElements(target, cutId);
			CopyPasteManagerEx.Instance.OnPasteElements(target, cutId, map);
			return map;
		}

		/// <summary>Copies the column alone and pastes it into a document with a beam of its own; the host accepts or refuses giving the joint that beam.</summary>
		public static (Document d, Beam ownBeam, ElementId pastedColumn) PasteWithDummyParent(HostModel a, Guid cutId, bool accepted = true)
		{
			Document d = HostModel.NewDocument(true);
			Beam ownBeam = HostModel.Add(d, new Beam { ProfileName = HostModel.Hea200.InternalName, Role = "Beam" });
			HostModel.AddSteelElement(d, ownBeam);
			CopyPasteManagerEx.Instance.OnCopyElements(a.Doc, new HashSet<ElementId> { a.ColumnElement.Id }, cutId);
			return (d, ownBeam, PasteWithDummyParent(a, d, ownBeam, cutId, accepted));
		}

		/// <summary>Pastes the copied column into <paramref name="d"/>; the host accepts or refuses the rafter → own beam map for this paste's element.</summary>
		public static ElementId PasteWithDummyParent(HostModel a, Document d, Beam ownBeam, Guid cutId, bool accepted)
		{
			ElementId pastedColumn = Paste(a, d, cutId, a.ColumnElement.Id)[a.ColumnElement.Id];
			CopyPasteManagerEx.Instance.OnReplaceDummyParents(d, pastedColumn, accepted, new Dictionary<Guid, Guid> { [a.Rafter.GetUniqueId()] = ownBeam.GetUniqueId() });
			CopyPasteManagerEx.Instance.AfterReplaceDummyParents(d);
			return pastedColumn;
		}

		/// <summary>The inputs of the joint that a pasted column element names first among its external uids.</summary>
		static string JointInputs(Document d, ElementId pastedColumn)
		{
			Guid jointUid = SteelElementProperties.GetSteelElementProperties(d.GetElement(pastedColumn)).ExternalUniqueIds[0];
			return string.Join(", ", ((AutoConstructionObject)SteelModelManager.Instance.GetASObject(d, jointUid)).InputMembers.Select(uid => HostModel.Describe(d, uid)));
		}

		public static void Run(HostModel a)
		{
			Console.WriteLine("== Copy and paste ==");
			Guid cut = Guid.NewGuid();
			Document b = HostModel.NewDocument(false);
			Dictionary<ElementId, ElementId> map = CopyAndPaste(a, b, cut, a.ColumnElement.Id, a.RafterElement.Id, a.Wall.Id);
			HostModel.Print(b, "Document B after the paste:");
			foreach (ElementId source in new[] { a.ColumnElement.Id, a.RafterElement.Id })
			{
				SteelElementProperties props = SteelElementProperties.GetSteelElementProperties(b.GetElement(map[source]));
				Beam beam = SteelModelManager.Instance.GetASObject(b, props.UniqueID) as Beam;
				Console.WriteLine($"  pasted element {map[source]}: UniqueID names {HostModel.Describe(b, props.UniqueID)}; material '{beam.Material}' is B's '{(b.GetElement(beam.Material) as Material)?.Name}' (element {b.GetElement(beam.Material)?.Id})");
			}

			Guid cut2 = Guid.NewGuid();
			(Document d, Beam ownBeam, ElementId pastedColumn) = PasteWithDummyParent(a, cut2);
			HostModel.Print(d, "Document D after pasting the column alone and replacing its dummy parent:");
			Console.WriteLine("  joint inputs in D: " + JointInputs(d, pastedColumn));
			Console.WriteLine($"  D's own beam {ownBeam.GetUniqueId()}, pasted column element {pastedColumn} names {SteelElementProperties.GetSteelElementProperties(d.GetElement(pastedColumn)).UniqueID}");

			Guid cut3 = Guid.NewGuid();
			(Document f, Beam fBeam, ElementId refusedColumn) = PasteWithDummyParent(a, cut3, false);
			ElementId acceptedColumn = PasteWithDummyParent(a, f, fBeam, cut3, true);
			Console.WriteLine($"  the column pasted twice into F, the host refusing then accepting F's own beam {fBeam.GetUniqueId()}:");
			Console.WriteLine($"    refused paste's joint inputs: {JointInputs(f, refusedColumn)}");
			Console.WriteLine($"    accepted paste's joint inputs: {JointInputs(f, acceptedColumn)}");

			// A's concrete has no external name, so the engine keys it by its element id as text.
			string metalKey = a.Column.Material;
			a.Column.Material = a.Concrete.Id.ToString();
			Guid cut4 = Guid.NewGuid();
			Document g = HostModel.NewDocument(false);
			Dictionary<ElementId, ElementId> gMap = CopyAndPaste(a, g, cut4, a.ColumnElement.Id);
			a.Column.Material = metalKey;
			Beam gColumn = SteelModelManager.Instance.GetASObject(g, SteelElementProperties.GetSteelElementProperties(g.GetElement(gMap[a.ColumnElement.Id])).UniqueID) as Beam;
			Console.WriteLine($"  the column keyed by A's concrete id '{a.Concrete.Id}' pasted into G: material '{gColumn.Material}' is G's '{(g.GetElement(gColumn.Material) as Material)?.Name}'");

			Guid neverCopied = Guid.NewGuid();
			Document e = HostModel.NewDocument(false);
			CopyPasteManagerEx.Instance.BeforePasteElements(e, neverCopied);
			CopyPasteManagerEx.Instance.OnPasteElements(e, neverCopied, new Dictionary<ElementId, ElementId>());
			Console.WriteLine($"  a paste with a cut id never copied: fabrication data added {SteelModelManager.Instance.GetAttachments(e) is not null}");

			int openBefore = DocumentManager.GetCurrentDocument().Databases.Count;
			CopyPasteManagerEx.Instance.OnCutWillBeDestroyed(cut);
			CopyPasteManagerEx.Instance.OnCutWillBeDestroyed(cut2);
			CopyPasteManagerEx.Instance.OnCutWillBeDestroyed(cut3);
			CopyPasteManagerEx.Instance.OnCutWillBeDestroyed(cut4);
			Console.WriteLine($"  after the cuts are destroyed: HasCutting {CopyPasteManagerEx.Instance.HasCutting(cut)}/{CopyPasteManagerEx.Instance.HasCutting(cut2)}/{CopyPasteManagerEx.Instance.HasCutting(cut3)}, engine databases open {openBefore} before, {DocumentManager.GetCurrentDocument().Databases.Count} after");
		}
	}
}
