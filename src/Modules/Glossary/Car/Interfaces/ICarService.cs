/*
 * Service contract for CarModel joining IGlossaryService with IGlossarySynchronization.
 */
using Sakura.Modules.Glossary.Car.Models;

namespace Sakura.Modules.Glossary.Car.Interfaces
{
    public interface ICarService : IGlossaryService<CarModel>, IGlossarySynchronization
    {
    }
}
