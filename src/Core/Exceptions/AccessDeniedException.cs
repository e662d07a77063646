/*
 * Message-less exception that derives straight from Exception, not from SakuraException.
 */
using System;

namespace Sakura.Core.Exceptions
{
    public class AccessDeniedException: Exception
    {
        public AccessDeniedException() {}


    }
}
