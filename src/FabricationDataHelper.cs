using Autodesk.AdvanceSteel.DocumentManagement;
using Document = Autodesk.Revit.DB.Document;
using ASDocument = Autodesk.AdvanceSteel.DocumentManagement.Document;
using AcadDatabase = Autodesk.AutoCAD.DatabaseServices.Database;
using AcadHostServices = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices;

namespace Autodesk.SteelConnectionsDB
{
	internal static class FabricationDataHelper
	{
		/// <summary>
		/// Gives a host document its steel data: a new engine database, opened in the engine
		/// document, and the attachments registered with the manager.
		/// </summary>
		public static void AddFabricationData(Document doc)
		{
			ASDocument asDoc = DocumentManager.GetCurrentDocument();
			AcadDatabase previous = AcadHostServices.WorkingDatabase;
			AcadHostServices.WorkingDatabase = new AcadDatabase();
			DocumentManager.GetCurrentDatabase();
			OpenDatabase db = asDoc.CurrentDatabase;
			AcadHostServices.WorkingDatabase = previous;

			SteelModelManager.Instance.AddAttachments(new SteelAttDocument(doc, asDoc, db));
		}
	}
}
