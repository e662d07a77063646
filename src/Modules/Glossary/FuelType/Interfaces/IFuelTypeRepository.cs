/*
 * Repository contract for FuelTypeModel, adding nothing to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.FuelType.Models;

namespace Sakura.Modules.Glossary.FuelType.Interfaces
{
    public interface IFuelTypeRepository : IAsyncRepository<FuelTypeModel>
    {
    }
}
