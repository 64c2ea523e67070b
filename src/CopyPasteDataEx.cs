/*
 * Tracks a copy/paste of steel elements in Revit so that pasted elements and materials can be
 * linked to the steel objects the paste creates. Before the paste, source element ids are mapped
 * to their external unique ids and material ids to Revit unique ids. During the paste,
 * original-to-pasted Revit ids and the copy-to-target steel uid mapping are registered.
 * RemapExtObjectIdForPastedElem then joins these maps to rewrite materials and steel properties on
 * the pasted side. The Init methods assert that their maps are empty, so OnRemoveCutting must
 * clear the source maps before the next copy, while ClosePasteDbUtil clears the paste maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Modelling.DBObjects;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Steel;

namespace Autodesk.SteelConnectionsDB
{
  internal class CopyPasteDataEx
  {
    /// <summary>
    /// Source Revit element id to its external unique id, filled by InitOrigId2OrigUid and emptied
    /// by OnRemoveCutting.
    /// </summary>
    private Dictionary<ElementId, Guid> _rvtOrigId2OrigUid = new Dictionary<ElementId, Guid>();
    /// <summary>
    /// Source element id to its Revit UniqueId string, used as a lookup key when materials are
    /// remapped.
    /// </summary>
    private Dictionary<ElementId, string> _rvtOrigMatId2OrigUniqueId = new Dictionary<ElementId, string>();
    /// <summary>
    /// Filled through RegisterPastedElement and RegisterPastedMaterial, and emptied by
    /// ClosePasteDbUtil.
    /// </summary>
    private Dictionary<ElementId, ElementId> _origRevitId2PastedRevitId = new Dictionary<ElementId, ElementId>();
    private Dictionary<ElementId, ElementId> _origRevitMatId2PastedRevitMatId = new Dictionary<ElementId, ElementId>();
    /// <summary>
    /// Steel uid in the copied data to steel uid in the target document.
    /// </summary>
    private Dictionary<Guid, Guid> _copy2TargetMap = new Dictionary<Guid, Guid>();
    private Autodesk.AutoCAD.DatabaseServices.Database _copyDb;

    public PasteDbUtl PasteUtil { get; set; }

    public Autodesk.AutoCAD.DatabaseServices.Database CopyDb
    {
      get => this._copyDb;
      set => this._copyDb = value;
    }

    /// <summary>
    /// Returns the live dictionary. ClosePasteDbUtil empties it in place, but InitCopyUid2PasteUid
    /// swaps in a new instance, so a reference taken earlier keeps the old map.
    /// </summary>
    internal Dictionary<Guid, Guid> CopyPasteUidsMap => this._copy2TargetMap;

    public void RegisterPastedElement(ElementId originalId, ElementId pastedId)
    {
      // The indexer overwrites, so registering the same original id twice keeps the last pasted
      // id.
      this._origRevitId2PastedRevitId[originalId] = pastedId;
    }

    public void RegisterPastedMaterial(ElementId originalId, ElementId pastedId)
    {
      this._origRevitMatId2PastedRevitMatId[originalId] = pastedId;
    }

    public void InitOrigId2OrigUid(
      Autodesk.Revit.DB.Document sourceDoc,
      IList<ElementId> copiedElems)
    {
      SteelAttDocument attachments = SteelModelManager.Instance.GetAttachments(sourceDoc);
      // With no attachments the map stays empty, and the later remap skips every element.
      if (attachments == null)
        return;
      // Entries from a previous copy would trip this assert unless OnRemoveCutting has cleared the
      // map.
      SCAssert.Assert(this._rvtOrigId2OrigUid.Count == 0, "_rvtOrigId2OrigUid map should be empty!");
      foreach (ElementId copiedElem in copiedElems)
        this._rvtOrigId2OrigUid[copiedElem] = attachments.RevitLink.GetExtUniqueId(copiedElem);
    }

    public void InitOrigMatId2OrigUniqueId(
      Autodesk.Revit.DB.Document sourceDoc,
      IList<ElementId> copiedElems)
    {
      SteelAttDocument attachments = SteelModelManager.Instance.GetAttachments(sourceDoc);
      if (attachments == null)
        return;
      SCAssert.Assert(this._rvtOrigMatId2OrigUniqueId.Count == 0, "_rvtOrigMatId2OrigUniqueId map should be empty!");
      foreach (ElementId copiedElem in copiedElems)
      {
        // Ids that no longer resolve are skipped. Every resolvable element is recorded, not only
        // materials; the remap filters them by matching against the registered pasted materials.
        Autodesk.Revit.DB.Element element = sourceDoc.GetElement(copiedElem);
        if (element != null)
          this._rvtOrigMatId2OrigUniqueId[copiedElem] = element.UniqueId;
      }
    }

    public void InitCopyUid2PasteUid(IdMappingEventArgs args)
    {
      // The copy constructor keeps later changes to the event's dictionary from reaching this map.
      this._copy2TargetMap = new Dictionary<Guid, Guid>(args.UidMapping);
    }

    public List<ElementId> GetPastedElemIds()
    {
      return this._origRevitId2PastedRevitId.Values.ToList();
    }

    internal void DeregisterDatabase()
    {
      if (null == this._copyDb)
        return;
      // The clipboard database is made the working database so GetCurrentDatabase returns its
      // wrapper, which is then matched against the document's open databases.
      using (Autodesk.AdvanceSteel.DocumentManagement.Document currentDocument = DocumentManager.GetCurrentDocument())
      {
        SCAssert.Assert(null != currentDocument, "Invalid document!");
        OpenDatabase previousDatabase = currentDocument.CurrentDatabase;
        bool onlyClipboard = false;
        try
        {
          Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase = this._copyDb;
          Autodesk.AdvanceSteel.CADLink.Database.Database clipboardDatabase = DocumentManager.GetCurrentDatabase();
          SCAssert.Assert(clipboardDatabase != null, "Invalid clipboard!");
          OpenDatabase theDb = null;
          foreach (OpenDatabase openDatabase in currentDocument.Databases)
          {
            // Entries are matched by their Internal object, not by the wrapper reference.
            if (openDatabase != null && openDatabase.CADDatabase != null && openDatabase.CADDatabase.Internal == clipboardDatabase.Internal)
            {
              theDb = openDatabase;
              break;
            }
          }
          if (theDb != null)
          {
            DocumentManager.DestroyDatabase(theDb.CADDatabase);
            onlyClipboard = true;
          }
        }
        catch (Exception)
        {
          // A thrown exception, like no matching entry, leaves the flag false so the assert below
          // fires. The previous current database is restored in every case.
          onlyClipboard = false;
        }
        finally
        {
          SCAssert.Assert(onlyClipboard, "Cannot deregister temporary clipboard database !");
          currentDocument.CurrentDatabase = previousDatabase;
        }
      }
    }

    public void OnRemoveCutting()
    {
      if (this._copyDb != null)
      {
        using (Autodesk.AdvanceSteel.DocumentManagement.Document currentDocument = DocumentManager.GetCurrentDocument())
        {
          if (currentDocument != null)
          {
            OpenDatabase currentDatabase = currentDocument.CurrentDatabase;
            try
            {
              Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase = this._copyDb;
              Autodesk.AdvanceSteel.CADLink.Database.Database clipboardDatabase = DocumentManager.GetCurrentDatabase();
              if (clipboardDatabase != null)
              {
                // The clipboard input is closed before the database is destroyed.
                clipboardDatabase.CloseInput(true);
                DocumentManager.DestroyDatabase(clipboardDatabase);
              }
            }
            catch (Exception ex)
            {
              SCAssert.Assert(false, ex);
            }
            finally
            {
              // The previous database is restored only when one existed.
              if (currentDatabase != null)
                currentDocument.CurrentDatabase = currentDatabase;
            }
          }
        }
      }
      // Source-side maps are cleared even when no clipboard database exists. Paste-side maps are
      // left for ClosePasteDbUtil.
      this._rvtOrigId2OrigUid.Clear();
      this._rvtOrigMatId2OrigUniqueId.Clear();
      if (this._copyDb != null)
      {
        // Disposed only after the Advance Steel side has destroyed its view of the database.
        this._copyDb.Dispose();
        this._copyDb = null;
      }
    }

    public void RemapExtObjectIdForPastedElem(Autodesk.Revit.DB.Document targetDoc)
    {
      SteelAttDocument attachments = SteelModelManager.Instance.GetAttachments(targetDoc);
      if (attachments == null)
        return;
      // Materials are remapped only when any were recorded at copy time. The element relinking
      // below runs either way.
      if (this._rvtOrigMatId2OrigUniqueId.Count > 0)
      {
        Dictionary<string, string> materialUniqueIdMap = new Dictionary<string, string>();
        // Only materials recorded from the source and also registered as pasted are mapped to the
        // pasted unique id, keyed by source unique id and by source element id as text (the key of
        // a material with no external name). A duplicate source unique id would make Add throw.
        foreach (KeyValuePair<ElementId, ElementId> keyValuePair in this._origRevitMatId2PastedRevitMatId)
        {
          if (this._rvtOrigMatId2OrigUniqueId.ContainsKey(keyValuePair.Key))
          {
            Autodesk.Revit.DB.Material element = targetDoc.GetElement(keyValuePair.Value) as Autodesk.Revit.DB.Material;
            SCAssert.Assert(element != null, "Material lost during copy/paste!");
            if (element != null)
            {
              SteelElementProperties.RegisterMaterial(targetDoc, keyValuePair.Value, element.UniqueId);
              string key = this._rvtOrigMatId2OrigUniqueId[keyValuePair.Key];
              materialUniqueIdMap.Add(key, element.UniqueId);
              materialUniqueIdMap.Add(keyValuePair.Key.ToString(), element.UniqueId);
            }
          }
        }
        // For example, if an object's material is source unique id "A" and the pasted material has
        // unique id "B", the object is set to "B". Unchanged values are not rewritten.
        foreach (KeyValuePair<Guid, Guid> keyValuePair in this._copy2TargetMap)
        {
          Guid asUid = keyValuePair.Value;
          AtomicElement asObject = SteelModelManager.Instance.GetASObject(targetDoc, asUid) as AtomicElement;
          if (asObject != null)
          {
            string material = asObject.Material;
            if (materialUniqueIdMap.ContainsKey(material))
            {
              string pastedMaterial = materialUniqueIdMap[material];
              if (pastedMaterial != material)
                asObject.Material = pastedMaterial;
            }
            else
            {
              // A material string not found in the map is looked up as a unique id in the target
              // document. It is registered if needed and mapped to itself, so later objects with
              // the same string skip this lookup.
              Autodesk.Revit.DB.Material element = targetDoc.GetElement(material) as Autodesk.Revit.DB.Material;
              if (element != null)
              {
                ElementId revitMaterialId = SteelElementProperties.GetRevitMaterialId(targetDoc, material);
                if (revitMaterialId == ElementId.InvalidElementId)
                  SteelElementProperties.RegisterMaterial(targetDoc, element.Id, element.UniqueId);
                materialUniqueIdMap.Add(material, material);
              }
            }
          }
        }
      }
      foreach (KeyValuePair<ElementId, ElementId> keyValuePair in this._origRevitId2PastedRevitId)
      {
        Guid origUid;
        // A missing entry leaves origUid as Guid.Empty, so elements with no recorded uid are
        // skipped silently.
        this._rvtOrigId2OrigUid.TryGetValue(keyValuePair.Key, out origUid);
        if (Guid.Empty != origUid)
        {
          Guid pastedUid;
          if (this._copy2TargetMap.TryGetValue(origUid, out pastedUid))
          {
            Autodesk.Revit.DB.Element element = targetDoc.GetElement(keyValuePair.Value);
            if (element != null)
            {
              SteelElementProperties steelElementProperties = SteelElementProperties.GetSteelElementProperties(element);
              if (steelElementProperties != null)
              {
                // The element first takes its own pasted uid, then the full map rewrites its other
                // external references.
                steelElementProperties.UniqueID = pastedUid;
                steelElementProperties.UpdateExternalUniqueIdsAfterPaste(this._copy2TargetMap);
              }
            }
            else
              SCAssert.Assert(element != null, "Cannot open the pasted Revit element !");
          }
          else
            SCAssert.Assert(false, "Could not find a corresponding paste id for the input copy id !");
        }
      }
    }

    public void AfterReplaceDummyParents(Autodesk.Revit.DB.Document targetDoc)
    {
      // Without a PasteUtil, nothing runs and the paste maps are not cleared.
      if (this.PasteUtil == null)
        return;
      try
      {
        this.PasteUtil.AfterReplaceDummyParents(targetDoc);
        // The maps are cleared only after a successful call. After an exception they keep their
        // contents.
        this.ClosePasteDbUtil(targetDoc);
      }
      catch (Exception ex)
      {
        SCAssert.Assert(false, "Replace Dummy Parent error: " + ex.Message);
      }
    }

    public void ClosePasteDbUtil(Autodesk.Revit.DB.Document targetDoc)
    {
      this.PasteUtil = null;
      // Source-side maps are kept until OnRemoveCutting.
      this._origRevitId2PastedRevitId.Clear();
      this._origRevitMatId2PastedRevitMatId.Clear();
      this._copy2TargetMap.Clear();
    }
  }
}
