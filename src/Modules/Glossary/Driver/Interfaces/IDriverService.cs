/*
 * Service contract for DriverModel joining IGlossaryService with IGlossarySynchronization.
 */
using Sakura.Modules.Glossary.Driver.Models;

namespace Sakura.Modules.Glossary.Driver.Interfaces
{
    public interface IDriverService : IGlossaryService<DriverModel>, IGlossarySynchronization
    {
    }
}
