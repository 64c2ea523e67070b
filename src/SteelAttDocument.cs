using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.ExternalDb;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Steel;
using Document = Autodesk.Revit.DB.Document;
using ASDocument = Autodesk.AdvanceSteel.DocumentManagement.Document;

namespace Autodesk.SteelConnectionsDB
{
	/// <summary>The steel data of one host document: its engine database and the link to it.</summary>
	internal class SteelAttDocument
	{
		public SteelAttDocument(Document rvtDoc, ASDocument asDoc, OpenDatabase db)
		{
			RvtDoc = rvtDoc;
			ASDoc = asDoc;
			Db = db;
			RevitLink = new RvtExtLink(rvtDoc, db);
			DefProvider = new SteelDefProvider(rvtDoc);
		}

		public Document RvtDoc { get; }
		public ASDocument ASDoc { get; }
		public OpenDatabase Db { get; }
		public RvtExtLink RevitLink { get; }
		public SteelDefProvider DefProvider { get; }

		/// <summary>
		/// Erases the engine objects that no host element links to and that are not related to one
		/// that is.
		/// </summary>
		public void PurgeASModel()
		{
			using (new FabricationReadOnlyTransaction(RvtDoc))
			{
				List<FilerObject> linked = new FilteredElementCollector(RvtDoc)
					.Select(elem => FilerObject.GetFilerObjectByHandle(RevitLink.GetExtHandle(elem.Id)))
					.Where(obj => obj is not null).ToList();
				HashSet<string> kept = linked.Concat(linked.GetRelatedObjects()).Select(obj => obj.Handle).ToHashSet();
				foreach (Guid uid in RevitLink.ExtUidDictionary.Uids)
				{
					string handle = RevitLink.GetExtHandle(uid);
					if (!kept.Contains(handle))
						FilerObject.GetFilerObjectByHandle(handle)?.DelFromDb();
				}
			}
		}
	}

	/// <summary>
	/// The link between host elements and engine objects, read from the elements' steel data and
	/// the engine database's uid dictionary.
	/// </summary>
	internal class RvtExtLink
	{
		readonly Document _doc;
		readonly OpenDatabase _db;

		public RvtExtLink(Document doc, OpenDatabase db)
		{
			_doc = doc;
			_db = db;
		}

		public UidDictionary ExtUidDictionary => _db.getUidDictionary();

		public Guid GetExtUniqueId(ElementId elemId)
		{
			return SteelElementProperties.GetSteelElementProperties(_doc.GetElement(elemId))?.UniqueID ?? Guid.Empty;
		}

		public string GetExtHandle(ElementId elemId)
		{
			return GetExtHandle(GetExtUniqueId(elemId));
		}

		/// <summary>Empty when the database holds no object with that uid.</summary>
		public string GetExtHandle(Guid uid)
		{
			return uid == Guid.Empty ? string.Empty : ExtUidDictionary.GetHandle(uid);
		}

		public ElementId GetRevitId(Guid uid)
		{
			if (uid == Guid.Empty)
				return ElementId.InvalidElementId;
			return new FilteredElementCollector(_doc).FirstOrDefault(elem => GetExtUniqueId(elem.Id) == uid)?.Id ?? ElementId.InvalidElementId;
		}
	}

	/// <summary>The host document's defaults for steel objects.</summary>
	internal class SteelDefProvider
	{
		readonly Document _doc;

		public SteelDefProvider(Document doc)
		{
			_doc = doc;
		}

		public ICollection<ElementId> GetAllRevitMaterialIds()
		{
			return SteelElementProperties.GetAllRevitMaterialsIds(_doc);
		}

		/// <summary>The document's first material, by id, whose structural asset is metal.</summary>
		public ElementId GetDefaultMaterialId(GeomObjectType type)
		{
			return GetAllRevitMaterialIds().OrderBy(id => id.Value).FirstOrDefault(IsMetal) ?? ElementId.InvalidElementId;
		}

		bool IsMetal(ElementId materialId)
		{
			Material material = _doc.GetElement(materialId) as Material;
			PropertySetElement asset = material is null ? null : _doc.GetElement(material.StructuralAssetId) as PropertySetElement;
			return asset?.GetStructuralAsset()?.StructuralAssetClass == StructuralAssetClass.Metal;
		}
	}
}
