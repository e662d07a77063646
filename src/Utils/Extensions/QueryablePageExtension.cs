using Microsoft.EntityFrameworkCore;
using Sakura.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Sakura.Utils.Extensions
{
    /// <summary>
    /// Paging helper for data-table screens.
    /// </summary>
    public static class QueryablePageExtension
    {
        /// <summary>
        /// Формирует страницу из IQeuryable
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="page">Порядковый номер запрашиваемой страницы</param>
        /// <param name="size">Размер запрашиваемой страницы</param>
        /// <returns></returns>
        public static async Task<PageViewModel<T>> GetPageAsync<T>(this IQueryable<T> source, int page, int size)
        {
            // Two queries are run: the count with the current filters, then the page itself.
            var totalRows = await source.CountAsync();
            // Pages are numbered from 0: page 2 with size 20 skips 40 rows.
            var content = await source.Skip(page * size).Take(size).ToListAsync();


            return new PageViewModel<T>()
            {
                PageNumber = page, // Номер загружаей страницы (от 0)
                PageSize = size, // Количество записей запрошенных на отдельной странице
                TotalRows = totalRows, // Всего записей в базе по заданным фильтрам
                TotalPages = (int)Math.Ceiling((double)totalRows / size), // Всего страниц по фильтру и с заданным количеством записей на странице
                Content = content
            };
        }
    }
}
