/*
 * Plain exception; its second constructor passes the given key on as the message.
 */
using System;

namespace Sakura.Core.Exceptions
{
    public class ObjectNotUniqueException : Exception
    {
        public ObjectNotUniqueException() { }

        public ObjectNotUniqueException(string key) : base(key) { }
    }
}
