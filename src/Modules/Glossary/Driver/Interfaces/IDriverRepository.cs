/*
 * Repository contract for DriverModel, with no members beyond IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Driver.Models;

namespace Sakura.Modules.Glossary.Driver.Interfaces
{
    public interface IDriverRepository : IAsyncRepository<DriverModel>
    {
    }
}
