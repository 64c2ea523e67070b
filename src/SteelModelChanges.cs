using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.SteelConnectionsDB
{
	/// <summary>The model changes of one undo step, each set keyed by handle with the object's uid.</summary>
	internal class SteelModelChanges
	{
		public Dictionary<string, Guid> ChangedItems { get; } = new();
		public Dictionary<string, Guid> NewItems { get; } = new();
		public Dictionary<string, Guid> ErasedItems { get; } = new();

		/// <summary>
		/// Makes the sets agree: an object both new and erased is left out of every set; one new and
		/// changed stays new; one changed and erased stays erased.
		/// </summary>
		public void Normalize()
		{
			foreach (string handle in NewItems.Keys.Where(ErasedItems.ContainsKey).ToList())
			{
				NewItems.Remove(handle);
				ErasedItems.Remove(handle);
				ChangedItems.Remove(handle);
			}
			foreach (string handle in ChangedItems.Keys.Where(h => NewItems.ContainsKey(h) || ErasedItems.ContainsKey(h)).ToList())
				ChangedItems.Remove(handle);
		}
	}
}
