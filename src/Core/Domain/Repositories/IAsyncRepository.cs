/*
 * Generic asynchronous repository contract for class entities. It covers reads of all rows, by
 * predicate or by int id, and queryables for further composition. It also covers create, bulk
 * create, update, delete by id and range delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Sakura.Core.Domain.Repositories
{
    public interface IAsyncRepository<T> where T : class
    {
        Task<List<T>> GetAsync();
        Task<List<T>> GetAsync(Expression<Func<T, bool>> pred);
        Task<T> GetAsync(int id);
        IQueryable<T> GetAsQueryable();
        IQueryable<T> GetAsMinimalQueryable();
        Task<T> CreateAsync(T entity);
        Task<IEnumerable<T>> CreateBulkAsync(IEnumerable<T> entities);
        Task<T> UpdateAsync(T entity);
        Task<T> DeleteAsync(int id);
        Task DeleteRangeAsync(IEnumerable<T> items);
    }
}
