namespace Sakura.Core.Entity.Paz.Models;

/// <summary>
///     Информация о задвижке
/// </summary>
public class PazValveInfoModel
{
    /// <summary>
    ///     Режим управления
    /// </summary>
    public ushort Mode { get; set; }

    /// <summary>
    ///     Состояние
    /// </summary>
    public ushort Status { get; set; }
    
    /// <summary>
    ///     Состояние ошибки
    /// </summary>
    public ushort Error { get; set; }

    /// <summary>
    ///     Состояние состояния
    /// </summary>
    public ushort State { get; set; }

    /// <summary>
    ///     Позиция задвижки
    /// </summary>
    public float Position { get; set; }
    
    /// <summary>
    ///     Установка позиции задвижки
    /// </summary>
    public float PositionSp { get; set; }
}
