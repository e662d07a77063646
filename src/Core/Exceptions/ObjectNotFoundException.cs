/*
 * Plain exception with an optional message and no data of its own.
 */
using System;

namespace Sakura.Core.Exceptions
{
    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException() { }

        public ObjectNotFoundException(string message) : base(message) { }
    }
}
