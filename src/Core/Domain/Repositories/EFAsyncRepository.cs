/*
 * Generic Entity Framework Core repository over one entity set of a given DbContext. Reads build
 * on the virtual GetAsQueryable. Each write adds, marks or removes its entities, calls
 * SaveChangesAsync and then clears the change tracker, so nothing stays tracked between calls and
 * the next write attaches its objects afresh. Create and update first pass their entities to
 * KeepStoredRelated, which relies on DetectChanges having found the related objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Sakura.Core.Domain.Repositories
{
    /// <summary>
    /// Generic EF repository. Reads go through GetAsQueryable, so an override's Includes apply;
    /// GetAsync(int) matches the primary key whatever its CLR type (int or long).
    /// </summary>
    public class EFAsyncRepository<TModel, TContext> : IAsyncRepository<TModel>
        where TModel : class
        where TContext : DbContext
    {
        /// <summary>
        /// The context that every read and write goes through; it is protected, so derived
        /// repositories use it directly.
        /// </summary>
        protected TContext context;

        public EFAsyncRepository(TContext context)
        {
            this.context = context;
        }

        public virtual IQueryable<TModel> GetAsQueryable()
        {
            return context.Set<TModel>();
        }

        /// <summary>
        /// Also returns the bare set, but GetAsync does not use it, so an override can offer a
        /// lighter query to the callers that ask for it.
        /// </summary>
        public virtual IQueryable<TModel> GetAsMinimalQueryable()
        {
            return context.Set<TModel>();
        }

        public virtual async Task<List<TModel>> GetAsync()
        {
            return await GetAsQueryable().ToListAsync();
        }

        public virtual async Task<List<TModel>> GetAsync(Expression<Func<TModel, bool>> pred)
        {
            return await GetAsQueryable().Where(pred).ToListAsync();
        }

        public virtual async Task<TModel> GetAsync(int id)
        {
            // Only the first primary key property is used, so with a composite key the match is on
            // its first column alone; TModel must be mapped and have a key.
            var key = context.Model.FindEntityType(typeof(TModel))!.FindPrimaryKey()!.Properties[0];
            var item = Expression.Parameter(typeof(TModel), "u");
            // Convert.ChangeType turns the int id into the key's CLR type, e.g. id 5 becomes 5L
            // for a long key, so both sides of Expression.Equal have the same type, as it
            // requires.
            var equal = Expression.Equal(
                Expression.Property(item, key.PropertyInfo!),
                Expression.Constant(Convert.ChangeType(id, key.ClrType), key.ClrType));

            // Builds u => u.Key == id and returns the first match, or null when there is none.
            return await GetAsQueryable().FirstOrDefaultAsync(Expression.Lambda<Func<TModel, bool>>(equal, item));
        }

        public virtual async Task<TModel> CreateAsync(TModel entity)
        {
            context.Set<TModel>().Add(entity);
            // Runs after Add, so the graph that Add attached is already in the tracker when
            // KeepStoredRelated inspects it.
            KeepStoredRelated([entity]);
            await context.SaveChangesAsync();
            // Clearing detaches everything, so the returned entity is untracked and a later Update
            // or Delete attaches it anew.
            context.ChangeTracker.Clear();
            return entity;
        }

        public virtual async Task<IEnumerable<TModel>> CreateBulkAsync(IEnumerable<TModel> entities)
        {
            // Materialized once so that AddRange, the Contains checks in KeepStoredRelated and the
            // returned value all see the same objects.
            var list = entities.ToList();
            context.Set<TModel>().AddRange(list);
            KeepStoredRelated(list);
            await context.SaveChangesAsync();
            context.ChangeTracker.Clear();
            return list;
        }

        public virtual async Task<TModel> UpdateAsync(TModel entity)
        {
            // Marking the entry Modified attaches the entity if it is untracked and writes every
            // mapped property of it, not only the changed ones.
            context.Entry(entity).State = EntityState.Modified;
            KeepStoredRelated([entity]);
            await context.SaveChangesAsync();
            context.ChangeTracker.Clear();
            return entity;
        }

        /// <summary>
        /// Related objects that already have a stored key (loaded rows hung on a navigation) are
        /// left as they are: only new related objects are inserted with the entities saved.
        /// </summary>
        private void KeepStoredRelated(ICollection<TModel> entities)
        {
            // DetectChanges runs first so that related objects reached through navigations are
            // already tracked as Added before the loop looks at them.
            context.ChangeTracker.DetectChanges();
            // The entries are copied first, as the loop changes their states.
            foreach (var entry in context.ChangeTracker.Entries().ToList())
            {
                // An entry is reset only if it is not one of the saved entities, is about to be
                // inserted, and already has a value in a key the database fills on add; e.g. a
                // related object with Id 7 is kept as it is, while one with Id 0 has no key set
                // and is inserted.
                if (!entities.Contains(entry.Entity as TModel) && entry.State == EntityState.Added && entry.IsKeySet &&
                    entry.Metadata.FindPrimaryKey()!.Properties.All(u => u.ValueGenerated == Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd))
                {
                    // Unchanged means SaveChangesAsync neither inserts nor updates that row.
                    entry.State = EntityState.Unchanged;
                }
            }
        }

        public virtual async Task<TModel> DeleteAsync(int id)
        {
            // Looks the row up through GetAsync, so an override's query applies and a row it
            // filters out counts as missing.
            var entity = await GetAsync(id);
            if (entity == null)
            {
                // A missing row gives null rather than an exception.
                return null;
            }

            context.Set<TModel>().Remove(entity);
            await context.SaveChangesAsync();
            context.ChangeTracker.Clear();
            return entity;
        }

        public virtual async Task DeleteRangeAsync(IEnumerable<TModel> items)
        {
            // The items need not be tracked: RemoveRange marks them Deleted and one
            // SaveChangesAsync deletes all their rows.
            context.Set<TModel>().RemoveRange(items);
            await context.SaveChangesAsync();
            context.ChangeTracker.Clear();
        }
    }
}
