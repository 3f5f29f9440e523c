/*
 * Generic data-access contract. Queries return IQueryable; Get takes an optional predicate,
 * ordering and include list. Single lookups go by int, long, Guid or string key. Add, Update and
 * Delete each take a flag that defaults to false for committing immediately.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Entity;

namespace BRASALIX.Models
{
    public interface IRepository<T> where T : class
    {
        IQueryable<T> Get(
            Expression<Func<T, bool>> filter = null,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBy = null,
            string includeProperties = "");

        IQueryable<T> GetAll();

        IQueryable<T> GetAllFromRedis();

        T GetById(int id);

        T GetById(long id);

        T GetById(Guid id);

        T GetById(string id);

        void Add(T entity, bool ImmediatedCommit = false);

        void Update(T entity, bool ImmediatedCommit = false);

        void Delete(T entity, bool ImmediatedCommit = false);

        void Delete(long id, bool ImmediatedCommit = false);

        void Delete(int id, bool ImmediatedCommit = false);

        void Delete(Guid id, bool ImmediatedCommit = false);
    }
}
