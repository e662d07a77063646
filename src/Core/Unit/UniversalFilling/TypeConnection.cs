/*
 * Connection kinds as ushort values, TCP = 0 and RTU = 1.
 */
namespace Sakura.Core.Unit.UniversalFilling
{
	public enum TypeConnection : ushort
	{
		TCP,
		RTU
	}
}
