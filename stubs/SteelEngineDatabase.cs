// Stand-in for the steel modelling engine's document and database API: the one engine document of
// the process, the databases open in it, engine objects with their uids and handles, and how they
// are saved, found and erased.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Autodesk.AdvanceSteel.Modelling;
using AcadDatabase = Autodesk.AutoCAD.DatabaseServices.Database;
using AcadHostServices = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices;
using AcadObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace Autodesk.AdvanceSteel.DocumentManagement
{
	/// <summary>The process-wide engine document; disposing a reference to it releases nothing.</summary>
	public class Document : IDisposable
	{
		internal static readonly Document s_current = new();

		public List<OpenDatabase> Databases { get; } = new();

		/// <summary>The open database over the working database; setting it makes it the working one.</summary>
		public OpenDatabase CurrentDatabase
		{
			get => Databases.FirstOrDefault(d => d.CADDatabase.Internal == AcadHostServices.WorkingDatabase);
			set => AcadHostServices.WorkingDatabase = value?.CADDatabase.Internal;
		}

		public CADLink.Database.Database CurrentCADDatabase => CurrentDatabase?.CADDatabase;

		public void Dispose() { }
	}

	public static class DocumentManager
	{
		public static Document GetCurrentDocument() => Document.s_current;

		/// <summary>The working database, opened in the engine document when it is not yet open.</summary>
		public static CADLink.Database.Database GetCurrentDatabase()
		{
			if (AcadHostServices.WorkingDatabase is null)
				return null;
			OpenDatabase open = Document.s_current.CurrentDatabase;
			if (open is null)
			{
				open = new OpenDatabase(AcadHostServices.WorkingDatabase);
				Document.s_current.Databases.Add(open);
			}
			return open.CADDatabase;
		}

		public static void DestroyDatabase(CADLink.Database.Database db) =>
			Document.s_current.Databases.RemoveAll(d => d.CADDatabase.Internal == db.Internal);
	}

	public class OpenDatabase
	{
		internal OpenDatabase(AcadDatabase db) { CADDatabase = new CADLink.Database.Database(db); }

		public CADLink.Database.Database CADDatabase { get; }

		public event EventHandler<IdMappingEventArgs> ObjectsInserted;

		internal void RaiseObjectsInserted(IdMappingEventArgs args) => ObjectsInserted?.Invoke(this, args);

		public ExternalDb.UidDictionary getUidDictionary() => CADDatabase.Internal._uidDictionary;
	}

	public class IdMappingEventArgs : EventArgs
	{
		internal IdMappingEventArgs(Dictionary<Guid, Guid> uidMapping) { UidMapping = uidMapping; }
		public Dictionary<Guid, Guid> UidMapping { get; }
	}

	/// <summary>Makes one database the working one until disposed, then restores the one before.</summary>
	public class DocumentAccess : IDisposable
	{
		readonly AcadDatabase _previous = AcadHostServices.WorkingDatabase;

		public DocumentAccess(OpenDatabase db) { AcadHostServices.WorkingDatabase = db.CADDatabase.Internal; }

		// The stand-in's databases take every write at once: there is nothing held back to commit.
		public void Commit() { }

		public void Dispose() { AcadHostServices.WorkingDatabase = _previous; }
	}
}

namespace Autodesk.AdvanceSteel.CADLink.Database
{
	public class Database
	{
		internal Database(AcadDatabase db) { Internal = db; }

		public AcadDatabase Internal { get; }

		public void CloseInput(bool closeAll) { Internal._inputClosed = true; }
	}

	public struct ObjectId
	{
		internal readonly long _oldId;
		internal ObjectId(long oldId) { _oldId = oldId; }
		public bool IsNull() => _oldId == 0;
		public long AsOldId() => _oldId;
	}
}

namespace Autodesk.AdvanceSteel.ExternalDb
{
	/// <summary>A database's map from engine object uid to handle.</summary>
	public class UidDictionary
	{
		internal readonly Dictionary<Guid, string> _handles = new();

		public string GetHandle(Guid uid) => _handles.TryGetValue(uid, out string handle) ? handle : string.Empty;

		public IEnumerable<Guid> Uids => _handles.Keys.ToList();

		// The stand-in's dictionary is never written to a file, so there is nothing to mark for saving.
		public void SetDirty() { }
	}
}

namespace Autodesk.AdvanceSteel.CADAccess
{
	public static class DatabaseManager
	{
		public static CADLink.Database.ObjectId GetReprId(FilerObject obj) =>
			new(obj._db is null ? 0 : AcadObjectId.OldIdOf(obj._handle));
	}

	/// <summary>
	/// An engine object. Its saved data is its public fields; references to other engine objects
	/// are uids (Guid or List&lt;Guid&gt; fields), resolved in the database that holds the object.
	/// </summary>
	public abstract class FilerObject
	{
		static readonly JsonSerializerOptions s_dataOptions = new()
		{
			IncludeFields = true,
			TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { KeepFieldsOnly } },
		};

		internal AcadDatabase _db;
		internal Guid _uid;
		internal string _handle;

		public string Handle => _handle;

		public Guid GetUniqueId() => _uid;

		public bool SkipEraseEnvironment { get; set; }

		public static FilerObject GetFilerObjectByHandle(string handle) => AcadHostServices.WorkingDatabase?.GetObject(handle);

		/// <summary>A new, unstored object of the given class (its full name), null when there is none.</summary>
		public static FilerObject Create(string className)
		{
			Type type = typeof(FilerObject).Assembly.GetType(className);
			return type is not null && type.IsSubclassOf(typeof(FilerObject)) && !type.IsAbstract ? (FilerObject)Activator.CreateInstance(type) : null;
		}

		/// <summary>Adds the object to the working database under the given uid, or a new one.</summary>
		public void WriteToDb(Guid uid = default) => AcadHostServices.WorkingDatabase.Add(this, uid == Guid.Empty ? Guid.NewGuid() : uid);

		public void DelFromDb() => _db?.Remove(this);

		public byte[] SaveData() => JsonSerializer.SerializeToUtf8Bytes(this, GetType(), s_dataOptions);

		public void LoadData(byte[] data)
		{
			object loaded = JsonSerializer.Deserialize(data, GetType(), s_dataOptions);
			foreach (FieldInfo field in DataFields)
				field.SetValue(this, field.GetValue(loaded));
		}

		/// <summary>Points every reference to a uid of the map at its mapped uid.</summary>
		public void ReplaceReferences(IDictionary<Guid, Guid> map)
		{
			foreach (FieldInfo field in DataFields)
			{
				if (field.GetValue(this) is Guid uid && map.TryGetValue(uid, out Guid mapped))
					field.SetValue(this, mapped);
				else if (field.GetValue(this) is List<Guid> uids)
					for (int i = 0; i < uids.Count; i++)
						if (map.TryGetValue(uids[i], out mapped))
							uids[i] = mapped;
			}
		}

		/// <summary>The objects of this object's database that refer to it.</summary>
		public IEnumerable<FilerObject> GetReferencingObjects() =>
			_db is null ? Enumerable.Empty<FilerObject>() : _db._objects.Values.Where(o => o != this && o.References().Contains(_uid)).ToList();

		public virtual void Accept(VisitorBase visitor) { }

		internal FilerObject Resolve(Guid uid) => _db?.GetObject(uid);

		internal FilerObject Clone()
		{
			FilerObject copy = Create(GetType().FullName);
			copy.LoadData(SaveData());
			return copy;
		}

		IEnumerable<FieldInfo> DataFields => GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);

		IEnumerable<Guid> References() => DataFields.Select(f => f.GetValue(this)).SelectMany(v => v as List<Guid> ?? (v is Guid uid ? new List<Guid> { uid } : new List<Guid>()));

		static void KeepFieldsOnly(JsonTypeInfo info)
		{
			if (info.Kind != JsonTypeInfoKind.Object)
				return;
			foreach (JsonPropertyInfo property in info.Properties.Where(p => p.AttributeProvider is not FieldInfo).ToList())
				info.Properties.Remove(property);
		}
	}
}
