using Sakura.Core.Entity.Paz.Enums;

namespace Sakura.Core.Entity.Paz.Models;

/// <summary>
///     Информация
/// </summary>
public class PazInfoModel
{
    /// <summary>
    ///     Состояние АЗ
    /// </summary>
    public PazStateEnum State { get; set; }

    /// <summary>
    ///     Количество блоков
    /// </summary>
    public ushort Blocks { get; set; }

    /// <summary>
    ///     Код ошибки
    /// </summary>
    public ushort ErrorCode { get; set; }
}
