/*
 * Builds document A, which every job reads. Profiles are registered first, then materials, engine
 * objects and host elements are written in dependency order, so each object can store the uids of
 * objects already added. Engine objects go through Add, which writes each one while the document's
 * engine database is current. Host elements carry SteelElementProperties that name an engine uid
 * plus external uids. CopyElements copies host elements and materials into another document and
 * returns the old-to-new id map, and Print and Describe read engine objects back by uid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Steel;
using Autodesk.SteelConnectionsDB;
using AsConnection = Autodesk.AdvanceSteel.Connection.Connection;
using ConnectionHoleFeature = Autodesk.AdvanceSteel.Connection.ConnectionHoleFeature;
using Document = Autodesk.Revit.DB.Document;

namespace Example
{
	/// <summary>
	/// The host's part: a host document with materials and a small steel model, built through the
	/// stand-ins, and the host's own copy of elements between documents.
	/// </summary>
	internal class HostModel
	{
		/// <summary>
		/// Filled once by Build and shared by every job, so any change a job makes to these objects
		/// is seen by the jobs after it.
		/// </summary>
		public Document Doc;
		public SteelAttDocument Att;
		public Material Metal, Concrete;
		public Beam Column, Rafter;
		public Element ColumnElement, RafterElement, Wall;
		public AutoConstructionObject Joint;
		public Plate EndPlate;
		public ScrewBoltPattern Bolts;
		public AsConnection BoltConnection;
		public ConnectionConstructionObject BoltHoles;
		public ConnectionHoleFeature PlateHole, ColumnHole;

		public static readonly ProfileType Hea200 = new("HEA200", "HEA200", "HEA", "200", false);
		public static readonly ProfileType WeldedI = new("WELDED_I_400x200", "I 400x200", "Welded I", "400x200", true);

		/// <summary>Document A: two materials, two beams each linked to a host element, and a bolted joint between them.</summary>
		public static HostModel Build()
		{
			// Done first, so both profiles are registered before the beams that name them are
			// written.
			ProfilesManager.RegisterDynamic(Hea200);
			ProfilesManager.RegisterDynamic(WeldedI);

			// A gets fabrication data, so the GetAttachments call on the next line finds the
			// attachments registered for it.
			HostModel m = new() { Doc = NewDocument(true) };
			m.Att = SteelModelManager.Instance.GetAttachments(m.Doc);
			m.Metal = AddMaterial(m.Doc, "S355", StructuralAssetClass.Metal, 355, 510, 210000, 7850);
			m.Concrete = AddMaterial(m.Doc, "C30/37", StructuralAssetClass.Concrete, 30, 37, 33000, 2500);
			// Only the metal is registered, under its unique id; elsewhere the concrete is
			// referred to by its element id as text.
			SteelElementProperties.RegisterMaterial(m.Doc, m.Metal.Id, m.Metal.UniqueId);

			// Stands 3000 along Z. The first vector given to PhysCSStart is the beam's own
			// direction, here (0,0,1), and the rafter's first vector is likewise (1,0,0).
			m.Column = Add(m.Doc, new Beam
			{
				ProfileName = Hea200.InternalName, Role = "Column", Material = m.Metal.UniqueId, IsCrossSectionMirrored = true, RefAxis = 1,
				StartPoint = new Point3d(0, 0, 0), EndPoint = new Point3d(0, 0, 3000), Offsets = new Vector2d(10, 20),
				PhysCSStart = new Matrix3d(new Point3d(0, 0, 0), new Vector3d(0, 0, 1), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0)),
			});
			// Starts at the column top (0,0,3000) and runs 5000 along X.
			m.Rafter = Add(m.Doc, new Beam
			{
				ProfileName = WeldedI.InternalName, Role = "Beam", Material = m.Metal.UniqueId,
				StartPoint = new Point3d(0, 0, 3000), EndPoint = new Point3d(5000, 0, 3000),
				PhysCSStart = new Matrix3d(new Point3d(0, 0, 3000), new Vector3d(1, 0, 0), new Vector3d(0, 0, 1), new Vector3d(0, -1, 0)),
			});
			// The parameter set and rule are written before the joint, because the joint stores
			// their uids.
			RuleParameterSet parameters = Add(m.Doc, new RuleParameterSet());
			ConstructionRule rule = Add(m.Doc, new ConstructionRule());
			m.Joint = Add(m.Doc, new AutoConstructionObject
			{
				InputMembers = { m.Column.GetUniqueId(), m.Rafter.GetUniqueId() }, ParameterSetUid = parameters.GetUniqueId(), RuleUid = rule.GetUniqueId(),
			});
			// Plate and bolts both name the joint as driver, and the bolts connect the plate to
			// the column.
			m.EndPlate = Add(m.Doc, new Plate { DriverUid = m.Joint.GetUniqueId(), Material = m.Metal.UniqueId });
			m.Bolts = Add(m.Doc, new ScrewBoltPattern { DriverUid = m.Joint.GetUniqueId(), ConnectedObjects = { m.EndPlate.GetUniqueId(), m.Column.GetUniqueId() } });
			RuleParameterSet holeParameters = Add(m.Doc, new RuleParameterSet());
			// The bolts drive the hole object through BoltConnection, and one hole feature is
			// placed on the plate and one on the column.
			m.BoltHoles = Add(m.Doc, new ConnectionConstructionObject { ParameterSetUid = holeParameters.GetUniqueId() });
			m.BoltConnection = Add(m.Doc, new AsConnection { Means = { m.Bolts.GetUniqueId() }, DrivenConObjs = { m.BoltHoles.GetUniqueId() } });
			m.PlateHole = Add(m.Doc, new ConnectionHoleFeature { DriverUid = m.BoltHoles.GetUniqueId(), OwnerUid = m.EndPlate.GetUniqueId() });
			m.ColumnHole = Add(m.Doc, new ConnectionHoleFeature { DriverUid = m.BoltHoles.GetUniqueId(), OwnerUid = m.Column.GetUniqueId() });

			// Linked last, once every uid exists. Each beam's element lists the joint first and
			// then the other beam, and CopyPasteJob reads index 0 as the joint.
			m.ColumnElement = AddSteelElement(m.Doc, m.Column, m.Joint.GetUniqueId(), m.Rafter.GetUniqueId());
			m.RafterElement = AddSteelElement(m.Doc, m.Rafter, m.Joint.GetUniqueId(), m.Column.GetUniqueId());
			// Has no steel properties, so CopyElements copies it as a plain element.
			m.Wall = new Element();
			m.Doc.AddElement(m.Wall);
			return m;
		}

		public static Document NewDocument(bool withFabricationData)
		{
			Document doc = new();
			if (withFabricationData)
				FabricationDataHelper.AddFabricationData(doc);
			return doc;
		}

		/// <summary>A material whose structural asset is given in N/mm2 and kg/m3 and kept in internal units.</summary>
		public static Material AddMaterial(Document doc, string name, StructuralAssetClass assetClass, double fy, double fu, double e, double density)
		{
			// Values are converted from N/mm2 and kg/m3 to internal units, and Young's modulus
			// fills only the X component.
			StructuralAsset asset = new()
			{
				StructuralAssetClass = assetClass,
				MinimumYieldStress = UnitUtils.ConvertToInternalUnits(fy, UnitTypeId.NewtonsPerSquareMillimeter),
				MinimumTensileStrength = UnitUtils.ConvertToInternalUnits(fu, UnitTypeId.NewtonsPerSquareMillimeter),
				YoungModulus = new XYZ(UnitUtils.ConvertToInternalUnits(e, UnitTypeId.NewtonsPerSquareMillimeter), 0, 0),
				Density = UnitUtils.ConvertToInternalUnits(density, UnitTypeId.KilogramsPerCubicMeter),
			};
			// The asset is added as an element of its own first, so the material can store its id.
			Material material = new() { Name = name, StructuralAssetId = doc.AddElement(new PropertySetElement(asset)) };
			doc.AddElement(material);
			return material;
		}

		/// <summary>Writes an engine object into the document's engine database.</summary>
		public static T Add<T>(Document doc, T obj) where T : FilerObject
		{
			// Add needs a document created with fabrication data, since it writes into that
			// document's attachments' Db.
			using (new DocumentAccess(SteelModelManager.Instance.GetAttachments(doc).Db))
				obj.WriteToDb();
			return obj;
		}

		/// <summary>A host element linked to the engine object, referring to the given engine objects.</summary>
		public static Element AddSteelElement(Document doc, FilerObject obj, params Guid[] externalUids)
		{
			Element elem = new();
			// External uids are kept in the order given.
			SteelElementProperties props = SteelElementProperties.AddSteelElementProperties(elem);
			props.UniqueID = obj.GetUniqueId();
			props.ExternalUniqueIds.AddRange(externalUids);
			doc.AddElement(elem);
			return elem;
		}

		/// <summary>The host's own copy of elements into another document: the map of old to new ids.</summary>
		public static Dictionary<ElementId, ElementId> CopyElements(Document from, Document to, IEnumerable<ElementId> ids)
		{
			Dictionary<ElementId, ElementId> map = new();
			foreach (ElementId id in ids)
			{
				Element source = from.GetElement(id);
				Element copy;
				// Materials are rebuilt by name, and their asset is copied as a new target
				// element. With no asset, the copy gets InvalidElementId.
				if (source is Material material)
				{
					PropertySetElement asset = from.GetElement(material.StructuralAssetId) as PropertySetElement;
					copy = new Material { Name = material.Name, StructuralAssetId = asset is null ? ElementId.InvalidElementId : to.AddElement(new PropertySetElement(asset.GetStructuralAsset())) };
				}
				else
				{
					copy = new Element();
					// Other elements are copied as plain elements. Any steel properties are copied
					// over with the same engine uid and external uids.
					SteelElementProperties props = SteelElementProperties.GetSteelElementProperties(source);
					if (props is not null)
					{
						SteelElementProperties copied = SteelElementProperties.AddSteelElementProperties(copy);
						copied.UniqueID = props.UniqueID;
						copied.ExternalUniqueIds.AddRange(props.ExternalUniqueIds);
					}
				}
				// A duplicate id adds a second element and overwrites its earlier map entry.
				map[id] = to.AddElement(copy);
			}
			return map;
		}

		/// <summary>The engine objects of a document: kind, uid, handle, material and the linked host element.</summary>
		public static void Print(Document doc, string title)
		{
			// A uid with no host element prints without the host element part.
			SteelAttDocument att = SteelModelManager.Instance.GetAttachments(doc);
			Console.WriteLine(title);
			foreach (Guid uid in att.RevitLink.ExtUidDictionary.Uids)
			{
				FilerObject obj = SteelModelManager.Instance.GetASObject(doc, uid);
				ElementId elemId = att.RevitLink.GetRevitId(uid);
				Console.WriteLine($"  {obj.GetType().Name,-29} {uid} handle {obj.Handle,-3}"
					+ (obj is AtomicElement ae ? $" material '{ae.Material}'" : string.Empty)
					+ (elemId == ElementId.InvalidElementId ? string.Empty : $" host element {elemId}"));
			}
		}

		/// <summary>
		/// Prints "(none)" when the document's engine has no object for the uid.
		/// </summary>
		public static string Describe(Document doc, Guid uid)
		{
			FilerObject obj = SteelModelManager.Instance.GetASObject(doc, uid);
			return (obj is null ? "(none)" : obj.GetType().Name) + " " + uid;
		}
	}
}
