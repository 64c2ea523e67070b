/*
 * Tests how host document materials reach the engine through MaterialRepositoryContext: lookup by
 * key, values in engine units, grouping by structural class, and repository caching. Each test
 * builds a fresh HostModel and queries only inside a DocumentAccess scope over its attachment
 * database, using property-value criteria on the Material repository.
 */
using System.Linq;
using ASDataObjects.AstorBase;
using ASRepository;
using ASRepository.Criteria;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.Revit.DB;
using Autodesk.SteelConnectionsDB.Materials;
using Example;
using Xunit;
using Material = ASDataObjects.AstorBase.Material;

public class MaterialTests
{
	/// <summary>
	/// Single-result lookup on the Key property; the fallback test shows it returns null for a null
	/// key.
	/// </summary>
	static Material ByKey(IRepository<Material> repository, string key) =>
		repository.Select(new SingleSelByPropValue<Material, string>("Key", key));

	[Fact]
	public void TheEngineReadsAHostMaterialByItsKeyInEngineUnits()
	{
		HostModel a = HostModel.Build();
		using (new DocumentAccess(a.Att.Db))
		{
			Material metal = ByKey(MaterialRepositoryContext.Instance.GetRepository<Material>(), a.Metal.UniqueId);
			Assert.Equal((a.Metal.UniqueId, 1, "S355"), (metal.Key, metal.Group, metal.RunName));
			Assert.Equal(355, metal.Fy, 9);
			Assert.Equal(510, metal.Fu, 9);
			Assert.Equal(210000, metal.E, 6);
			// The third argument is xUnit's decimal precision, so 15 places are needed to compare
			// a value as small as 7.85e-6.
			Assert.Equal(7.85e-6, metal.weight, 15);
		}
	}

	[Fact]
	public void AnUnknownKeyFallsBackToTheDefaultBeamMaterialAndANullKeyToNothing()
	{
		HostModel a = HostModel.Build();
		using (new DocumentAccess(a.Att.Db))
		{
			IRepository<Material> repository = MaterialRepositoryContext.Instance.GetRepository<Material>();
			Assert.Equal(a.Metal.UniqueId, ByKey(repository, "no-such-key").Key);
			// Concrete is keyed by its element id string rather than its unique id, and that key
			// resolves to itself rather than to the metal fallback.
			Assert.Equal(a.Concrete.Id.ToString(), ByKey(repository, a.Concrete.Id.ToString()).Key);
			Assert.Null(ByKey(repository, null));
		}
	}

	[Fact]
	public void MetalIsGroupOneEveryOtherClassGroupTwoAndAMaterialWithoutAssetIsLeftOut()
	{
		HostModel a = HostModel.Build();
		// Glass has no structural asset and is expected to stay out, so the total below counts
		// only the two built materials plus Oak.
		a.Doc.AddElement(new Autodesk.Revit.DB.Material { Name = "Glass" });
		HostModel.AddMaterial(a.Doc, "Oak", StructuralAssetClass.Wood, 20, 30, 11000, 700);
		using (new DocumentAccess(a.Att.Db))
		{
			IRepository<Material> repository = MaterialRepositoryContext.Instance.GetRepository<Material>();
			Assert.Equal(new[] { "S355" }, repository.Select(new SelByPropValue<Material, int>("Group", 1)).Select(m => m.RunName));
			Assert.Equal(new[] { "C30/37", "Oak" }, repository.Select(new SelByPropValue<Material, int>("Group", 2)).Select(m => m.RunName).OrderBy(n => n));
			Assert.Equal(3, repository.Select(new SelectAll<Material>()).Count());
		}
	}

	[Fact]
	public void BuildRepositorySharesOneCacheUntilDistroyRepository()
	{
		HostModel a = HostModel.Build();
		using (new DocumentAccess(a.Att.Db))
		{
			MaterialRepositoryContext context = MaterialRepositoryContext.Instance;
			context.BuildRepository();
			IRepository<Material> shared = context.GetRepository<Material>();
			Assert.Equal(2, shared.Select(new SelectAll<Material>()).Count());
			HostModel.AddMaterial(a.Doc, "S235", StructuralAssetClass.Metal, 235, 360, 210000, 7850);
			// After BuildRepository the context hands out the same instance, and its cached
			// contents do not include the S235 added afterwards.
			Assert.Same(shared, context.GetRepository<Material>());
			Assert.Equal(2, context.GetRepository<Material>().Select(new SelectAll<Material>()).Count());

			context.DistroyRepository();
			// Once destroyed, each GetRepository call returns a new repository, which now sees
			// S235.
			Assert.NotSame(context.GetRepository<Material>(), context.GetRepository<Material>());
			Assert.Equal(3, context.GetRepository<Material>().Select(new SelectAll<Material>()).Count());
		}
	}
}
