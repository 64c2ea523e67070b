/*
 * Adds a Glass material to A. Then, with A's engine database current, it queries the material
 * repository by key (the metal's unique id, the concrete's element id as text, an unknown key and
 * null), by groups 1 and 2, and for all materials, printing each result. Last, it checks whether
 * GetRepository returns the same adapter twice, first after BuildRepository and then after
 * DistroyRepository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ASDataObjects.AstorBase;
using ASRepository;
using ASRepository.Criteria;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.SteelConnectionsDB.Materials;

namespace Example
{
	/// <summary>Material lookup, called the way the steel engine calls it while A's engine database is current.</summary>
	internal static class MaterialJob
	{
		public static void Run(HostModel a)
		{
			Console.WriteLine("== Material lookup ==");
			// Glass is added without a structural asset and, unlike A's metal, is never
			// registered.
			Autodesk.Revit.DB.Material glass = new() { Name = "Glass" };
			a.Doc.AddElement(glass);

			// Every query runs inside DocumentAccess, so A's engine database is current, as it is
			// during the engine's own lookups.
			using (new DocumentAccess(a.Att.Db))
			{
				IRepository<Material> repository = MaterialRepositoryContext.Instance.GetRepository<Material>();
				foreach (string key in new[] { a.Metal.UniqueId, a.Concrete.Id.ToString(), "no-such-key", null })
					Print($"key {key ?? "null"}", repository.Select(new SingleSelByPropValue<Material, string>("Key", key)));
				foreach (int group in new[] { 1, 2 })
					Print($"group {group}", repository.Select(new SelByPropValue<Material, int>("Group", group)).ToArray());
				Print("all", repository.Select(new SelectAll<Material>()).ToArray());

				MaterialRepositoryContext.Instance.BuildRepository();
				Console.WriteLine("  after BuildRepository, two calls give the same adapter: "
					+ ReferenceEquals(MaterialRepositoryContext.Instance.GetRepository<Material>(), MaterialRepositoryContext.Instance.GetRepository<Material>()));
				MaterialRepositoryContext.Instance.DistroyRepository();
				Console.WriteLine("  after DistroyRepository, two calls give the same adapter: "
					+ ReferenceEquals(MaterialRepositoryContext.Instance.GetRepository<Material>(), MaterialRepositoryContext.Instance.GetRepository<Material>()));
			}
		}

		static void Print(string query, params Material[] materials)
		{
			Console.WriteLine($"  {query}:");
			// Null results are skipped. "(none)" is printed when every result is null, and also
			// for an empty array, because All returns true on an empty array.
			foreach (Material m in materials.Where(m => m is not null))
				Console.WriteLine($"    Key {m.Key} Group {m.Group} RunName {m.RunName} Fu {m.Fu:G6} Fy {m.Fy:G6} E {m.E:G6} weight {m.weight:G6}");
			if (materials.All(m => m is null))
				Console.WriteLine("    (none)");
		}
	}
}
