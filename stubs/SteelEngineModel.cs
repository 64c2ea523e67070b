// Stand-in for the steel modelling engine's object model: joints and their parts, beams, plates,
// bolt and weld patterns, features, profiles, geometry and the visitor over them. Objects keep
// their data in public fields and refer to each other by uid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Profiles;
using AsConnection = Autodesk.AdvanceSteel.Connection.Connection;

namespace Autodesk.AdvanceSteel.ConstructionTypes
{
	public abstract class ConstructionElement : FilerObject
	{
		public Guid DriverUid;
		public PassiveConstructionObject DrivingPassiveConstructionObject => Resolve(DriverUid) as PassiveConstructionObject;
	}

	public abstract class AtomicElement : ConstructionElement
	{
		public string Material = string.Empty;

		/// <summary>The connection whose means this element is, null when none.</summary>
		public AsConnection GetConnection() => GetReferencingObjects().OfType<AsConnection>().FirstOrDefault(c => c.Means.Contains(GetUniqueId()));

		public override void Accept(Modelling.VisitorBase visitor) => visitor.visit_AtomicElement(this);
	}

	public abstract class PassiveConstructionObject : ConstructionElement
	{
		public Guid ParameterSetUid;
		public Guid RuleUid;
		public RuleParameterSet ParameterSet => Resolve(ParameterSetUid) as RuleParameterSet;
		public ConstructionRule Rule => Resolve(RuleUid) as ConstructionRule;
	}

	/// <summary>A joint: its input members, the first one the active one.</summary>
	public class AutoConstructionObject : PassiveConstructionObject
	{
		public List<Guid> InputMembers = new();
		public override void Accept(Modelling.VisitorBase visitor) => visitor.visit_AutoConstructionObject(this);
	}

	public class ConnectionConstructionObject : PassiveConstructionObject
	{
		public AsConnection GetConnection() => GetReferencingObjects().OfType<AsConnection>().FirstOrDefault(c => c.DrivenConObjs.Contains(GetUniqueId()));
	}

	public class ExternalConElement : ConstructionElement
	{
		public override void Accept(Modelling.VisitorBase visitor) => visitor.visit_ExternalConElement(this);
	}

	public class FeatureObject : ConstructionElement
	{
		public Guid OwnerUid;
		public FilerObject GetOwner() => Resolve(OwnerUid);
		public override void Accept(Modelling.VisitorBase visitor) => visitor.visit_FeatureObject(this);
	}

	public class RuleParameterSet : FilerObject { }

	public class ConstructionRule : FilerObject { }
}

namespace Autodesk.AdvanceSteel.Connection
{
	/// <summary>A connection: its means (a bolt or weld pattern) and the objects it drives.</summary>
	public class Connection : FilerObject
	{
		public List<Guid> Means = new();
		public List<Guid> DrivenConObjs = new();
		public int NumberOfDrivenConObj => DrivenConObjs.Count;
		public PassiveConstructionObject GetDrivenConObj(int index) => Resolve(DrivenConObjs[index]) as PassiveConstructionObject;
		public int getNumberOfMeans() => Means.Count;
		public AtomicElement getMeans(int index) => Resolve(Means[index]) as AtomicElement;
	}

	public class ConnectionHoleFeature : FeatureObject
	{
		public override void Accept(Modelling.VisitorBase visitor) => visitor.visit_ConnectionHoleFeature(this);
	}
}

namespace Autodesk.AdvanceSteel.Modelling
{
	/// <summary>A visit of a subclass falls back to the visit of its base class.</summary>
	public class VisitorBase
	{
		public virtual void visit_AtomicElement(AtomicElement obj) { }
		public virtual void visit_AutoConstructionObject(AutoConstructionObject obj) { }
		public virtual void visit_ExternalConElement(ExternalConElement obj) { }
		public virtual void visit_FeatureObject(FeatureObject obj) { }
		public virtual void visit_ConnectionHoleFeature(Connection.ConnectionHoleFeature obj) => visit_FeatureObject(obj);
		public virtual void visit_Beam(Beam obj) => visit_AtomicElement(obj);
		public virtual void visit_Plate(Plate obj) => visit_AtomicElement(obj);
		public virtual void visit_FoldedPlate(FoldedPlate obj) => visit_Plate(obj);
		public virtual void visit_PlateFoldRelation(PlateFoldRelation obj) { }
		public virtual void visit_UserDefinedPoint(UserDefinedPoint obj) { }
		public virtual void visit_ScrewBoltPattern(ScrewBoltPattern obj) => visit_AtomicElement(obj);
		public virtual void visit_WeldPattern(WeldPattern obj) => visit_AtomicElement(obj);
		public virtual void visit_Connector(Connector obj) => visit_AtomicElement(obj);
	}

	public class Beam : AtomicElement
	{
		public enum eEnd { kStart, kEnd }

		public string ProfileName = string.Empty;
		public string Role = string.Empty;
		public bool IsCrossSectionMirrored;
		public int RefAxis;
		public Point3d StartPoint;
		public Point3d EndPoint;
		public Vector2d Offsets;
		public Matrix3d PhysCSStart;

		public ProfileType GetProfType() => ProfilesManager.Find(ProfileName);
		public Point3d GetPointAtStart() => StartPoint;
		public Point3d GetPointAtEnd() => EndPoint;
		public override void Accept(VisitorBase visitor) => visitor.visit_Beam(this);
	}

	public class ConcreteBeam : Beam
	{
		public double StartLengthOffset;
		public double EndLengthOffset;

		public void GetLengthOffset(out double start, out double end)
		{
			start = StartLengthOffset;
			end = EndLengthOffset;
		}
	}

	public class Plate : AtomicElement
	{
		public override void Accept(VisitorBase visitor) => visitor.visit_Plate(this);
	}

	public class FoldedPlate : Plate
	{
		public IEnumerable<PlateFoldRelation> GetAllFoldRelations() => GetReferencingObjects().OfType<PlateFoldRelation>().Where(r => r.ParentUid == GetUniqueId()).ToList();
		public override void Accept(VisitorBase visitor) => visitor.visit_FoldedPlate(this);
	}

	public class PlateFoldRelation : FilerObject
	{
		public Guid ParentUid;
		public FoldedPlate FoldedPlateParent => Resolve(ParentUid) as FoldedPlate;
		public override void Accept(VisitorBase visitor) => visitor.visit_PlateFoldRelation(this);
	}

	public class UserDefinedPoint : ConstructionElement
	{
		public override void Accept(VisitorBase visitor) => visitor.visit_UserDefinedPoint(this);
	}

	/// <summary>A bolt pattern: the means of a connection, joining the objects it connects.</summary>
	public class ScrewBoltPattern : AtomicElement
	{
		public List<Guid> ConnectedObjects = new();
		public override void Accept(VisitorBase visitor) => visitor.visit_ScrewBoltPattern(this);
	}

	public class WeldPattern : AtomicElement
	{
		public List<Guid> ConnectedObjects = new();
		public override void Accept(VisitorBase visitor) => visitor.visit_WeldPattern(this);
	}

	public class Connector : AtomicElement
	{
		/// <summary>The construction objects that refer to this connector.</summary>
		public int NumberOfDrivenConObj => GetReferencingObjects().OfType<ConstructionElement>().Count();
		public override void Accept(VisitorBase visitor) => visitor.visit_Connector(this);
	}
}

namespace Autodesk.AdvanceSteel.Profiles
{
	public class ProfileType : IDisposable
	{
		readonly string _sectionClass;
		readonly string _size;

		public ProfileType(string internalName, string runName, string sectionClass, string size, bool isDynamic)
		{
			InternalName = internalName;
			RunName = runName;
			_sectionClass = sectionClass;
			_size = size;
			IsDynamic = isDynamic;
		}

		public string InternalName { get; }
		public string RunName { get; }
		public bool IsDynamic { get; }

		public void GetSectionClass(out string size, out string sectionClass)
		{
			size = _size;
			sectionClass = _sectionClass;
		}

		public void SaveTo(Stream stream)
		{
			using BinaryWriter writer = new(stream, Encoding.UTF8, true);
			writer.Write(InternalName);
			writer.Write(RunName);
			writer.Write(_sectionClass);
			writer.Write(_size);
			writer.Write(IsDynamic);
		}

		/// <summary>Reads what SaveTo wrote; null on bad data. readBytes is what was consumed.</summary>
		public static ProfileType LoadFrom(Stream stream, out int readBytes)
		{
			long start = stream.Position;
			try
			{
				using BinaryReader reader = new(stream, Encoding.UTF8, true);
				return new ProfileType(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadBoolean());
			}
			catch (Exception ex) when (ex is EndOfStreamException || ex is IOException)
			{
				return null;
			}
			finally
			{
				readBytes = (int)(stream.Position - start);
			}
		}

		// A profile of the stand-in holds no unmanaged data.
		public void Dispose() { }
	}

	/// <summary>The engine's profile catalog; every profile a beam names is registered here.</summary>
	public static class ProfilesManager
	{
		static readonly Dictionary<string, ProfileType> s_profiles = new();

		public static void RegisterDynamic(ProfileType profile) { s_profiles[profile.InternalName] = profile; }

		internal static ProfileType Find(string internalName) => s_profiles.TryGetValue(internalName, out ProfileType profile) ? profile : null;
	}
}

namespace Autodesk.AdvanceSteel.Geometry
{
	public struct Point3d
	{
		public double x, y, z;
		public Point3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
		public override string ToString() => $"({x}, {y}, {z})";
	}

	public struct Vector3d
	{
		public double x, y, z;
		public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
		public override string ToString() => $"({x}, {y}, {z})";
	}

	public struct Vector2d
	{
		public double x, y;
		public Vector2d(double x, double y) { this.x = x; this.y = y; }
	}

	/// <summary>A coordinate system: origin and axes.</summary>
	public struct Matrix3d
	{
		public Point3d origin;
		public Vector3d xAxis, yAxis, zAxis;

		public Matrix3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
		{
			this.origin = origin;
			this.xAxis = xAxis;
			this.yAxis = yAxis;
			this.zAxis = zAxis;
		}

		public void GetCoordSystem(out Point3d origin, out Vector3d xAxis, out Vector3d yAxis, out Vector3d zAxis)
		{
			origin = this.origin;
			xAxis = this.xAxis;
			yAxis = this.yAxis;
			zAxis = this.zAxis;
		}
	}
}

namespace Autodesk.AdvanceSteel.Utility
{
	// Only imported by the project; the namespace holds nothing it calls.
	internal static class NamespaceMarker { }
}

namespace Autodesk.AdvanceSteel.Modelling.DBObjects
{
	// Only imported by the project; the namespace holds nothing it calls.
	internal static class NamespaceMarker { }
}
