/*
 * Plain data holder for a custom connection: beams with their ends, driven objects and removed
 * objects, all as Advance Steel ids.
 */
using System.Collections.Generic;
using AsDocMgd = Autodesk.AdvanceSteel.CADAccess;
using AsModMgd = Autodesk.AdvanceSteel.Modelling;
using static Autodesk.AdvanceSteel.Modelling.Beam;
using AsdkObjId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;
using ObjId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace Autodesk.SteelConnectionsDB
{
	/// <summary>
	/// Encapsulates the data needed by a custom connection
	/// </summary>
	internal class CustomConnectionInput
	{
		public List<AsdkObjId> _beams = new();
		/// <summary>
		/// Beam ids and their end values sit in two separate lists, and no matching length is
		/// enforced here.
		/// </summary>
		public List<eEnd> _beamEnds = new();

		public List<AsdkObjId> _drivens = new();
		public List<AsdkObjId> _removedObjs = new();
	}
}
