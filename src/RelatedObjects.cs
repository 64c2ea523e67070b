using System;
using System.Collections.Generic;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.SteelConnectionsDB.Worksharing.Utils;
using AsConnection = Autodesk.AdvanceSteel.Connection.Connection;

namespace Autodesk.SteelConnectionsDB
{
	internal static class RelatedObjects
	{
		/// <summary>
		/// The objects of the current engine database that travel with the given ones: the joints
		/// that take them as an input, with each joint's driven objects, parameter set and rule;
		/// their features; the bolt and weld patterns that connect them, with each pattern's
		/// connection, connection construction object and holes; and the same for each object so
		/// found. A joint's other input members are not among them, nor are the given objects.
		/// </summary>
		public static List<FilerObject> GetRelatedObjects(this List<FilerObject> objects)
		{
			SteelAttDocument att = SteelModelManager.Instance.GetAttachments(DocumentManager.GetCurrentDocument().CurrentCADDatabase);
			List<FilerObject> related = new();
			if (att is null)
				return related;

			HashSet<Guid> seen = new();
			Queue<FilerObject> pending = new();
			foreach (FilerObject obj in objects)
			{
				seen.Add(obj.GetUniqueId());
				pending.Enqueue(obj);
			}

			void Add(Guid uid)
			{
				FilerObject obj = FilerObject.GetFilerObjectByHandle(att.RevitLink.GetExtHandle(uid));
				if (obj is not null && seen.Add(uid))
				{
					related.Add(obj);
					pending.Enqueue(obj);
				}
			}

			while (pending.Count > 0)
			{
				FilerObject obj = pending.Dequeue();
				List<Guid> found = new();
				found.AddRange(DependenciesUtils.GetDrivenJoints(obj, false));
				found.AddRange(DependenciesUtils.GetFeatures(obj, att));
				found.AddRange(DependenciesUtils.GetDrivenBolts(obj));
				found.AddRange(DependenciesUtils.GetDrivenWelds(obj));
				if (obj is PassiveConstructionObject pco)
				{
					found.Add(pco.ParameterSetUid);
					found.Add(pco.RuleUid);
					found.AddRange(DependenciesUtils.GetAllDriven(pco, att));
				}
				if (obj is AtomicElement ae && ae.GetConnection() is AsConnection conn)
				{
					found.Add(conn.GetUniqueId());
					found.AddRange(conn.DrivenConObjs);
				}
				found.ForEach(Add);
			}
			return related;
		}
	}
}
