/*
 * Keeps steel fabrication data alive across a Revit copy and paste, with one CopyPasteDataEx
 * record per cut id. On copy, copied elements that have an external handle are written into a
 * separate AutoCAD database with Wblock, together with their related Advance Steel objects. The
 * record also stores the original ids and unique ids of the elements and materials. Before paste,
 * the target gets fabrication data if it has none, and CurrentCutId is set. On paste, the pasted
 * ids are registered and the stored database is inserted while an ObjectsInserted handler collects
 * copy-to-paste uid pairs for the fabrication transaction. CurrentCutId selects the record that
 * every later step uses, and OnCutWillBeDestroyed drops that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Steel;
using Document = Autodesk.Revit.DB.Document;
using AcadHostServices = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices;
using AcadMatrix3d = Autodesk.AutoCAD.Geometry.Matrix3d;
using AcadPoint3d = Autodesk.AutoCAD.Geometry.Point3d;
using AcadDatabase = Autodesk.AutoCAD.DatabaseServices.Database;
using AcadObjId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using AcadObjIdCollection = Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection;

namespace Autodesk.SteelConnectionsDB
{
	internal class CopyPasteManagerEx
	{
		/// <summary>
		/// Single shared instance; the constructor is private, so every caller goes through
		/// Instance.
		/// </summary>
		static CopyPasteManagerEx _instance = new CopyPasteManagerEx();
		public static CopyPasteManagerEx Instance => _instance;

		/// <summary>
		/// One record per cut id; CreateCopyPasteData overwrites any record already stored under
		/// the same id.
		/// </summary>
		Dictionary<Guid, CopyPasteDataEx> _data = new();

		/// <summary>
		/// Key of the record that GetCurrentCopyPasteData returns, with Guid.Empty meaning none.
		/// OnCopyElements and BeforePasteElements set it, and OnCutWillBeDestroyed clears it when
		/// its cut goes away.
		/// </summary>
		Guid CurrentCutId { get; set; } = Guid.Empty;

		CopyPasteManagerEx()
		{ }

		public bool HasCutting(Guid cutId)
		{
			bool hasCutting = false;
			// An empty id never counts as a stored cut, even if a record was created under it.
			if (cutId != Guid.Empty) hasCutting = _data.ContainsKey(cutId);
			return hasCutting;
		}

		public void OnCopyElements(Document sourceDoc, ISet<ElementId> arrIdsCopied, Guid cutId)
		{
			SteelAttDocument sourceAttDoc = SteelModelManager.Instance.GetAttachments(sourceDoc);
			if (sourceAttDoc is null || arrIdsCopied.Count == 0) return;

			SCAssert.Assert(!IsReplaceDummyParentsActive(), "Paste stage should be inactive!");

			// Pending model tasks run before anything is read, and DuringCopy stays set for the
			// rest of the copy.
			SteelModelManager.Instance.ExecuteAllTasks(sourceDoc, true);
			SteelModelSyncState.Instance(sourceDoc).DuringCopy = true;

			CurrentCutId = cutId;

			List<ElementId> arrSteelElems = new();
			foreach (ElementId elemId in arrIdsCopied)
			{
				RvtExtLink extLink = sourceAttDoc.RevitLink;
				// Only elements with a non-blank external handle count as steel elements. If there
				// are none, no record is created, so HasCutting later returns false and every
				// paste step does nothing for this cut.
				if (extLink is not null && !string.IsNullOrWhiteSpace(extLink.GetExtHandle(elemId)))
				{
					arrSteelElems.Add(elemId);
					continue;
				}
			}

			// Every Revit material id in the source document is collected, not just the materials
			// used by the copied elements.
			IList<ElementId> arrMatIdsCopied = SteelElementProperties.GetAllRevitMaterialsIds(sourceDoc);

			if (arrSteelElems.Count > 0)
			{
				CopyPasteDataEx cpData = Instance.CreateCopyPasteData(cutId);

				Instance.CopyToClipboard(sourceDoc, arrSteelElems, arrMatIdsCopied, cpData);
			}

			SteelModelSyncState.Instance(sourceDoc).DuringCopy = false;
		}//OnCopyElements

		private void RegisterPastedElems(Document doc, IDictionary<ElementId, ElementId> idsMap)
		{
			// Each pair maps a source id to a pasted id, and the pasted element decides the kind:
			// steel properties are checked first, then Material, and anything else is skipped.
			foreach (var pair in idsMap)
			{
				Element elem = doc.GetElement(pair.Value);
				SteelElementProperties steelProperties = SteelElementProperties.GetSteelElementProperties(elem);
				if (steelProperties is not null)
				{
					GetCurrentCopyPasteData().RegisterPastedElement(pair.Key, pair.Value);
					continue;
				}

				if (elem is Material mat)
				{
					GetCurrentCopyPasteData().RegisterPastedMaterial(pair.Key, pair.Value);
					continue;
				}
			}
		}

		/// <summary>
		/// Paste needs a document, a stored record for the cut, and, when a UI proxy exists, a
		/// target that is not in sketch mode.
		/// </summary>
		public bool CanPasteElements(Document targetDoc, Guid cutId)
		{
			if (targetDoc is null) return false;
			if (Instance.HasCutting(cutId) is false) return false;
			if (SteelModelManager.Instance.UIProxy is not null && SteelModelManager.Instance.UIProxy.IsInSketchMode(targetDoc))
				return false;

			return true;
		}

		public void BeforePasteElements(Document targetDoc, Guid cutId)
		{
			if (CanPasteElements(targetDoc, cutId) is false) return;

			SteelAttDocument attDoc = SteelModelManager.Instance.GetAttachments(targetDoc);
			// A target without attachments gets fabrication data added. CurrentCutId only changes
			// if attachments exist afterwards; otherwise the earlier current cut stays.
			if (attDoc is null)
				attDoc = TryToAddfabricationDataOnPaste(targetDoc, cutId);

			if (attDoc is not null)
			{
				SteelModelSyncState.Instance(targetDoc).DuringPaste = true;

				Instance.CurrentCutId = cutId;
			}
		}

		public void OnPasteElements(Document targetDoc, Guid cutId, IDictionary<ElementId, ElementId> idsMap)
		{
			if (CanPasteElements(targetDoc, cutId) is false) return;

			SCAssert.Assert(!IsReplaceDummyParentsActive(), "Paste stage should be inactive!");

			SteelAttDocument attDoc = SteelModelManager.Instance.GetAttachments(targetDoc);
			if (attDoc is not null)
			{
				// Registration and the database insert both read the record chosen by
				// CurrentCutId, which BeforePasteElements set.
				HandlePastedRvtElements(targetDoc, idsMap);
				attDoc.ASDoc.CurrentDatabase = attDoc.Db; //sync the filer .net objects

				SteelModelSyncState.Instance(targetDoc).DuringPaste = false;
			}
		}

		public void OnReplaceDummyParents(Document targetDoc, ElementId elemId, bool accepted, IDictionary<Guid, Guid> guidMap)
		{
			if (guidMap.Count() == 0) return;

			// The first call with a non-empty map creates the PasteDbUtl, which makes
			// IsReplaceDummyParentsActive return true; later calls reuse it.
			if (GetCurrentCopyPasteData().PasteUtil is null) GetCurrentCopyPasteData().PasteUtil = new PasteDbUtl();

			GetCurrentCopyPasteData().PasteUtil.OnReplaceDummyParents(targetDoc, elemId, accepted, guidMap);
		}

		public void AfterReplaceDummyParents(Document targetDoc)
		{
			// Runs only after some non-empty replacement has created PasteUtil. Pending tasks are
			// run before the record finishes its own work.
			if (IsReplaceDummyParentsActive() is false) return;

			var cpData = GetCurrentCopyPasteData();
			if (cpData is null) return;

			SteelModelManager.Instance.ExecuteAllTasks(targetDoc, false);

			cpData.AfterReplaceDummyParents(targetDoc);
		}

		public void OnCutWillBeDestroyed(Guid cutId)
		{
			CopyPasteDataEx cpData = null;
			// Unknown ids are ignored; the record gets OnRemoveCutting before it is removed from
			// the map.
			if (_data.TryGetValue(cutId, out cpData))
			{
				cpData.OnRemoveCutting();
				_data.Remove(cutId);
				if(CurrentCutId == cutId)
					CurrentCutId = Guid.Empty;
			}
		}
		#region Private Members

		private CopyPasteDataEx CreateCopyPasteData(Guid cutId)
		{
			var cpData = new CopyPasteDataEx();
			_data[cutId] = cpData;
			return cpData;
		}

		public void HandlePastedRvtElements(Document targetDoc, IDictionary<ElementId, ElementId> idsMap)
		{
			var cpData = GetCurrentCopyPasteData();
			if (cpData is null)
			{
				SCAssert.Assert(false, "No CopyPasteData object");
				return;
			}

			// A copy whose Wblock failed leaves CopyDb null, and then the pasted elements are not
			// registered either.
			if (cpData.CopyDb == null)
				return;

			try
			{
				//Register pasted materials and steel elements
				RegisterPastedElems(targetDoc, idsMap);

				PasteFromClipboard(targetDoc, cpData);
			}
			catch (Exception ex)
			{
				// Exceptions are reported through SCAssert and not rethrown, so the paste itself
				// goes on.
				SCAssert.Assert(false, ex);
			}
		}

		public void CopyToClipboard(Document sourceDoc, IList<ElementId> copiedElems, IList<ElementId> rvtMaterials, CopyPasteDataEx cpData)
		{
			if (copiedElems.Count == 0) return;

			// All source reads happen inside a read-only fabrication transaction.
			using (new FabricationReadOnlyTransaction(sourceDoc!))
			{
				//Collect elem uids
				cpData.InitOrigId2OrigUid(sourceDoc, copiedElems);

				//Collect materials unique ids
				cpData.InitOrigMatId2OrigUniqueId(sourceDoc, rvtMaterials);

				var acadEntsIds = GetAcadEntsIds(sourceDoc, copiedElems).ToList();

				AcadObjIdCollection objIds = new();
				foreach (AcadObjId id in acadEntsIds)
					objIds.Add(id);

				SteelAttDocument sourceAttDoc = SteelModelManager.Instance.GetAttachments(sourceDoc);
				if (sourceAttDoc is not null)
				{
					try
					{
						// Wblock at the origin produces a new database holding only these
						// entities. That database stays in the record until paste; on failure
						// CopyDb remains unset.
						cpData.CopyDb = AcadHostServices.WorkingDatabase.Wblock(objIds, AcadPoint3d.Origin);
					}
					catch (Exception ex)
					{
						SCAssert.Assert(false, ex);
					}
				}

			}
		}

		public void PasteFromClipboard(Document targetDoc, CopyPasteDataEx cpData)
		{
			//Execute all tasks
			SteelModelManager.Instance.ExecuteAllTasks(targetDoc, true);

			SteelAttDocument targetAttDoc = SteelModelManager.Instance.GetAttachments(targetDoc);
			if (targetAttDoc is null)
				return;

			using (FabricationTransaction t = new(targetDoc, false, "Paste fabrication data", true, false))
			{
				OpenDatabase acadDb = targetAttDoc.Db;

				// The handler is attached only around the insert so that it records copy-to-paste
				// uid pairs for this paste alone.
				acadDb.ObjectsInserted += AcadEvent_PasteDb_Handler;
				try
				{
					if (cpData.CopyDb != null)
						AcadHostServices.WorkingDatabase.Insert(AcadMatrix3d.Identity, cpData.CopyDb, true);
				}
				catch (Exception ex)
				{
					SCAssert.Assert(false, ex);
				}
				// Detached even when Insert threw, because the catch above swallows the exception.
				acadDb.ObjectsInserted -= AcadEvent_PasteDb_Handler;

				//Copy paste elements
				t.OldNewObjectsDictionary = cpData.CopyPasteUidsMap;
				cpData.RemapExtObjectIdForPastedElem(targetDoc);
				t.Commit();
			}

			// Purge runs after the transaction has been disposed.
			targetAttDoc.PurgeASModel();
		}

		private SteelAttDocument TryToAddfabricationDataOnPaste(Document TargetDoc, Guid cutId)
		{
			SteelAttDocument targetAtt = null;
			if (Instance.HasCutting(cutId))
			{
				//Add data
				try
				{
					FabricationDataHelper.AddFabricationData(TargetDoc);
					targetAtt = SteelModelManager.Instance.GetAttachments(TargetDoc);
					// The finally block resets DuringPaste whenever attachments could not be
					// obtained, whether through an exception or a null result.
					SCAssert.Assert(targetAtt is not null, "Cannot add fabrication data!");

					SteelModelSyncState.Instance(TargetDoc).DuringPaste = true;
				}
				catch (Exception ex) { SCAssert.Assert(false, ex); }
				finally
				{
					if (targetAtt is null)
						SteelModelSyncState.Instance(TargetDoc).DuringPaste = false;
				}
			}
			return targetAtt;
		}

		/// <summary>
		/// Get all corresponding Acad entities for the copied Revit elements.
		/// </summary>
		private ICollection<AcadObjId> GetAcadEntsIds(Document doc, ICollection<ElementId> elemIds)
		{
			List<AcadObjId> objIds = new();
			List<ExtObjectId> asObjIds = new();

			//Get the Advance Steel ExtObjectId(s)
			foreach (ElementId id in elemIds)
			{
				Element elem = doc.GetElement(id);
				SCAssert.Assert(elem is not null, "Cannot open the Revit element !");
				if (elem is null)
					continue;
				ExtObjectId extObjId = elem.GetExtObjectId(doc);
				SCAssert.Assert(extObjId is not null, "The external object id is null !");
				if (extObjId is not null)
					asObjIds.Add(extObjId);
			}
			// With no external ids there is nothing to look up, so an empty list is returned.
			if (asObjIds.Count == 0)
				return objIds;

			//Get the Advance Steel joint dependencies
			List<FilerObject> asTotalObjs = new();
			foreach (ExtObjectId extObjId in asObjIds)
			{
				FilerObject filerObj = SteelModelManager.Instance.GetASObject(doc, extObjId);
				if (filerObj is not null)
				{
					List<FilerObject> arr = new() { filerObj };
					asTotalObjs.AddRange(arr.GetRelatedObjects());
				}
			}
			HashSet<string> asHandles = new();
			foreach (var asObj in asTotalObjs)
			{
				asHandles.Add(asObj.Handle);
			}
			if (asObjIds.Count > 0)
			{
				// Representation ids of the copied objects are added first, then those of the
				// related objects; objects with a null representation id are skipped.
				foreach (ExtObjectId asObjId in asObjIds)
				{
					FilerObject asObj = SteelModelManager.Instance.GetASObject(doc, asObjId);
					SCAssert.Assert(asObj != null, "Cannot open the AS filer object !");

					if (asObj != null)
					{
						ObjectId id = DatabaseManager.GetReprId(asObj);
						if (!id.IsNull())
						{
							AcadObjId repId = new(id.AsOldId());
							objIds.Add(repId);
						}
					}
				}
				foreach (string asHandle in asHandles)
				{
					FilerObject asObj = SteelModelManager.Instance.GetASObject(doc, asHandle);
					SCAssert.Assert(asObj != null, "Cannot open the AS filer object !");

					if (asObj != null)
					{
						ObjectId id = DatabaseManager.GetReprId(asObj);
						if (!id.IsNull())
						{
							AcadObjId repId = new(id.AsOldId());
							objIds.Add(repId);
						}
					}
				}
			}
			return objIds;
		}

		#region Event handlers
		/// <summary>
		/// Static handler that writes into the record for CurrentCutId, so that id must point at
		/// the cut being pasted while Insert runs.
		/// </summary>
		internal static void AcadEvent_PasteDb_Handler(object sender, IdMappingEventArgs args)
		{
			//attach to the AS db objects mapped ids (some objects re-use the same id, some have different ids)
			Instance.GetCurrentCopyPasteData().InitCopyUid2PasteUid(args);
		}
		#endregion
		public bool IsReplaceDummyParentsActive()
		{
			// True only when the current cut has a record whose PasteUtil has been created.
			if(CurrentCutId == Guid.Empty)
				return false;
			CopyPasteDataEx cpData = null;
			if (_data.TryGetValue(CurrentCutId, out cpData) is false)
				return false;
			return cpData.PasteUtil is not null;
		}

		public CopyPasteDataEx GetCurrentCopyPasteData()
		{
			CopyPasteDataEx cpData = null;
			// When no record exists, including when CurrentCutId is Guid.Empty, this asserts and
			// returns null, so callers must check for null.
			if(_data.TryGetValue(CurrentCutId, out cpData) is false)
				SCAssert.Assert(false, "Current copy/paste data is null !");

			return cpData;
		}


		#endregion //Private Members
	}
}
