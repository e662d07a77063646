/*
 * Applies a caller-supplied predicate only when a given key appears in the list of enabled special
 * filters. A null list or an absent key leaves the query unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sakura.Utils.Extensions
{
	public static class QueryableSpecialFilterExtension
    {
        public static IQueryable<T> Where<T>(this IQueryable<T> source, 
            List<string> specialFilters, string specialFilterKey, System.Linq.Expressions.Expression<Func<T, bool>> expression)
        {
            // Contains compares the strings exactly and case-sensitively.
            if (specialFilters is not null && specialFilters.Contains(specialFilterKey))
                source =  source.Where(expression);

            return source;
        }      
    }
}
