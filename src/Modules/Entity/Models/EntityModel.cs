using Sakura.Modules.Entity.Enums;
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Modules.Entity.Models;

/// <summary>
/// Base record for plant equipment. Setting, Meta and Config hold text, and the create methods
/// default Config to "{}".
/// </summary>
public class EntityModel
{
    public int Id { get; set; }
    public string ExternalId { get; set; }
    public int? IntegrationId { get; set; }
    
    public int UnitId { get; set; }
    public UnitModel Unit { get; set; }
    
    public string Name { get; set; }
    public EntityType Type { get; set; }
    
    /// <summary>
    /// Сохраняемая конфигурация настроек
    /// </summary>
    public string Setting { get; set; }
    
    /// <summary>
    /// Поля, не выделенные в отедльную колонка таблицы в БД
    /// </summary>
    public string Meta { get; set; }
    
    /// <summary>
    /// Устанавливаемая конфигурация
    /// </summary>
    public string Config { get; set; }
    
    public DateTimeOffset? Created { get; set; }
    public DateTimeOffset? Updated { get; set; }
    
    /// <summary>
    /// Время последнего обмена данными по сети
    /// </summary>
    public DateTimeOffset? Synchronized { get; set; }
    
    /// <summary>
    /// Deletion sets this stamp and leaves the row in place.
    /// </summary>
    public DateTimeOffset? Deleted { get; set; }
}
