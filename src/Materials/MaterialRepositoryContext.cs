/*
 * A lazily created singleton that serves the material repository adapter and no other repository
 * type. BuildRepository and DistroyRepository decide what GetRepository returns. After a build,
 * every call gets one shared adapter whose material cache persists between calls. Otherwise, each
 * call gets a new adapter with an empty cache.
 */
using System.Collections.Generic;

using ASDataObjects.AstorBase;
using ASRepository;

using AscDbMan;
using AscEnums;

namespace Autodesk.SteelConnectionsDB.Materials
{
    internal class MaterialRepositoryContext : IDatabaseContextManager
    {
        private static MaterialRepositoryContext instance;
        private MaterialRepositoryAdapter _materialRepository = null;

        private MaterialRepositoryContext()
        {
        }

        /// <summary>
        /// The instance is created on the first access and then kept in the static field for every
        /// later access.
        /// </summary>
        public static MaterialRepositoryContext Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MaterialRepositoryContext();
                }
                return instance;
            }
        }

        #region IDatabaseContextManager Implementation

        /// <summary>
        /// No repository context is provided for any type; callers always receive null, and
        /// GetDatabase below likewise returns null.
        /// </summary>
        public IRepositoryContext GetContext<T>(Dictionary<string, string> contextParams) where T : class
        {
            return null;
        }

        /// <summary>
        /// Only Material is served; for any other type parameter the result is null after the
        /// assertion.
        /// </summary>
        public IRepository<T> GetRepository<T>() where T : class
        {
            IRepository<T> ret = null;
            if(typeof(T) == typeof(Material))
            {
                if (_materialRepository != null)
                {
                    ret = _materialRepository as IRepository<T>;
                }
                else
                {
                    ret = new MaterialRepositoryAdapter() as IRepository<T>;
                }
            }
            else
            {
                SCAssert.Assert(false, "who wants me and for what?");
            }

            return ret;
        }

        public void BuildRepository()
        {
            _materialRepository = new MaterialRepositoryAdapter();
        }

        public void DistroyRepository()
        {
            _materialRepository = null;
        }

        public IDatabase GetDatabase()
        {
            SCAssert.Assert(false, "");
            return null;
        }

        #endregion  // IDatabaseContextManager Implementation
    }
}
