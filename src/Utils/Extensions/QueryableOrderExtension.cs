/*
 * Sorts an IQueryable by a property named by a string, which may be a dotted path. The property is
 * boxed to object, so one Func<T, object> lambda fits every property type. The string asc sorts
 * ascending, and any other direction, including null, sorts descending. Each call starts a new
 * ordering rather than adding a secondary sort key.
 */
using System;
using System.Linq.Expressions;
using System.Linq;

namespace Sakura.Utils.Extensions
{
    public static class QueryableOrderExtension
    {
        /// <summary>
        /// Добавление в IQueryable Expression для сортировки по свойству. Свойства генерирует LoadData компонент таблицы
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="propertyName">Это свойство orderBy передаваемое в LoadData методь страницы.</param>
        /// <param name="direction">Это свойство orderBy передаваемое в LoadData методь страницы.</param>
        /// <returns></returns>
        public static IOrderedQueryable<T> Order<T>(this IQueryable<T> source, string propertyName, string direction)
        {
            // A null or empty name throws ArgumentException.
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentException(propertyName);
            var parameter = Expression.Parameter(typeof(T), "p");
            var property = GetProperty<T>(parameter, propertyName);
            var propertyType = property.Type;
            // Value-type properties need the Convert to object to fit the lambda's return type.
            // Properties already typed object are used as they are.
            var converted = propertyType == typeof(object) ? property : Expression.Convert(property, typeof(object));
            var orderByLambda = Expression.Lambda<Func<T, object>>(converted, parameter);

            // The comparison is exact and case-sensitive, so ASC sorts descending.
            if (direction == "asc")
            {
                return source.OrderBy(orderByLambda);
            }
            else
            {
                return source.OrderByDescending(orderByLambda);
            }


        }



        /// <summary>
        /// Works like the filter extension's path resolution, but here any unresolved segment
        /// throws, with no dictionary-key fallback.
        /// </summary>
        private static Expression GetProperty<T>(ParameterExpression parameter, string propertyName)
        {
            var property = propertyName.Split('.');
            if (property.Length == 1)
                return Expression.Property(parameter, propertyName);

            Expression expression = parameter;
            Type type = typeof(T);
            foreach (var prop in property)
            {
                var propertyInfo = type.GetProperty(prop[0].ToString().ToUpper() + prop[1..]);
                if (propertyInfo == null)
                    throw new ArgumentException(propertyName);
                expression = Expression.Property(expression, propertyInfo);
                type = propertyInfo.PropertyType;
            }
            return expression;
        }
    }
}
