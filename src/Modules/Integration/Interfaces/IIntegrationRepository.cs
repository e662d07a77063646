/*
 * Repository contract for IntegrationModel, adding nothing to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Integration.Models;

namespace Sakura.Modules.Integration.Interfaces
{
    public interface IIntegrationRepository : IAsyncRepository<IntegrationModel>
    {
    }
}
