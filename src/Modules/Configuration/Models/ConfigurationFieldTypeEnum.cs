/*
 * Field kinds numbered Enum = 0 to Int2 = 13; inserting a member renumbers all later ones.
 */
namespace Sakura.Modules.Configuration.Models
{
	public enum ConfigurationFieldTypeEnum
	{
		Enum = 0,
		Struct,
		BitField,
		IpAddress,
		ComPort,
		ImpulseCalibrationFactor,
		Float8,
		Float4,
		UInt8,
		UInt4,
		UInt2,
		Int8,
		Int4,
		Int2
	}
}
