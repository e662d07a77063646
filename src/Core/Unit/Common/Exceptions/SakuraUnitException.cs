using System;

namespace Sakura.Core.Unit.Common.Exceptions
{
    /// <summary>
    /// A device or transport error, carrying the original error's message.
    /// </summary>
    public class SakuraUnitException : Exception
    {
        public SakuraUnitException() { }

        public SakuraUnitException(Exception inner) : base(inner.Message, inner) { }
    }
}
