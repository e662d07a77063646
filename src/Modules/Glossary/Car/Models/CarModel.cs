/*
 * Car glossary entry with access card id, brand, number and trailer number fields.
 */
namespace Sakura.Modules.Glossary.Car.Models;

public class CarModel : GlossaryModel
{
  public string AccessCardId { get; set; }
  
  public string Brand { get; set; }
  
  public string Number { get; set; }
  
  public string TrailerNumber { get; set; }
}
