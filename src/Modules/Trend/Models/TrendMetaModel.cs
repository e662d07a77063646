/*
 * Links an entity's group.name tag to a named, colored series. Id, IsActual and the soft-delete
 * fields come from GlossaryModel.
 */
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary;

namespace Sakura.Modules.Trend.Models;

public class TrendMetaModel: GlossaryModel
{
    public int EntityId { get; set; }
    public EntityModel Entity { get; set; }
    public string Tag { get; set; }
    public string Name { get; set; }
    public string Format { get; set ; }
    public string Color { get; set; }
    public string Config { get; set; }
}
