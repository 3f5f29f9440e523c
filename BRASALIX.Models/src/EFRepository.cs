/*
 * Provides a generic Entity Framework repository over one DbContext set: Get composes filter,
 * includes and ordering into an unexecuted query, and GetById turns the entity's [Key] properties
 * into a SearchFilter and runs it against GetAll. Add, Update and Delete only change entity states
 * in the context, and SaveChanges runs through Commit when ImmediatedCommit is true, so changes
 * from several calls can be saved together. Subclasses override GetAll, which also changes where
 * GetById and the id-based Delete overloads look for the entity.
 */
#region Using Members

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using BRASALIX.Models.Filter;

#endregion

namespace BRASALIX.Models
{
    /// <summary>
    ///     Encapsulate a database complex unit of work in a method
    /// </summary>
    /// <typeparam name="T">The database set type</typeparam>
    public class EFRepository<T> : IRepository<T> where T : class
    {
        /// <summary>
        /// Leaves DbContext and DbSet unset; a subclass using this constructor must not call
        /// members that need them unless it sets them itself.
        /// </summary>
        public EFRepository()
        {
        }

        public EFRepository(DbContext dbContext)
        {
            if (dbContext == null)
                throw new ArgumentNullException("dbContext");
            DbContext = dbContext;
            DbSet = dbContext.Set<T>();
        }

        protected DbContext DbContext { get; set; }
        protected DbSet<T> DbSet { get; set; }

        /// <summary>
        /// includeProperties is comma-separated, so "Location,Items" adds two Include calls and the
        /// empty default adds none; orderBy is applied last and nothing runs until the query is
        /// enumerated.
        /// </summary>
        public virtual IQueryable<T> Get(Expression<Func<T, bool>> filter = null,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBy = null,
            string includeProperties = "")
        {
            IQueryable<T> query = DbSet;
            if (filter != null)
            {
                query = query.Where(filter);
            }

            foreach (var includeProperty in includeProperties.Split
                (new[] {','}, StringSplitOptions.RemoveEmptyEntries))
            {
                query = query.Include(includeProperty);
            }

            return orderBy == null ? query : orderBy(query);
        }

        public virtual IQueryable<T> GetAll()
        {
            return DbSet;
        }

        public virtual IQueryable<T> GetAllFromRedis()
        {
            return DbSet;
        }

        /// <summary>
        /// Searches GetAll(), so in a subclass with a cached GetAll the lookup runs over that list;
        /// SingleOrDefault throws when more than one row matches, and a single value fits entities
        /// with exactly one [Key] property.
        /// </summary>
        public virtual T GetById(int Id)
        {
            var filter = GetFilterByKeys<T>(Id);
            return GetAll().SingleOrDefault(filter.ToExpression<T>());
        }

        public virtual T GetById(Guid Id)
        {
            var filter = GetFilterByKeys<T>(Id);
            return GetAll().SingleOrDefault(filter.ToExpression<T>());
        }

        public virtual T GetById(string Id)
        {
            var filter = GetFilterByKeys<T>(Id);
            return GetAll().SingleOrDefault(filter.ToExpression<T>());
        }

        public virtual T GetById(long Id)
        {
            var filter = GetFilterByKeys<T>(Id);
            return GetAll().SingleOrDefault(filter.ToExpression<T>());
        }

        /// <summary>
        /// A detached entity is added to the set; one the context already tracks is switched to
        /// Added in place.
        /// </summary>
        public virtual void Add(T entity, bool ImmediatedCommit = false)
        {
            var entry = DbContext.Entry(entity);
            if (entry.State == EntityState.Detached)
                DbSet.Add(entity);
            else
                entry.State = EntityState.Added;

            if (ImmediatedCommit)
                Commit();
        }

        /// <summary>
        /// A tracked entity is left to the context's change tracking; for a detached one, a tracked
        /// copy with the same key values receives the new values and the passed object stays
        /// detached, otherwise the passed object is attached and marked Modified.
        /// </summary>
        public virtual void Update(T entity, bool ImmediatedCommit = false)
        {
            if (entity == null)
            {
                throw new ArgumentException("Cannot add a null entity.");
            }

            var entry = DbContext.Entry<T>(entity);
            if (entry.State == EntityState.Detached)
            {
                var keyValues = GetKeyValue(entity);
                var attachedEntity = DbContext.Set<T>().Find(keyValues); // You need to have access to key

                if (attachedEntity != null)
                {
                    var attachedEntry = DbContext.Entry(attachedEntity);
                    attachedEntry.CurrentValues.SetValues(entity);
                }
                else
                {
                    DbSet.Attach(entity);
                    entry.State = EntityState.Modified;
                }
            }

            if (ImmediatedCommit)
                Commit();
        }

        /// <summary>
        /// An entity already in the Deleted state is attached and removed again; any other entity,
        /// detached ones included, is set to Deleted.
        /// </summary>
        public virtual void Delete(T entity, bool ImmediatedCommit = false)
        {
            if (entity == null)
                return;
            var entry = DbContext.Entry(entity);
            if (entry.State == EntityState.Deleted)
            {
                DbSet.Attach(entity);
                DbSet.Remove(entity);
            }
            else
            {
                entry.State = EntityState.Deleted;
            }

            if (ImmediatedCommit)
                Commit();
        }
        /// <summary>
        /// A missing id is a silent no-op; the id overloads look the entity up through GetById and
        /// so through GetAll.
        /// </summary>
        public virtual void Delete(long id, bool ImmediatedCommit = false)
        {
            var entity = GetById(id);
            if (entity == null)
                return;

            Delete(entity, ImmediatedCommit);
        }
        public virtual void Delete(int id, bool ImmediatedCommit = false)
        {
            var entity = GetById(id);
            if (entity == null)
                return;

            Delete(entity, ImmediatedCommit);
        }
        public virtual void Delete(Guid id, bool ImmediatedCommit = false)
        {
            var entity = GetById(id);
            if (entity == null)
                return;

            Delete(entity, ImmediatedCommit);
        }

        /// <summary>
        /// Reads the [Key] properties of the class's T, not of TEntity, in the order reflection
        /// returns them.
        /// </summary>
        private object[] GetKeyValue<TEntity>(TEntity entity) where TEntity : class
        {
            var properties = typeof(T).GetProperties()
                .Where(p => p.GetCustomAttributes(typeof(KeyAttribute), true).Length > 0)
                .ToList();

            var list = new List<object>();
            foreach (var propertyInfo in properties)
            {
                list.Add(propertyInfo.GetValue(entity, null));
            }
            return list.ToArray();
        }

        /// <summary>
        /// The first key fills the root filter and each later key becomes a child in root.Filters;
        /// for keys A and B with values 1 and 2 the root is A Eq "1" with child B Eq "2". Values
        /// are compared as strings and a null value throws on ToString.
        /// </summary>
        protected SearchFilter GetFilterByKeys<T>(params object[] keyValues) where T : class
        {
            var filter = new SearchFilter();
            var properties = typeof(T).GetProperties()
                .Where(p => p.GetCustomAttributes(typeof(KeyAttribute), true).Length > 0)
                .ToList();

            int i = 0;
            var current = filter;
            foreach (var propertyInfo in properties)
            {
                if (i > 0)
                {
                    current = new SearchFilter();
                    if (filter.Filters == null)
                        filter.Filters = new List<SearchFilter>();

                    filter.Filters.Add(current);
                }

                current.Field = propertyInfo.Name;
                current.Operator = FilterOperations.Eq;
                current.Value = keyValues[i].ToString();
                i++;
            }

            return filter;
        }

        protected virtual void Commit()
        {
            DbContext.SaveChanges();
        }
    }
}
