/*
 * Performs arithmetic on boxed template operands. Execute picks int, long or double arithmetic
 * from the operands' runtime types and returns the result boxed as object.
 */
using System;

namespace Sakura.Utils.Handlebars
{
    public static class MathHelper
    {
        /// <summary>
        /// int plus int stays int, so int.MaxValue + 1 wraps to int.MinValue unless the build
        /// enables checked arithmetic.
        /// </summary>
        public static object Add(object a, object b) => Execute(
                    a, b,
                    (int x, int y) => x + y,
                    (long x, long y) => x + y,
                    (double x, double y) => x + y
            );
        public static object Minus(object a, object b) => Execute(
                    a, b,
                    (int x, int y) => x - y,
                    (long x, long y) => x - y,
                    (double x, double y) => x - y
            );

        /// <summary>
        /// int times int is widened to long, so 100000 * 100000 gives 10000000000 instead of
        /// wrapping.
        /// </summary>
        public static object Mul(object a, object b) => Execute(
                    a, b,
                    (int x, int y) => (long)x * y,
                    (long x, long y) => x * y,
                    (double x, double y) => x * y
            );

        /// <summary>
        /// Division is done in double, so integer operands divided by zero give Infinity or NaN
        /// instead of throwing.
        /// </summary>
        public static object Div(object a, object b) => Execute(
                    a, b,
                    (int x, int y) => (double)x / y,
                    (long x, long y) => (double)x / y,
                    (double x, double y) => x / y
            );
        /// <summary>
        /// All callers instantiate T as object. The three delegates cover the int, long and double
        /// cases.
        /// </summary>
        private static T Execute<T>(
            object a,
            object b,

            Func<int, int, T> intFunc,
            Func<long, long, T> longFunc,
            Func<double, double, T> doubleFunc
            )
        {
            // The switch matches on the runtime types of both boxed operands.
            switch ((a, b))
            {
                case (int x, int y):
                    return intFunc(x, y);
                // Mixed int and long pairs are widened implicitly to long.
                case (int x, long y):
                    return longFunc(x, y);
                case (int x, double y):
                    return doubleFunc(x, y);


                case (long x, int y):
                    return longFunc(x, y);
                case (long x, long y):
                    return longFunc(x, y);

                // Every other pair goes through Convert to double, for example any pair containing
                // a double, decimal or string. A string such as 2.5 is parsed with the current
                // culture.
                default:
                    var doubleA = (double)Convert.ChangeType(a, TypeCode.Double);
                    var doubleB = (double)Convert.ChangeType(b, TypeCode.Double);
                    return doubleFunc(doubleA, doubleB);
            }
        }
    }
}
