/*
 * Builds a Russian password-rule message from the length limits and required symbol kinds, and
 * passes it to SakuraException. For min 8, max 0 and [Digit], parts become " от 8", " символов",
 * "," and " одну цифру.", giving "Пароль должен содержать от 8 символов, одну цифру." With both
 * limits zero and no symbols, the message is the bare prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sakura.Modules.App.Models.Settings;

namespace Sakura.Core.Exceptions
{
    public class EasyPasswordException: SakuraException
    {
        public EasyPasswordException(ushort minPasswordLength, ushort maxPasswordLength, UserPasswordSymbolTypes[] symbolRequired): base(GetMessage(minPasswordLength, maxPasswordLength, symbolRequired))
        { }

        private static string GetMessage(ushort minPasswordLength, ushort maxPasswordLength, UserPasswordSymbolTypes[] symbolRequired)
        {
            var parts = new List<string>();

            // A zero bound is left out of the message.
            if (minPasswordLength > 0)
                parts.Add($" от {minPasswordLength}");
            if (maxPasswordLength > 0)
                parts.Add($" до {maxPasswordLength}");
            if (minPasswordLength > 0 || maxPasswordLength > 0)
            {
                parts.Add(" символов");
                // A comma follows when symbol requirements come next; otherwise the sentence ends
                // with a period.
                parts.Add((symbolRequired?.Length ?? 0) switch { 0 => ".", _ => ","});
            }

            if ((symbolRequired?.Length ?? 0) switch { 0 => false, _ => true})
            {
                // Phrases follow the map's enumeration order, not the order of symbolRequired.
                // Kinds missing from the map add no phrase.
                var messages = MapPasswordSymbolToMessage
                    .Where(u => symbolRequired.Contains(u.Key))
                    .Select(u => u.Value);

                parts.Add(" " + string.Join(", ", messages)  + ".");
            }
            
            
            return "Пароль должен содержать" + string.Join("", parts);
        }
        
        private static readonly Dictionary<UserPasswordSymbolTypes, string> MapPasswordSymbolToMessage = new()
        {
            { UserPasswordSymbolTypes.Digit, "одну цифру" },
            { UserPasswordSymbolTypes.LowerLetter, "одну букву в нижнем регистре" },
            { UserPasswordSymbolTypes.UpperLetter, "одну букву в верхнем регистре" },
            { UserPasswordSymbolTypes.Special, "один спец. символ" },
        };
    }
}
