/*
 * Filters a pattern's connected uids down to those the link can resolve to a handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Modelling;

namespace Autodesk.SteelConnectionsDB.Worksharing
{
	internal static class HelperMethods
	{
		/// <summary>The objects of the model that a bolt or weld pattern connects.</summary>
		public static IEnumerable<Guid> GetConnectedObjects(RvtExtLink rel, AtomicElement pattern)
		{
			// A pattern that is neither type gives an empty list rather than null.
			List<Guid> connected = (pattern as ScrewBoltPattern)?.ConnectedObjects ?? (pattern as WeldPattern)?.ConnectedObjects ?? new List<Guid>();
			// GetExtHandle returns empty for Guid.Empty, so an empty uid is always dropped.
			return connected.Where(uid => !string.IsNullOrEmpty(rel.GetExtHandle(uid))).ToList();
		}
	}
}
