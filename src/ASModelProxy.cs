using System;
using System.Collections.Generic;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ExternalDb;

namespace Autodesk.SteelConnectionsDB
{
	/// <summary>
	/// Creates and updates engine objects of the current database from saved data; the database's
	/// uid dictionary is marked dirty when anything changed.
	/// </summary>
	internal class ASModelProxy : IDisposable
	{
		readonly UidDictionary _uidDictionary;
		bool _changed;

		public ASModelProxy(UidDictionary uidDictionary)
		{
			_uidDictionary = uidDictionary;
		}

		/// <summary>Creates each object with the descriptor's uid and data.</summary>
		public void AddNewObjects(IEnumerable<FilerObjectSaveDescriptor> data)
		{
			foreach (FilerObjectSaveDescriptor saver in data)
			{
				FilerObject obj = FilerObject.Create(saver.ClassName);
				SCAssert.Assert(obj is not null, "Unknown object class " + saver.ClassName);
				if (obj is null)
					continue;
				obj.LoadData(saver.Data);
				obj.WriteToDb(saver.Id);
				_changed = true;
			}
		}

		/// <summary>Gives each existing object, found by uid, the descriptor's data.</summary>
		public void UpdateObjects(IEnumerable<FilerObjectSaveDescriptor> data)
		{
			foreach (FilerObjectSaveDescriptor saver in data)
			{
				FilerObject obj = FilerObject.GetFilerObjectByHandle(_uidDictionary.GetHandle(saver.Id));
				SCAssert.Assert(obj is not null, "Cannot find the object to update");
				if (obj is null)
					continue;
				obj.LoadData(saver.Data);
				_changed = true;
			}
		}

		public void Dispose()
		{
			if (_changed)
				_uidDictionary.SetDirty();
		}
	}
}
