/*
 * Repository contract for CarModel, with no members beyond IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Car.Models;

namespace Sakura.Modules.Glossary.Car.Interfaces
{
    public interface ICarRepository : IAsyncRepository<CarModel>
    {
    }
}
