using System;
using System.Collections.Generic;

namespace Autodesk.SteelConnectionsDB.Worksharing
{
	/// <summary>Why an engine object regenerates, and what its regeneration reaches.</summary>
	internal class RegenInfo
	{
		[Flags]
		public enum eRegenReason
		{
			kUnset = 0,
			kErased = 1,
			kHardChange = 2,
			kHardFeatureChanged = 4,
			kWeakFeatureChanged = 8,
			kNotify = 16,
			kSupport = 32,
			kAll = kErased | kHardChange | kHardFeatureChanged | kWeakFeatureChanged | kNotify | kSupport,
		}

		public eRegenReason _reason = eRegenReason.kUnset;

		/// <summary>Each child reached, with every reason it was reached for.</summary>
		public Dictionary<Guid, eRegenReason> Children { get; } = new();

		public void AddChild(Guid uid, eRegenReason reason)
		{
			Children.TryGetValue(uid, out eRegenReason recorded);
			Children[uid] = recorded | reason;
		}
	}
}
