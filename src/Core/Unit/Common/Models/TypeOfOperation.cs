/*
 * Bit flags for an operation that combine with |, for example Upper | Additive = 0x0002 | 0x0004 =
 * 0x0006.
 */
using System;

namespace Sakura.Core.Unit.Common.Models
{
	[Flags]
	public enum TypeOfOperation : ushort
	{
		/// <summary>
		/// Because None is zero, HasFlag(None) is true for every value, so test for None with ==
		/// instead.
		/// </summary>
		None        = 0x0000,
		
		Lower       = 0x0001,
		Upper       = 0x0002,
		Additive    = 0x0004,
		
		ByDose      = 0x0008,
		ByMassDose  = 0x0010,
		
		TwoSpeed    = 0x0020,
		
		OperationIn = 0x0040,
		OperationOut = 0x0080
	}
}
