/*
 * Copies sixteen block-state values out of a register block. Each State property holds a position
 * in the array read from the transport, and Parse copies the register at that position into the
 * same-named property of a new PazBlockInfoModel. PazEntity takes these positions, and the Offset
 * and Size used to read the block, from the entity meta JSON.
 */
using Sakura.Core.Entity.Common;
using Sakura.Core.Entity.Paz.Models;

namespace Sakura.Core.Entity.Paz.MappingTable;

/// <summary>
///     Информация состояния блоков
/// </summary>
public class PazBlockInfoMappingTable : ModbusMappingTable
{
    /// <summary>
    /// Each State is a position inside the block array passed to Parse, not a device address. A
    /// value at or beyond the array length makes Parse throw IndexOutOfRangeException.
    /// </summary>
    public ushort State1 { get; set; }
    public ushort State2 { get; set; }
    public ushort State3 { get; set; }
    public ushort State4 { get; set; }
    public ushort State5 { get; set; }
    public ushort State6 { get; set; }
    public ushort State7 { get; set; }
    public ushort State8 { get; set; }
    public ushort State9 { get; set; }
    public ushort State10 { get; set; }
    public ushort State11 { get; set; }
    public ushort State12 { get; set; }
    public ushort State13 { get; set; }
    public ushort State14 { get; set; }
    public ushort State15 { get; set; }
    public ushort State16 { get; set; }

    /// <summary>
    ///     Спарсить данные в модель
    /// </summary>
    /// <param name="data">Данные с транспорта</param>
    /// <returns>Модель блока</returns>
    public PazBlockInfoModel Parse(ushort[] data)
    {
        // Example: if State3 is 2 and data is [10, 20, 30], the model gets State3 = 30. Two
        // properties may share a position and then get the same register.
        return new PazBlockInfoModel()
        {
            State1 = data[State1], State2 = data[State2], State3 = data[State3], State4 = data[State4],
            State5 = data[State5], State6 = data[State6], State7 = data[State7], State8 = data[State8],
            State9 = data[State9], State10 = data[State10], State11 = data[State11], State12 = data[State12],
            State13 = data[State13], State14 = data[State14], State15 = data[State15], State16 = data[State16],
        };
    }
}
