/*
 * Holds sixteen raw block-state registers that PazBlockInfoMappingTable.Parse fills. PazEntity
 * publishes them through PazModel.BlockInfo and as the "blockInfo" dictionary, with keys "state1"
 * to "state16".
 */
namespace Sakura.Core.Entity.Paz.Models;

/// <summary>
///     Информация состояния блоков
/// </summary>
public class PazBlockInfoModel
{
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
}
