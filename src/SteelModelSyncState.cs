using System.Runtime.CompilerServices;
using Document = Autodesk.Revit.DB.Document;

namespace Autodesk.SteelConnectionsDB
{
	/// <summary>Whether a host document is in the middle of a copy or a paste.</summary>
	internal class SteelModelSyncState
	{
		static readonly ConditionalWeakTable<Document, SteelModelSyncState> _states = new();

		public static SteelModelSyncState Instance(Document doc)
		{
			return _states.GetOrCreateValue(doc);
		}

		public bool DuringCopy { get; set; }
		public bool DuringPaste { get; set; }
	}
}
