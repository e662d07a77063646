/*
 * Registers template helpers on the shared static HandlebarsDotNet environment. Add, Minus, Mul
 * and Div delegate to MathHelper, Round rounds upward, and DateFormat formats dates. The
 * registration affects every template compiled through HandlebarsDotNet.Handlebars afterwards.
 */
using HandlebarsDotNet;
using System;

namespace Sakura.Utils.Handlebars
{
    public static class HandlebarsHelper
    {
        public static void Setup()
        {
            // Errors are caught and written into the output as { message }, so rendering
            // continues. Examples are a missing argument or text that Convert cannot read as a
            // number. WriteSafeString writes its text without HTML encoding.
            HandlebarsDotNet.Handlebars.RegisterHelper("Add", (output, options, arguments) =>
            {
                try
                {
                    var res = MathHelper.Add(arguments[0], arguments[1]);
                    output.WriteSafeString(res);
                }
                catch (Exception ex)
                {
                    output.WriteSafeString("{ " + ex.Message + " }");
                }
            });
            HandlebarsDotNet.Handlebars.RegisterHelper("Minus", (output, options, arguments) =>
            {
                try
                {
                    var res = MathHelper.Minus(arguments[0], arguments[1]);
                    output.WriteSafeString(res);
                }
                catch (Exception ex)
                {
                    output.WriteSafeString("{ " + ex.Message + " }");
                }
            });

            HandlebarsDotNet.Handlebars.RegisterHelper("Mul", (output, context, arguments) =>
            {
                try
                {
                    var res = MathHelper.Mul(arguments[0], arguments[1]);
                    output.WriteSafeString(res);
                }
                catch (Exception ex)
                {
                    output.WriteSafeString("{ " + ex.Message + " }");
                }
            });

            // Div always yields a double, so 7 and 2 print 3.5.
            HandlebarsDotNet.Handlebars.RegisterHelper("Div", (output, context, arguments) =>
            {
                try
                {
                    var res = MathHelper.Div(arguments[0], arguments[1]);
                    output.WriteSafeString(res);
                }
                catch (Exception ex)
                {
                    output.WriteSafeString("{ " + ex.Message + " }");
                }
            });

            // Rounds upward with Math.Ceiling: 2.1 gives 3, and -2.7 gives -2.
            HandlebarsDotNet.Handlebars.RegisterHelper("Round", (output, context, data) =>
            {
                // The first argument is read through its string form with the current culture. A
                // null or unparsable value writes nothing.
                if (data[0] is not null && double.TryParse(data[0].ToString(), out var src))
                {
                    // One argument rounds up to a whole number. Two arguments round up to that
                    // many decimals. Three or more write nothing.
                    if (data.Length == 1)
                        output.WriteSafeString(Math.Ceiling(src));
                    else if (data.Length == 2)
                    {
                        // The decimal count must be a boxed int, and any other type writes
                        // nothing. For example, 1.234 with 2 gives ceiling(123.4) / 100 = 1.24.
                        if (data[1] is not int n) return;

                        var m = Math.Pow(10, n);

                        // The product is rounded to 10 places first, so binary noise such as
                        // 1.1 * 100 = 110.00000000000001 does not round up to the next step.
                        var res = Math.Ceiling(Math.Round(src * m, 10)) / m;

                        output.WriteSafeString(res);
                    }
                }
            });
            HandlebarsDotNet.Handlebars.RegisterHelper("DateFormat", (output, context, data) =>
            {
                // The date is parsed from its string form with the current culture, and the second
                // argument is used as a .NET date format string, such as dd.MM.yyyy.
                if(data[0] is not null &&
                   data[1] is not null &&
                   DateTime.TryParse(data[0].ToString(), out DateTime date))  
                {
                    output.WriteSafeString(date.ToString(data[1].ToString()));
                }
            });
        }
    }
}
