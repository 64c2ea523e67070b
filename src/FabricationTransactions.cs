using System;
using System.Collections.Generic;
using Document = Autodesk.Revit.DB.Document;
using AcadDatabase = Autodesk.AutoCAD.DatabaseServices.Database;
using AcadHostServices = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices;

namespace Autodesk.SteelConnectionsDB
{
	/// <summary>Makes the document's engine database current until disposed, then restores the one before.</summary>
	internal class FabricationReadOnlyTransaction : IDisposable
	{
		readonly AcadDatabase _previous = AcadHostServices.WorkingDatabase;

		public FabricationReadOnlyTransaction(Document doc)
		{
			SteelAttDocument att = SteelModelManager.Instance.GetAttachments(doc);
			if (att is not null)
				att.ASDoc.CurrentDatabase = att.Db;
		}

		public virtual void Dispose()
		{
			AcadHostServices.WorkingDatabase = _previous;
		}
	}

	/// <summary>Which host documents have a write transaction open on their steel data.</summary>
	internal static class FabricationOnlyTransaction
	{
		static readonly HashSet<Document> _writeStarted = new();

		public static bool IsWriteTransactionStarted(Document doc)
		{
			return _writeStarted.Contains(doc);
		}

		internal static bool Start(Document doc)
		{
			return _writeStarted.Add(doc);
		}

		internal static void End(Document doc)
		{
			_writeStarted.Remove(doc);
		}
	}

	/// <summary>
	/// A write transaction on a document's steel data: its engine database is current and the
	/// write transaction counts as open until Commit or Dispose. The flags are the host's
	/// transaction options, which the steel data does not act on.
	/// </summary>
	internal class FabricationTransaction : FabricationReadOnlyTransaction
	{
		readonly Document _doc;
		bool _open;

		public FabricationTransaction(Document doc, bool undoable, string name, bool regenerate, bool silent)
			: base(doc)
		{
			_doc = doc;
			_open = FabricationOnlyTransaction.Start(doc);
		}

		public Dictionary<Guid, Guid> OldNewObjectsDictionary { get; set; }

		public void Commit()
		{
			End();
		}

		public override void Dispose()
		{
			End();
			base.Dispose();
		}

		void End()
		{
			if (_open)
				FabricationOnlyTransaction.End(_doc);
			_open = false;
		}
	}
}
