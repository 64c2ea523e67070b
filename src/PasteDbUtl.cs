using System;
using System.Collections.Generic;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Steel;
using Document = Autodesk.Revit.DB.Document;

namespace Autodesk.SteelConnectionsDB
{
	/// <summary>
	/// The dummy parent stage of one paste: pasted objects that refer to an object the target lacks
	/// are pointed at the replacement the host accepted.
	/// </summary>
	internal class PasteDbUtl
	{
		readonly List<(ElementId elemId, Dictionary<Guid, Guid> guidMap)> _accepted = new();

		/// <summary>Records the host's answer for one pasted element; a refused map is not applied.</summary>
		public void OnReplaceDummyParents(Document doc, ElementId elemId, bool accepted, IDictionary<Guid, Guid> guidMap)
		{
			if (accepted)
				_accepted.Add((elemId, new Dictionary<Guid, Guid>(guidMap)));
		}

		public void AfterReplaceDummyParents(Document doc)
		{
			SteelAttDocument att = SteelModelManager.Instance.GetAttachments(doc);
			if (att is null)
				return;

			using (FabricationTransaction t = new(doc, false, "Replace dummy parents", false, false))
			{
				foreach ((ElementId elemId, Dictionary<Guid, Guid> guidMap) in _accepted)
				{
					foreach (Guid uid in CopyPasteManagerEx.Instance.GetCurrentCopyPasteData().CopyPasteUidsMap.Values)
						FilerObject.GetFilerObjectByHandle(att.RevitLink.GetExtHandle(uid))?.ReplaceReferences(guidMap);
					SteelElementProperties.GetSteelElementProperties(doc.GetElement(elemId))?.UpdateExternalUniqueIdsAfterPaste(guidMap);
				}
				t.Commit();
			}
			_accepted.Clear();
		}
	}
}
