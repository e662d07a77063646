/*
 * Service contract for FuelTypeModel joining IGlossaryService and IGlossarySynchronization.
 */
using Sakura.Modules.Glossary.FuelType.Models;

namespace Sakura.Modules.Glossary.FuelType.Interfaces
{
    public interface IFuelTypeService : IGlossaryService<FuelTypeModel>, IGlossarySynchronization
    {
    }
}
