/*
 * Holds a fuel type's name and description for templates; AsnDto builds one from its model only
 * when a fuel type is present.
 */
using Sakura.Modules.Glossary.FuelType.Models;

namespace Sakura.Core.Common.TemplateEngine.DTO;

public class FuelTypeDto
{
    public string Name { get; set; }
    public string Description { get; set; }

    public FuelTypeDto() { }
    public FuelTypeDto(FuelTypeModel fuelType)
    {
        Name = fuelType.Name;
        Description = fuelType.Description;
    }
}
