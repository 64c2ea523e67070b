/*
 * Holds only sets and maps, each empty at construction and filled by callers; the class applies
 * none of them itself.
 */
using System;
using System.Collections.Generic;
using Autodesk.AdvanceSteel.Profiles;

namespace Autodesk.SteelConnectionsDB
{
	/// <summary>What takes a merged increment back to the state before the merge.</summary>
	internal class SteelModelChangesIncrementInverse
	{
		public HashSet<Guid> New2Add { get; } = new();
		public HashSet<Guid> New2Remove { get; } = new();
		public HashSet<Guid> Changed2Remove { get; } = new();
		public HashSet<Guid> Erase2Changed { get; } = new();
		public HashSet<Guid> Erase2Remove { get; } = new();
		public HashSet<string> Profiles2Remove { get; } = new();
		/// <summary>
		/// Profiles are keyed by string, while the object sets are keyed by uid.
		/// </summary>
		public Dictionary<string, ProfileType> Profiles2Restore { get; } = new();
		public HashSet<Guid> FilerData2Remove { get; } = new();
		/// <summary>
		/// Each entry keeps a whole FilerObjectSaveDescriptor, so an object's class name and saved
		/// bytes can be put back along with its uid.
		/// </summary>
		public Dictionary<Guid, FilerObjectSaveDescriptor> FilerData2Restore { get; } = new();
	}
}
