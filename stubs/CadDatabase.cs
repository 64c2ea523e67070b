// Stand-in for the CAD database layer under the steel engine: databases that store the engine
// objects by handle, the working database, and the wblock/insert copy between databases.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.ExternalDb;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
	public class Database : IDisposable
	{
		static long s_lastHandle;
		internal readonly Dictionary<string, FilerObject> _objects = new();
		internal readonly UidDictionary _uidDictionary = new();
		internal bool _inputClosed;

		internal void Add(FilerObject obj, Guid uid)
		{
			if (_inputClosed)
				throw new InvalidOperationException("The database input is closed");
			obj._db = this;
			obj._uid = uid;
			obj._handle = (++s_lastHandle).ToString("X");
			_objects[obj._handle] = obj;
			_uidDictionary._handles[uid] = obj._handle;
		}

		internal void Remove(FilerObject obj)
		{
			_objects.Remove(obj._handle);
			_uidDictionary._handles.Remove(obj._uid);
			obj._db = null;
		}

		internal FilerObject GetObject(string handle) => handle is not null && _objects.TryGetValue(handle, out FilerObject obj) ? obj : null;

		internal FilerObject GetObject(Guid uid) => GetObject(_uidDictionary.GetHandle(uid));

		/// <summary>A new database holding copies of the given objects, their uids kept. The stand-in keeps no geometry to move by the base point.</summary>
		public Database Wblock(ObjectIdCollection ids, Point3d basePoint)
		{
			Database result = new();
			foreach (ObjectId id in ids)
			{
				FilerObject obj = GetObject(id._handle);
				if (obj is not null && result.GetObject(obj._uid) is null)
					result.Add(obj.Clone(), obj._uid);
			}
			return result;
		}

		/// <summary>
		/// Copies every object of <paramref name="from"/> in: a uid is kept where it is free here and
		/// replaced where it is taken, references between the copies follow, and the open database
		/// over this one is told the mapping. The stand-in keeps no geometry to transform, and the
		/// source database is left as it was.
		/// </summary>
		public void Insert(Matrix3d transform, Database from, bool preserveSourceDatabase)
		{
			Dictionary<Guid, Guid> mapping = new();
			foreach (FilerObject obj in from._objects.Values)
				mapping[obj._uid] = GetObject(obj._uid) is null ? obj._uid : Guid.NewGuid();
			foreach (FilerObject obj in from._objects.Values.ToList())
			{
				FilerObject copy = obj.Clone();
				copy.ReplaceReferences(mapping);
				Add(copy, mapping[obj._uid]);
			}
			DocumentManager.GetCurrentDocument().Databases.FirstOrDefault(d => d.CADDatabase.Internal == this)?.RaiseObjectsInserted(new IdMappingEventArgs(mapping));
		}

		public void Dispose()
		{
			_objects.Clear();
			_uidDictionary._handles.Clear();
		}
	}

	public static class HostApplicationServices
	{
		public static Database WorkingDatabase { get; set; }
	}

	public struct ObjectId
	{
		internal readonly string _handle;
		public ObjectId(long oldId) { _handle = oldId.ToString("X"); }
		internal static long OldIdOf(string handle) => long.Parse(handle, NumberStyles.HexNumber);
	}

	public class ObjectIdCollection : Collection<ObjectId> { }
}

namespace Autodesk.AutoCAD.Geometry
{
	public struct Matrix3d
	{
		public static Matrix3d Identity => new();
	}

	public struct Point3d
	{
		public static Point3d Origin => new();
	}
}
