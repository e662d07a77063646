/*
 * Turns table filter descriptions into LINQ predicates on an IQueryable. The filters arrive as a
 * list of TableFilterModel, or as a JSON string that is deserialized into that list.
 * TransformFilters first rewrites relative period operators into GreaterThanOrEqual against a
 * computed date, and reshapes In/NotIn lists. GetExpression then builds one lambda per filter. It
 * resolves the property path with GetProperty and converts the raw value to a constant of the
 * property's type with GetPropertyValueConst. The ILike operators go through Npgsql's
 * EF.Functions.ILike, which ties them to the PostgreSQL provider.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Sakura.Core.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Sakura.Utils.Extensions
{
    /// <summary>
    /// Holds no state. The only time-dependent input is DateTimeOffset.Now, which TransformFilters
    /// reads once per call.
    /// </summary>
    public static class QueryableFilterExtension
    {
        /// <summary>
        /// Добавление в запрос Linq.Queryable Expression фильтра на основе модели TableFilterModel
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="filters">Это свойства filters из Radzen.DataLoadArgs, которое генерируется компонентами таблиц</param>
        /// <returns></returns>
        public static IQueryable<T> Where<T>(this IQueryable<T> source, IEnumerable<TableFilterModel> filters)
        {
            // Transforming comes first so that period operators and raw In/NotIn lists never reach
            // GetExpression in their original form.
            var adaptedFilters = TransformFilters(filters);

            // Every filter wraps the query in another Where, so the filters combine with logical
            // AND, and an empty list returns the source unchanged.
            foreach (var filter in adaptedFilters)
            {
                // The operator and value passed here are the already transformed ones.
                source = source.Where(GetExpression<T>(filter.Operator, filter.Field, filter.Value));
            }

            return source;



        }
        /// <summary>
        /// Добавление фильтра Expression на основе модели TableFilterModel из строки
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="filters">Это свойства filters из Radzen.DataLoadArgs, которое генерируется компонентами таблиц</param>
        /// <returns></returns>
        public static IQueryable<T> Where<T>(this IQueryable<T> source, string filters)
        {
            // A null or empty string means no filtering at all.
            if (string.IsNullOrEmpty(filters)) return source;

            // TransformFilters later casts In and NotIn values to JArray, so those values must
            // keep the form the JSON deserializer gives them.
            var filtersModel = JsonConvert.DeserializeObject<IEnumerable<TableFilterModel>>(filters);

            // filtersModel is an IEnumerable<TableFilterModel>, so this call binds to the list
            // overload above.
            return source.Where(filtersModel);
        }

        /// <summary>
        /// Формирует Expression фильтра
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filterOperator"></param>
        /// <param name="propertyName"></param>
        /// <param name="propertyValue"></param>
        /// <returns></returns>
        private static Expression<Func<T, bool>> GetExpression<T>(TableFilterOperator filterOperator, string propertyName, object propertyValue)
        {
            // The same ParameterExpression instance must appear both in the property access and in
            // the final Lambda call, otherwise the lambda would refer to an unbound parameter.
            var parameter = Expression.Parameter(typeof(T), "p");
            var property = GetProperty<T>(parameter, propertyName);
            // The property's static type selects the branch below and is the type every constant
            // is converted to.
            var propertyType = property.Type;

            Expression body;



            // Performs a case-insensitive contains: value ab on a string property gives the
            // pattern %ab%.
            if (filterOperator == TableFilterOperator.ILike || filterOperator == TableFilterOperator.NotILike)
            {
                // Any other property type throws, with the literal text propertyName as the
                // message.
                if (propertyType != typeof(string) && propertyType != typeof(Dictionary<string, object>))
                    throw new ArgumentException(nameof(propertyName));

                // A dictionary type here means GetProperty stopped at a segment it could not
                // resolve, and that last segment is treated as a key inside the dictionary.
                if (propertyType == typeof(Dictionary<string, object>))
                {
                    string key = propertyName.Split(".").Last();
                    // The dictionary is cast through object to string so its text is matched. For
                    // key color and value red the pattern is %"color":%red%, which matches text
                    // where "color": is followed anywhere later by red.
                    body = Expression.Call(
                        typeof(NpgsqlDbFunctionsExtensions),
                        nameof(NpgsqlDbFunctionsExtensions.ILike),
                        new Type[] { },
                        Expression.Property(null, typeof(EF), nameof(EF.Functions)), // EF.Functions
                        Expression.Convert(Expression.Convert(property, typeof(object)), typeof(string)),
                        Expression.Constant($"%\"{key}\":%{propertyValue}%")
                    );
                }
                else
                    body = Expression.Call(
                        typeof(NpgsqlDbFunctionsExtensions),
                        nameof(NpgsqlDbFunctionsExtensions.ILike),
                        new Type[] { },
                        Expression.Property(null, typeof(EF), nameof(EF.Functions)), // EF.Functions
                        property,
                        Expression.Constant($"%{propertyValue}%")
                        );

                // NotILike is the same call wrapped in Not.
                if (filterOperator == TableFilterOperator.NotILike)
                    body = Expression.Not(body);

            }

            else if (filterOperator == TableFilterOperator.In || filterOperator == TableFilterOperator.NotIn)
            {
                // TransformFilters guarantees at least two values here, since it drops empty lists
                // and turns single values into Equal or NotEqual, so checks[0] and checks[1] always
                // exist. NotIn is the negation of In.
                var checks = new List<Expression>();
                // The value is the object[] built by TransformFilters. Each element is converted
                // to the property type and compared with Equal.
                foreach (var value in (object[])propertyValue)
                {
                    var constant = GetPropertyValueConst(propertyType, value);
                    var check = Expression.Equal(property, constant);

                    checks.Add(check);
                }

                // Values 1, 2, 3 give (p.X == 1 || p.X == 2) || p.X == 3.
                body = Expression.OrElse(checks[0], checks[1]);
                for (int i = 2; i < checks.Count; i++)
                    body = Expression.OrElse(body, checks[i]);

                if (filterOperator == TableFilterOperator.NotIn)
                    body = Expression.Not(body);
            }



            else if (filterOperator == TableFilterOperator.Equal && (propertyType == typeof(DateTime) || propertyType == typeof(DateTimeOffset)))
            {
                // Equal on a date property is widened to a whole minute or a whole day, and its
                // value must be a string, since any other type fails this cast.
                var oneDay = (string)propertyValue;

                Expression start, end;
                // The minute format is tried first: 14:30 05.03.2024 gives the range 14:30:00 to
                // 14:30:59.9999999.
                if (DateTime.TryParseExact(oneDay, "HH:mm dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var minute))
                {
                    start = GetPropertyValueConst(propertyType, minute);
                    end = GetPropertyValueConst(propertyType, minute.AddMinutes(1).AddTicks(-1));
                }
                else
                {
                    // Otherwise the day format is required, and ParseExact throws FormatException
                    // when neither format matches. For example, 05.03.2024 covers 00:00 to
                    // 23:59:59.9999999.
                    var day = DateTime.ParseExact((string)propertyValue, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                    start = GetPropertyValueConst(propertyType, day.Date);
                    end = GetPropertyValueConst(propertyType, day.Date.AddDays(1).AddTicks(-1));
                }

                // Both bounds are inclusive, so the end is one tick short of the next minute or
                // day, keeping its first instant out.
                var min = Expression.GreaterThanOrEqual(property, start);
                var max = Expression.LessThanOrEqual(property, end);
                body = Expression.AndAlso(min, max);
            }

            else
            {
                // Period filters arrive here as GreaterThanOrEqual with a date value.
                Expression constant = GetPropertyValueConst(propertyType, propertyValue);
                // Each remaining TableFilterOperator value must equal the number of the matching
                // ExpressionType member. A value that is not a binary node type makes MakeBinary
                // throw.
                body = Expression.MakeBinary((ExpressionType)filterOperator, property, constant);
            }




            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }
        /// <summary>
        /// Resolves a property path on T and returns the member-access expression.
        /// </summary>
        private static Expression GetProperty<T>(ParameterExpression parameter, string propertyName)
        {
            var property = propertyName.Split('.');
            // A single segment is passed to Expression.Property exactly as given.
            if (property.Length == 1)
                return Expression.Property(parameter, propertyName);

            Expression expression = parameter;
            Type type = typeof(T);
            foreach (var prop in property)
            {
                // In a dotted path each segment gets its first letter uppercased, so address.city
                // resolves to Address, then City. An empty segment throws on prop[0].
                var propertyInfo = type.GetProperty(prop[0].ToString().ToUpper() + prop[1..]);
                if (propertyInfo == null)
                {
                    // For a Dictionary<string, object> an unknown segment is taken as a key, and
                    // the dictionary expression itself is returned. A key that matches a real
                    // member of the dictionary, such as count, still resolves to that member.
                    if (type == typeof(Dictionary<string, object>))
                        return expression;
                    throw new ArgumentException(propertyName);
                }
                expression = Expression.Property(expression, propertyInfo);
                type = propertyInfo.PropertyType;
            }
            return expression;
        }
        /// <summary>
        /// Converts a raw filter value into a constant of the property's type, so that Equal and
        /// MakeBinary get operands of the same type.
        /// </summary>
        private static Expression GetPropertyValueConst(Type propertyType, object value)
        {
            if (propertyType == typeof(string))
                return Expression.Constant(value);

            else if (propertyType == typeof(DateTime) && value is not null)
            {
                // The Equal range and the period filters from TransformFilters pass DateTime or
                // DateTimeOffset values rather than strings.
                if (value is DateTime dt)
                    return Expression.Constant(dt);
                // DateTimeOffset values are reduced to their local clock time for a DateTime
                // property.
                if (value is DateTimeOffset dto)
                    return Expression.Constant(dto.LocalDateTime);

                // Any other value must be a string in the minute or day format used by
                // GetExpression.
                var date = (string)value;

                if (!DateTime.TryParseExact(date, "HH:mm dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
                    result = DateTime.ParseExact(date, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);

                return Expression.Constant(result);
            }

            else if (propertyType == typeof(DateTimeOffset) && value is not null)
            {
                // Period filters from TransformFilters pass DateTime or DateTimeOffset values
                // rather than strings, for example CurrentDay's now.Date and LastDay's now minus a
                // day.
                if (value is DateTime dt)
                {
                    // new DateTimeOffset takes its offset from the value's Kind. Local or
                    // Unspecified values, such as CurrentMonth's new DateTime(year, month, 1), get
                    // the local offset, and Utc values get zero.
                    return Expression.Constant(new DateTimeOffset(dt));
                }
                if (value is DateTimeOffset dto)
                {
                    return Expression.Constant(dto);
                }


                var date = (string)value;

                if (!DateTime.TryParseExact(date, "HH:mm dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
                    result = DateTime.ParseExact(date, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);


                // ParseExact with DateTimeStyles.None returns an Unspecified DateTime, so the
                // local offset is applied.
                return Expression.Constant(new DateTimeOffset(result));
            }

            else if (propertyType.IsEnum)
            {
                // Accepts either a member name, which Enum.Parse matches case-sensitively, or an
                // underlying numeric value.
                object? convertedValue = value is string str ? Enum.Parse(propertyType, str) : Enum.ToObject(propertyType, value);
                return Expression.Constant(Convert.ChangeType(convertedValue, propertyType));
            }

            else
            {
                // Non-nullable types that reach here skip this block and go to the final
                // ChangeType.
                var nullableType = Nullable.GetUnderlyingType(propertyType);
                if (nullableType is not null)
                {
                    if (value is null)
                        return Expression.Constant(null);

                    // The nullable date branches mirror the non-nullable ones, but they type the
                    // constant as DateTime? or DateTimeOffset? to match the property.
                    if (nullableType == typeof(DateTime))
                    {
                        if (value is DateTime dt)
                            return Expression.Constant(dt, typeof(DateTime?));
                        if (value is DateTimeOffset dto)
                            return Expression.Constant(dto.LocalDateTime, typeof(DateTime?));


                        var date = (string)value;

                        if (!DateTime.TryParseExact(date, "HH:mm dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
                            result = DateTime.ParseExact(date, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);

                        return Expression.Constant(result, typeof(DateTime?));
                    }

                    if (nullableType == typeof(DateTimeOffset))
                    {
                        if (value is DateTimeOffset dt)
                            return Expression.Constant(dt, typeof(DateTimeOffset?));
                        if (value is DateTime day)
                            return Expression.Constant(new DateTimeOffset(day), typeof(DateTimeOffset?));

                        var date = (string)value;

                        // DateTimeOffset parsing with DateTimeStyles.None assumes the local offset
                        // when the text carries none.
                        if (!DateTimeOffset.TryParseExact(date, "HH:mm dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
                            result = DateTimeOffset.ParseExact(date, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);

                        return Expression.Constant(result, typeof(DateTimeOffset?));
                    }


                    object convertedValue;
                    if (nullableType.IsEnum)
                    {
                        convertedValue = value is string str ? Enum.Parse(nullableType, str) : Enum.ToObject(nullableType, value);
                    }
                    else
                    {
                        // For example, a long 5 becomes an int 5 for an int? property. A value out
                        // of range throws OverflowException.
                        convertedValue = Convert.ChangeType(value, nullableType);
                    }


                    // The constant's declared type is set to propertyType explicitly, because the
                    // boxed instance itself carries only the underlying type.
                    var val = Activator.CreateInstance(propertyType, convertedValue);
                    return Expression.Constant(val, propertyType);
                }
            }
            // Numbers, Guid-like values and other plain types go through Convert.ChangeType. A
            // null value for a value type throws InvalidCastException.
            return Expression.Constant(Convert.ChangeType(value, propertyType));
        }

        /// <summary>
        /// Rewrites filters into forms GetExpression can build. Period operators keep their field,
        /// which must therefore be a date property.
        /// </summary>
        private static IEnumerable<TableFilterModel> TransformFilters(IEnumerable<TableFilterModel> filters)
        {
            var result = new List<TableFilterModel>();
            // Reading now once makes every period filter in one call share the same instant.
            var now = DateTimeOffset.Now;



            foreach (var filter in filters)
            {

                switch (filter.Operator)
                {
                    case TableFilterOperator.LastDay:
                        // This is a rolling 24 hours back from now, not the previous calendar day.
                        result.Add(filter.CopyWith(TableFilterOperator.GreaterThanOrEqual, now.AddDays(-1)));
                        break;

                    case TableFilterOperator.LastWeek:
                        result.Add(filter.CopyWith(TableFilterOperator.GreaterThanOrEqual, now.AddDays(-7)));
                        break;

                    case TableFilterOperator.LastMonth:
                        // AddMonths clamps the day, so March 31 gives the last day of February.
                        result.Add(filter.CopyWith(TableFilterOperator.GreaterThanOrEqual, now.AddMonths(-1)));
                        break;

                    case TableFilterOperator.CurrentDay:
                        // now.Date is midnight of today's date as seen in now's offset, with
                        // DateTime Kind Unspecified.
                        result.Add(filter.CopyWith(TableFilterOperator.GreaterThanOrEqual, now.Date));
                        break;

                    case TableFilterOperator.CurrentWeek:
                        // Weeks start on Monday. Sunday (0) steps back 6 days, and Wednesday (3)
                        // gives 1 - 3 = -2.
                        int dayOfWeek = now.DayOfWeek == 0 ? -6 : 1 - (int)now.DayOfWeek;
                        result.Add(filter.CopyWith(TableFilterOperator.GreaterThanOrEqual, now.Date.AddDays(dayOfWeek)));
                        break;

                    case TableFilterOperator.CurrentMonth:
                        result.Add(filter.CopyWith(TableFilterOperator.GreaterThanOrEqual, new DateTime(now.Year, now.Month, 1)));
                        break;



                    case TableFilterOperator.In:
                    case TableFilterOperator.NotIn:
                        // A Value that is not a JArray fails this cast. The elements may be any
                        // JSON values, not only numbers.
                        var numbers = ((Newtonsoft.Json.Linq.JArray)filter.Value).ToObject<object[]>();

                        // An empty list adds no filter, so an empty NotIn or In leaves the query
                        // unrestricted.
                        if (numbers.Length == 0) break;

                        // A single value becomes Equal or NotEqual, so the In/NotIn builder always
                        // sees at least two values.
                        if (numbers.Length == 1)
                        {
                            var newOperator = filter.Operator == TableFilterOperator.In ? TableFilterOperator.Equal : TableFilterOperator.NotEqual;
                            result.Add(filter.CopyWith(newOperator, numbers[0]));
                        }
                        else result.Add(filter.CopyWith(filter.Operator, numbers));

                        break;

                    default:
                        // All other operators pass through unchanged.
                        result.Add(filter);
                        break;
                }


            }

            return result;
        }
    }
}
