/*
 * Alarm priority glossary entry, with an optional ParentId and a Config string that the module
 * stores in a json column.
 */
namespace Sakura.Modules.Glossary.AlarmPriority.Models;

public class AlarmPriorityModel : GlossaryModel
{
  public int? ParentId { get; set; }
  
  public int Priority { get; set; }
  
  public string Name { get; set; }
  
  public string Color { get; set; }
  
  public string Description { get; set; }
  
  public string Config { get; set; }
}
