using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace BRASALIX.Models
{
    /// <summary>
    /// Holds one context and the repositories registered on it by entity type. Types never
    /// registered get a plain EFRepository on first use.
    /// </summary>
    public abstract class UnitOfWork : IUnitOfWork
    {
        protected DbContext DbContext { get; set; }

        protected Dictionary<Type, object> Repositories { get; set; }

        public IRepository<T> RepoOf<T>() where T : class
        {
            object repository;
            if (!Repositories.TryGetValue(typeof(T), out repository))
            {
                repository = new EFRepository<T>(DbContext);
                Repositories.Add(typeof(T), repository);
            }
            return (IRepository<T>)repository;
        }

        /// <summary>
        /// The registered repository that is, or implements, T; null when there is none.
        /// </summary>
        public T Repo<T>() where T : class
        {
            return Repositories.Values.OfType<T>().FirstOrDefault();
        }

        public void Commit()
        {
            DbContext.SaveChanges();
        }
    }
}
