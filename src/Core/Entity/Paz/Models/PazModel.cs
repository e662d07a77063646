using Sakura.Core.Entity.Asn.Enums;
using Sakura.Core.Entity.Asn.Models;
using Sakura.Core.Entity.Command;
using Sakura.Core.Entity.Paz.Enums;

namespace Sakura.Core.Entity.Paz.Models;

/// <summary>
///     Информация
/// </summary>
public class PazModel
{
    /// <summary>
    /// Every part starts non-null so dictionary building and control checks work before the first
    /// read. Until then, the default Source decides whether control counts as ours.
    /// </summary>
    public PazModel()
    {
        Commands = new List<EntityCommand>();
        InterceptionState = AsnInterceptionState.Empty;
        Info = new PazInfoModel();
        ValveInfo = new PazValveInfoModel();
        BlockInfo = new PazBlockInfoModel();
        SourceControlInfo = new SourceControlInfoModel<PazSourceEnum>();
    }

    /// <summary>
    ///     Команды для выполнения
    /// </summary>
    public List<EntityCommand> Commands { get; set; }

    /// <summary>
    ///     Состояние перехвата управления
    /// </summary>
    public AsnInterceptionState InterceptionState { get; set; }

    /// <summary>
    ///     Время изменения состояния перехвата управления
    /// </summary>
    public DateTime? ChangedInterceptionState { get; set; }

    /// <summary>
    ///     Информация
    /// </summary>
    public PazInfoModel Info { get; set; }

    /// <summary>
    ///     Информация о задвижке
    /// </summary>
    public PazValveInfoModel ValveInfo { get; set; }

    /// <summary>
    ///     Информация о блоках
    /// </summary>
    public PazBlockInfoModel BlockInfo { get; set; }

    /// <summary>
    ///     Информация о источнике управления
    /// </summary>
    public SourceControlInfoModel<PazSourceEnum> SourceControlInfo { get; set; }
}
