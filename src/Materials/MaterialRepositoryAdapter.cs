/*
 * Exposes the materials of the attached Revit project as a read-only repository of Advance Steel
 * Material objects. Both Select overloads fill a per-instance dictionary from the current Revit
 * document on first use and then answer from it. A key that is not in the dictionary is resolved
 * directly through Revit, falling back to the default beam material, and the result is not cached.
 * GetASMaterial converts a Revit material's structural asset into a Material on both paths, while
 * the add, remove and save members only assert.
 */
using System.Collections.Generic;
using System.Linq;

using ASRepository;
using ASDataObjects.AstorBase;
using ASRepository.Criteria;

using ADS = Autodesk.AdvanceSteel;
using ADSUtility = Autodesk.AdvanceSteel.Utility;

using RU = Autodesk.Revit.DB;


namespace Autodesk.SteelConnectionsDB.Materials
{
    internal class MaterialRepositoryAdapter : IRepository<Material>
    {
        /// <summary>
        /// Cache keyed by Material.Key, filled by LoadAllRevitMaterialsFromCurrentProject and
        /// shared by both Select overloads for as long as this instance lives.
        /// </summary>
        private Dictionary<string, Material> _materials = new Dictionary<string, Material>();

        #region Implementarea metodelor din IRepository<Material>
        public IRepositoryContext Context
        {
            get
            {
                SCAssert.Assert(false, "who wants this?");
                return null;
            }
        }

        public void Add(Material entity)
        {
            SCAssert.Assert(false, "we should not add materials through here");
        }

        public void AddRange(IEnumerable<Material> entity)
        {
            SCAssert.Assert(false, "we should not add materials through here");
        }

        public void Dispose()
        {
        }

        public void Remove(Material entity)
        {
            SCAssert.Assert(false, "we should not remove materials through here");
        }

        public void RemoveRange(IEnumerable<Material> entities)
        {
            SCAssert.Assert(false, "we should not remove materials through here");
        }

        public void SaveChanges()
        {
            SCAssert.Assert(false, "there should be nothing to save about this repository ever");
        }

        /// <summary>
        /// Only a single-value criterion on a string property is handled, and a key is expected;
        /// any other criterion type, or a null value, returns null.
        /// </summary>
        public Material Select(ISingleSelectCriteria<Material> criteria)
        {
            Material ret = null;

            SingleSelByPropValue<Material, string> sbv = criteria as SingleSelByPropValue<Material, string>;
            if (sbv != null)
            {
                SCAssert.Assert("Key" == sbv.PropName as string, "what are we looking after?");

                if (sbv.Value != null)
                {
                    string matName = sbv.Value;

                    LoadAllRevitMaterialsFromCurrentProject();

                    // A cache miss falls through to a direct Revit lookup, so a key outside the
                    // cached set can still resolve, though to the default material if Revit has no
                    // match.
                    if (_materials.ContainsKey(matName))
                    { ret = _materials[matName]; }

                    if (ret == null)
                    { ret = FillASMaterialData(matName); }
                }
                else
                {
                    SCAssert.Assert(false, "what are we looking after?");
                }
            }
            else
            {
                SCAssert.Assert(false, "complex criteria handling is not impelmented here yet - but is it realy required?");
            }


            return ret;
        }

        /// <summary>
        /// Handles three criteria: a string match on Key gives zero or one result, an int match on
        /// Group gives every cached material in that group (for example 1 for metal), and SelectAll
        /// gives the whole cache. Any other criterion type returns an empty query.
        /// </summary>
        public IQueryable<Material> Select(ICriteria<Material> criteria)
        {
            List<Material> ret = new List<Material>();

            if (criteria is SelByPropValue<Material, string>)
            {
                SelByPropValue<Material, string> sbv = criteria as SelByPropValue<Material, string>;

                SCAssert.Assert("Key" == sbv.PropName, "what are we looking after?");
                string matName = sbv.Value;

                Material mat = null;

                LoadAllRevitMaterialsFromCurrentProject();

                if (_materials.ContainsKey(matName))
                { mat = _materials[matName]; }

                if (mat == null)
                { mat = FillASMaterialData(matName); }

                if (mat != null)
                { ret.Add(mat); }

            }
            else if (criteria is SelByPropValue<Material, int>)
            {
                SelByPropValue<Material, int> sbv = criteria as SelByPropValue<Material, int>;

                SCAssert.Assert("Group" == sbv.PropName, "what are we looking after?");
                int matGroup = sbv.Value;

                LoadAllRevitMaterialsFromCurrentProject();

                foreach (Material m in _materials.Values)
                {
                    if (m.Group == matGroup)
                    { ret.Add(m); }
                }
            }
            else if (criteria is SelectAll<Material>)
            {
                SelectAll<Material> sa = criteria as SelectAll<Material>;
                if (sa != null)
                {
                    LoadAllRevitMaterialsFromCurrentProject();
                    // ToList builds a new list, but its elements are the same Material instances
                    // held in the cache.
                    ret = _materials.Values.ToList();
                }
            }
            return ret.AsQueryable();
        }
        #endregion

        #region Implementarea metodelor locale


        /// <summary>
        /// Resolves a key straight from the attached Revit document: the key is mapped to a Revit
        /// material id, and if that id yields no element, the default material configured for beams
        /// is used instead. Returns null when there is no current document, no Revit attachment, or
        /// the element is not a Revit material or has no usable structural asset.
        /// </summary>
        private Material FillASMaterialData(string matKey)
        {
            Material mat = null;

            // The document is disposed when the block ends, so every call fetches it again.
            using (ADS.DocumentManagement.Document doc = ADS.DocumentManagement.DocumentManager.GetCurrentDocument())
            {
                if (null != doc)
                {
                    ADS.CADLink.Database.Database db = doc.CurrentCADDatabase;
                    SteelAttDocument steelAtt = SteelModelManager.Instance.GetAttachments(db);
                    if (steelAtt != null && steelAtt.RvtDoc != null)
                    {
                        RU.ElementId matId = RU.Steel.SteelElementProperties.GetRevitMaterialId(steelAtt.RvtDoc, matKey);
                        RU.Element elem = steelAtt.RvtDoc.GetElement(matId);
                        if (elem == null)
                        { 
                            // get the default material
                            elem = steelAtt.RvtDoc.GetElement(steelAtt.DefProvider.GetDefaultMaterialId(RU.Steel.GeomObjectType.Beam));
                        }

                        SCAssert.Assert(elem != null, @"Coresponding Revit material to AS one could not be found!");
                        if (elem != null && elem is RU.Material)
                        {
                            mat = GetASMaterial(steelAtt.RvtDoc, elem as RU.Material);
                        }
                    }
                    else
                    {
                        SCAssert.Assert(false, "we are not attached to the cad current database? who asks about material then?");
                    }
                }
            }

            return mat;
        }

        /// <summary>
        /// Fills the cache on the first call that finds at least one convertible material and
        /// afterwards returns the cached values; while the cache is still empty, every call rescans
        /// the Revit project.
        /// </summary>
        private List<Material> LoadAllRevitMaterialsFromCurrentProject()
        {
            if (_materials.Count > 0)
            {
                return _materials.Values.ToList();
            }

            List<Material> ret = new List<Material>();

            using (ADS.DocumentManagement.Document doc = ADS.DocumentManagement.DocumentManager.GetCurrentDocument())
            {
                if (null != doc)
                {
                    ADS.CADLink.Database.Database db = doc.CurrentCADDatabase;
                    SteelAttDocument steelAtt = SteelModelManager.Instance.GetAttachments(db);
                    if (steelAtt != null && steelAtt.RvtDoc != null)
                    {
                        ICollection<RU.ElementId> matIds = steelAtt.DefProvider.GetAllRevitMaterialIds();
                        foreach (RU.ElementId materialId in matIds)
                        {
                            // Ids that do not resolve to a Revit material are skipped, as are
                            // materials that GetASMaterial rejects for lacking a structural asset.
                            RU.Material material = steelAtt.RvtDoc.GetElement(materialId) as RU.Material;

                            if (material != null)
                            {
                                Material asMatCand = GetASMaterial(steelAtt.RvtDoc,material);
                                if (asMatCand != null)
                                {
                                    // Dictionary.Add throws if two Revit materials produce the
                                    // same key.
                                    _materials.Add(asMatCand.Key, asMatCand);
                                    ret.Add(asMatCand);
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Converts a Revit material into an Advance Steel Material and requires a readable
        /// structural asset; it returns null if either argument is null, the asset id is invalid,
        /// or the asset cannot be read.
        /// </summary>
        private Material GetASMaterial(RU.Document doc, RU.Material material)
        {
            if (doc == null || material == null || material.StructuralAssetId == RU.ElementId.InvalidElementId)
            {
                return null;
            }

            RU.PropertySetElement matProperty = doc.GetElement(material.StructuralAssetId) as RU.PropertySetElement;
            if (matProperty == null)
            {
                return null;
            }
            RU.StructuralAsset structuralAsset = matProperty.GetStructuralAsset();
            if (structuralAsset == null)
            {
                return null;
            }

            Material ret = new Material();

            // Metal assets go to group 1; every other asset class, such as concrete or wood, goes
            // to group 2.
            ret.Group = structuralAsset.StructuralAssetClass == RU.StructuralAssetClass.Metal ? 1 : 2;

            string matkey = RU.Steel.SteelElementProperties.GetExternalMaterial(doc, material.Id);
            // Without an external material name, the key falls back to the Revit element id in
            // string form.
            if(string.IsNullOrEmpty(matkey))
            {
                ret.Key = material.Id.ToString();
            }
            else
            {
                ret.Key = matkey;
            }
            ret.RunName = material.Name;
            // Strengths and Young's modulus (its X component only) are converted from Revit
            // internal units to N/mm2. Density is scaled by 1e-9 after conversion, so 7850 kg/m3
            // becomes 7850 × 1e-9 = 7.85e-6 kg/mm3.
            ret.Fu = RU.UnitUtils.ConvertFromInternalUnits(structuralAsset.MinimumTensileStrength, RU.UnitTypeId.NewtonsPerSquareMillimeter);
            ret.Fy = RU.UnitUtils.ConvertFromInternalUnits(structuralAsset.MinimumYieldStress, RU.UnitTypeId.NewtonsPerSquareMillimeter);
            ret.E = RU.UnitUtils.ConvertFromInternalUnits(structuralAsset.YoungModulus.X, RU.UnitTypeId.NewtonsPerSquareMillimeter);

            // this is in kg/m3 so we need to convert it to kg/mm3
            ret.weight = RU.UnitUtils.ConvertFromInternalUnits(structuralAsset.Density, RU.UnitTypeId.KilogramsPerCubicMeter) * 0.000000001;

            ret.HatchPattern = string.Empty;
            return ret;
        }

        #endregion  // Implementarea metodelor locale

    }
}
