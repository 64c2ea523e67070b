using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.Revit.DB;
using Document = Autodesk.Revit.DB.Document;
using ASDatabase = Autodesk.AdvanceSteel.CADLink.Database.Database;

namespace Autodesk.SteelConnectionsDB
{
	/// <summary>What the host's user interface tells the steel layer.</summary>
	internal interface ISteelUIProxy
	{
		bool IsInSketchMode(Document doc);
	}

	/// <summary>Keeps the steel attachments of each host document.</summary>
	internal class SteelModelManager
	{
		static readonly SteelModelManager _instance = new SteelModelManager();
		public static SteelModelManager Instance => _instance;

		readonly Dictionary<Document, SteelAttDocument> _attachments = new();

		SteelModelManager()
		{ }

		/// <summary>Null unless the host sets one.</summary>
		public ISteelUIProxy UIProxy { get; set; }

		internal void AddAttachments(SteelAttDocument attachments)
		{
			_attachments[attachments.RvtDoc] = attachments;
		}

		public SteelAttDocument GetAttachments(Document doc)
		{
			return doc is not null && _attachments.TryGetValue(doc, out SteelAttDocument att) ? att : null;
		}

		/// <summary>The attachments whose engine database is <paramref name="db"/>.</summary>
		public SteelAttDocument GetAttachments(ASDatabase db)
		{
			return db is null ? null : _attachments.Values.FirstOrDefault(att => att.Db.CADDatabase.Internal == db.Internal);
		}

		public FilerObject GetASObject(Document doc, Guid uid)
		{
			return GetASObject(doc, GetAttachments(doc)?.RevitLink.GetExtHandle(uid));
		}

		public FilerObject GetASObject(Document doc, ExtObjectId extObjId)
		{
			return extObjId is null ? null : GetASObject(doc, extObjId.Uid);
		}

		public FilerObject GetASObject(Document doc, string handle)
		{
			if (GetAttachments(doc) is null || string.IsNullOrWhiteSpace(handle))
				return null;
			using (new FabricationReadOnlyTransaction(doc))
				return FilerObject.GetFilerObjectByHandle(handle);
		}

		public DocumentAccess GetASLowLevelModelAccess(SteelAttDocument attachments, bool forceRead, bool forceWrite)
		{
			return new DocumentAccess(attachments.Db);
		}

		public void ExecuteAllTasks(Document doc, bool synchronous)
		{
			// Nothing in this code queues model tasks, so there is none to run here.
		}
	}
}
