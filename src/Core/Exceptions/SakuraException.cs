/*
 * Common base for the application's exceptions, with or without a message.
 */
using System;

namespace Sakura.Core.Exceptions
{
	public class SakuraException : Exception
	{
		public SakuraException() { }

		public SakuraException(string message) : base(message) { }
	}
}
