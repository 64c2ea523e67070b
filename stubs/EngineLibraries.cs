// Stand-in for the steel engine's repository libraries: the repository and criteria interfaces
// the engine asks its data through, and its material record.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ASRepository
{
	public interface IRepositoryContext { }

	public interface IRepository<T> : IDisposable where T : class
	{
		IRepositoryContext Context { get; }
		void Add(T entity);
		void AddRange(IEnumerable<T> entity);
		void Remove(T entity);
		void RemoveRange(IEnumerable<T> entities);
		void SaveChanges();
		T Select(Criteria.ISingleSelectCriteria<T> criteria);
		IQueryable<T> Select(Criteria.ICriteria<T> criteria);
	}
}

namespace ASRepository.Criteria
{
	public interface ISingleSelectCriteria<T> { }

	public interface ICriteria<T> { }

	public class SingleSelByPropValue<T, V> : ISingleSelectCriteria<T>
	{
		public SingleSelByPropValue(string propName, V value) { PropName = propName; Value = value; }
		public string PropName { get; }
		public V Value { get; }
	}

	public class SelByPropValue<T, V> : ICriteria<T>
	{
		public SelByPropValue(string propName, V value) { PropName = propName; Value = value; }
		public string PropName { get; }
		public V Value { get; }
	}

	public class SelectAll<T> : ICriteria<T> { }
}

namespace ASDataObjects.AstorBase
{
	public class Material
	{
		public string Key { get; set; }
		public int Group { get; set; }
		public string RunName { get; set; }
		public double Fu { get; set; }
		public double Fy { get; set; }
		public double E { get; set; }
		public double weight { get; set; }
		public string HatchPattern { get; set; }
	}
}

namespace AscDbMan
{
	public interface IDatabase { }

	public interface IDatabaseContextManager
	{
		ASRepository.IRepositoryContext GetContext<T>(Dictionary<string, string> contextParams) where T : class;
		ASRepository.IRepository<T> GetRepository<T>() where T : class;
		void BuildRepository();
		void DistroyRepository();
		IDatabase GetDatabase();
	}
}

namespace AscEnums
{
	// Only imported by the project; the namespace holds nothing it calls.
	internal static class NamespaceMarker { }
}
