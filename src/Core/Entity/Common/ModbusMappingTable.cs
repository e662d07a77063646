/*
 * Register window (Offset, Size) with helpers that place a value's bytes into a buffer, two bytes
 * per word.
 */
namespace Sakura.Core.Entity.Common
{
    public class ModbusMappingTable : MappingTable
    {
        public ushort Offset { get; set; }
        public ushort Size { get; set; }

        protected static void CopyTo(ref byte[] buffer, ushort value, ushort wordOffset)
        {
            // Word 3 starts at byte 6, and a float spans two words.
            BitConverter.GetBytes(value).CopyTo(buffer, wordOffset * 2);
        }

        protected static void CopyTo(ref byte[] buffer, float value, ushort wordOffset)
        {
            BitConverter.GetBytes(value).CopyTo(buffer, wordOffset * 2);
        }
    }
}
