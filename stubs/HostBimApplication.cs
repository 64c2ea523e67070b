// Stand-in for the host BIM application's API (documents, elements, materials, units and the
// steel element data it keeps for the steel-connection layer). The application itself cannot be
// had here: this keeps its model in memory so the project's code can run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Steel;

namespace Autodesk.Revit.DB
{
	public class ElementId : IEquatable<ElementId>
	{
		public ElementId(long value) { Value = value; }
		public long Value { get; }
		public static ElementId InvalidElementId { get; } = new ElementId(-1);
		public bool Equals(ElementId other) => other is not null && other.Value == Value;
		public override bool Equals(object obj) => Equals(obj as ElementId);
		public override int GetHashCode() => Value.GetHashCode();
		public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(ElementId a, ElementId b) => !(a == b);
		public override string ToString() => Value.ToString();
	}

	/// <summary>A host document: its elements by id, and the material keys of its steel data.</summary>
	public class Document
	{
		readonly Dictionary<ElementId, Element> _elements = new();
		long _lastId;
		internal readonly Dictionary<ElementId, string> _materialKeys = new();

		public ElementId AddElement(Element elem)
		{
			elem.Id = new ElementId(++_lastId);
			_elements[elem.Id] = elem;
			return elem.Id;
		}

		public Element GetElement(ElementId id) => id is not null && _elements.TryGetValue(id, out Element elem) ? elem : null;
		public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
		internal IEnumerable<Element> Elements => _elements.Values;
	}

	public class FilteredElementCollector : IEnumerable<Element>
	{
		readonly Document _doc;
		public FilteredElementCollector(Document doc) { _doc = doc; }
		public IEnumerator<Element> GetEnumerator() => _doc.Elements.ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class Element
	{
		internal SteelElementProperties _steelProperties;
		public ElementId Id { get; internal set; }
		public string UniqueId { get; } = Guid.NewGuid().ToString();

		/// <summary>The id of the engine object that this element's steel data names, null when none.</summary>
		public ExtObjectId GetExtObjectId(Document doc)
		{
			Guid uid = _steelProperties?.UniqueID ?? Guid.Empty;
			return uid == Guid.Empty ? null : new ExtObjectId(uid);
		}
	}

	public class ExtObjectId
	{
		internal ExtObjectId(Guid uid) { Uid = uid; }
		public Guid Uid { get; }
	}

	public class Material : Element
	{
		public string Name { get; set; }
		public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;
	}

	public class PropertySetElement : Element
	{
		readonly StructuralAsset _asset;
		public PropertySetElement(StructuralAsset asset) { _asset = asset; }
		public StructuralAsset GetStructuralAsset() => _asset;
	}

	public enum StructuralAssetClass { Metal, Concrete, Wood }

	public class StructuralAsset
	{
		public StructuralAssetClass StructuralAssetClass { get; set; }
		public double MinimumTensileStrength { get; set; }
		public double MinimumYieldStress { get; set; }
		public XYZ YoungModulus { get; set; } = new XYZ(0, 0, 0);
		public double Density { get; set; }
	}

	public class XYZ
	{
		public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
		public double X { get; }
		public double Y { get; }
		public double Z { get; }
	}

	/// <summary>A unit: the factor from the host's internal unit (feet, kilograms, seconds) to it.</summary>
	public class ForgeTypeId
	{
		internal ForgeTypeId(double factorFromInternal) { _factorFromInternal = factorFromInternal; }
		internal readonly double _factorFromInternal;
	}

	public static class UnitTypeId
	{
		const double MetresPerFoot = 0.3048;
		// kg/(ft s2) to Pa is 1/0.3048; to N/mm2 a further 1e-6.
		public static ForgeTypeId NewtonsPerSquareMillimeter { get; } = new ForgeTypeId(1.0 / MetresPerFoot * 1e-6);
		// kg/ft3 to kg/m3.
		public static ForgeTypeId KilogramsPerCubicMeter { get; } = new ForgeTypeId(1.0 / (MetresPerFoot * MetresPerFoot * MetresPerFoot));
	}

	public static class UnitUtils
	{
		public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * unit._factorFromInternal;
		public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / unit._factorFromInternal;
	}
}

namespace Autodesk.Revit.DB.Steel
{
	public enum GeomObjectType { Beam }

	/// <summary>
	/// The steel data of a host element: the uid of its engine object and the uids of the engine
	/// objects it refers to; the static members keep the document's material keys.
	/// </summary>
	public class SteelElementProperties
	{
		public Guid UniqueID { get; set; }
		public List<Guid> ExternalUniqueIds { get; } = new();

		public static SteelElementProperties AddSteelElementProperties(Element elem)
		{
			elem._steelProperties = new SteelElementProperties();
			return elem._steelProperties;
		}

		public static SteelElementProperties GetSteelElementProperties(Element elem) => elem?._steelProperties;

		public void UpdateExternalUniqueIdsAfterPaste(IDictionary<Guid, Guid> map)
		{
			for (int i = 0; i < ExternalUniqueIds.Count; i++)
				if (map.TryGetValue(ExternalUniqueIds[i], out Guid pasted))
					ExternalUniqueIds[i] = pasted;
		}

		public static IList<ElementId> GetAllRevitMaterialsIds(Document doc) => doc.Elements.OfType<Material>().Select(m => m.Id).ToList();

		public static void RegisterMaterial(Document doc, ElementId materialId, string key) => doc._materialKeys[materialId] = key;

		public static ElementId GetRevitMaterialId(Document doc, string key) =>
			doc._materialKeys.Where(p => p.Value == key).Select(p => p.Key).FirstOrDefault() ?? ElementId.InvalidElementId;

		public static string GetExternalMaterial(Document doc, ElementId materialId) =>
			doc._materialKeys.TryGetValue(materialId, out string key) ? key : string.Empty;
	}
}
