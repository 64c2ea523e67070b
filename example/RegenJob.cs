/*
 * Adds a weld pattern, and a folded plate with its fold relation, to A. Then, for a series of
 * objects and reasons, it runs one RegenClosureVisitor visit each and prints what was queued and
 * what RegenInfo recorded. Each Visit makes a fresh queue, and a fresh RegenInfo unless one is
 * passed in, so every case starts empty. No object is actually erased; each case only visits the
 * object with the given reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.SteelConnectionsDB.Worksharing;
using AsConnection = Autodesk.AdvanceSteel.Connection.Connection;
using Reason = Autodesk.SteelConnectionsDB.Worksharing.RegenInfo.eRegenReason;

namespace Example
{
	/// <summary>What regenerates when an engine object changes, as the engine's regeneration asks for each changed object.</summary>
	internal static class RegenJob
	{
		/// <summary>Gives A a weld pattern between the end plate and the rafter, and a folded plate with a fold relation.</summary>
		public static (WeldPattern welds, FoldedPlate folded, PlateFoldRelation fold) AddWeldAndFoldedPlate(HostModel a)
		{
			// The welds name the joint as driver and connect the end plate to the rafter. A
			// connection takes the welds as its means, and the fold relation names the folded
			// plate as its parent.
			WeldPattern welds = HostModel.Add(a.Doc, new WeldPattern { DriverUid = a.Joint.GetUniqueId(), ConnectedObjects = { a.EndPlate.GetUniqueId(), a.Rafter.GetUniqueId() } });
			HostModel.Add(a.Doc, new AsConnection { Means = { welds.GetUniqueId() } });
			FoldedPlate folded = HostModel.Add(a.Doc, new FoldedPlate { Material = a.Metal.UniqueId });
			PlateFoldRelation fold = HostModel.Add(a.Doc, new PlateFoldRelation { ParentUid = folded.GetUniqueId() });
			return (welds, folded, fold);
		}

		/// <summary>One visit of a changed object: what it queued, and the regeneration info it filled.</summary>
		public static (Dictionary<Guid, Reason> queued, RegenInfo info) Visit(HostModel a, FilerObject obj, Reason reason, HashSet<Guid> supportItems = null, RegenInfo info = null)
		{
			info ??= new RegenInfo();
			Dictionary<Guid, Reason> queued = new();
			// The visitor receives A's attachments, the reason, and the info and queue it fills;
			// supportItems may be null.
			obj.Accept(new RegenClosureVisitor(a.Att, reason, info, queued, supportItems));
			return (queued, info);
		}

		public static void Run(HostModel a)
		{
			Console.WriteLine("== Regeneration closure ==");
			(WeldPattern welds, FoldedPlate folded, PlateFoldRelation fold) = AddWeldAndFoldedPlate(a);
			Print(a, "column erased", a.Column, Reason.kErased);
			Print(a, "rafter erased", a.Rafter, Reason.kErased);
			Print(a, "end plate erased", a.EndPlate, Reason.kErased);
			Print(a, "joint hard change", a.Joint, Reason.kHardChange);
			Print(a, "joint erased", a.Joint, Reason.kErased);
			Print(a, "bolts hard change", a.Bolts, Reason.kHardChange);
			// The same weld notify runs once with an empty support set and once with none, so the
			// two outputs can be compared.
			Print(a, "welds notify, with a support set", welds, Reason.kNotify, new HashSet<Guid>());
			Print(a, "welds notify, without a support set", welds, Reason.kNotify);
			Print(a, "folded plate hard change", folded, Reason.kHardChange);
			Print(a, "fold relation notify", fold, Reason.kNotify);
			Print(a, "end plate hole erased", a.PlateHole, Reason.kErased);
		}

		static void Print(HostModel a, string title, FilerObject obj, Reason reason, HashSet<Guid> supportItems = null)
		{
			(Dictionary<Guid, Reason> queued, RegenInfo info) = Visit(a, obj, reason, supportItems);
			Console.WriteLine($"  {title}: regenInfo._reason {info._reason}");
			foreach (KeyValuePair<Guid, Reason> item in queued)
				Console.WriteLine($"    queued {HostModel.Describe(a.Doc, item.Key)}: {item.Value}");
			Console.WriteLine($"    children recorded: {string.Join(", ", info.Children.Select(c => $"{c.Key} {c.Value}"))}");
		}
	}
}
