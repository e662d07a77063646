/*
 * Lists the comparison operators a table filter can use, including case-insensitive matching, set
 * membership and relative date ranges. Every member has an explicit number, so reordering members
 * keeps their values.
 */
using Sakura.Utils.Extensions;

namespace Sakura.Core.Common.Models;

public enum TableFilterOperator
{
    Equal = 13,
    NotEqual = 35,
    GreaterThan = 15,
    GreaterThanOrEqual = 16,
    LessThan = 20,
    LessThanOrEqual = 21,
    ILike = 22,
    NotILike = 23,
    In = 24,
    NotIn = 25,
    LastDay = 26,
    LastWeek = 27,
    LastMonth = 28,
    CurrentDay = 29,
    CurrentWeek = 30,
    CurrentMonth = 31,
}
