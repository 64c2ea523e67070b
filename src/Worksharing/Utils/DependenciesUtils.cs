using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Modelling;
using AsConnection = Autodesk.AdvanceSteel.Connection.Connection;

namespace Autodesk.SteelConnectionsDB.Worksharing.Utils
{
	/// <summary>
	/// The relations between engine objects, read from the objects that refer to each one, so the
	/// document's attachments are not needed to find them. All answer uids.
	/// </summary>
	internal static class DependenciesUtils
	{
		/// <summary>The objects that name <paramref name="pco"/> as their driving object.</summary>
		public static IEnumerable<Guid> GetAllDriven(PassiveConstructionObject pco, SteelAttDocument att)
		{
			return pco.GetReferencingObjects().OfType<ConstructionElement>()
				.Where(ce => ce.DriverUid == pco.GetUniqueId()).Select(ce => ce.GetUniqueId()).ToList();
		}

		/// <summary>A joint's input members.</summary>
		public static IEnumerable<Guid> GetAllDrivers(PassiveConstructionObject pco, SteelAttDocument att)
		{
			return (pco as AutoConstructionObject)?.InputMembers.ToList() ?? new List<Guid>();
		}

		/// <summary>The joints that take obj as an input; with onlyActive, those whose first, active, input it is.</summary>
		public static IEnumerable<Guid> GetDrivenJoints(FilerObject obj, bool onlyActive)
		{
			Guid uid = obj.GetUniqueId();
			return obj.GetReferencingObjects().OfType<AutoConstructionObject>()
				.Where(joint => onlyActive ? joint.InputMembers.FirstOrDefault() == uid : joint.InputMembers.Contains(uid))
				.Select(joint => joint.GetUniqueId()).ToList();
		}

		public static IEnumerable<Guid> GetFeatures(FilerObject obj, SteelAttDocument att)
		{
			return obj.GetReferencingObjects().OfType<FeatureObject>()
				.Where(feature => feature.OwnerUid == obj.GetUniqueId()).Select(feature => feature.GetUniqueId()).ToList();
		}

		/// <summary>The bolt patterns that connect obj.</summary>
		public static IEnumerable<Guid> GetDrivenBolts(FilerObject obj)
		{
			return obj.GetReferencingObjects().OfType<ScrewBoltPattern>()
				.Where(bolts => bolts.ConnectedObjects.Contains(obj.GetUniqueId())).Select(bolts => bolts.GetUniqueId()).ToList();
		}

		/// <summary>The weld patterns that connect obj.</summary>
		public static IEnumerable<Guid> GetDrivenWelds(FilerObject obj)
		{
			return obj.GetReferencingObjects().OfType<WeldPattern>()
				.Where(welds => welds.ConnectedObjects.Contains(obj.GetUniqueId())).Select(welds => welds.GetUniqueId()).ToList();
		}

		/// <summary>The holes that the pattern's connection drives, through its connection construction objects.</summary>
		public static IEnumerable<Guid> GetBoltHoles(AtomicElement pattern, SteelAttDocument att)
		{
			AsConnection conn = pattern.GetConnection();
			if (conn is null)
				return new List<Guid>();
			return Enumerable.Range(0, conn.NumberOfDrivenConObj).Select(conn.GetDrivenConObj)
				.Where(pco => pco is not null).SelectMany(pco => GetAllDriven(pco, att)).ToList();
		}
	}
}
