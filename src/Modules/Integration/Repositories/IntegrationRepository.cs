/*
 * Gives integration records the shared async EF repository operations over ApplicationContext
 * through IIntegrationRepository, adding no members of its own.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Integration.Interfaces;
using Sakura.Modules.Integration.Models;

namespace Sakura.Modules.Integration.Repositories;

public class IntegrationRepository : 
    EFAsyncRepository<IntegrationModel, ApplicationContext>,
    IIntegrationRepository
{
    public IntegrationRepository(ApplicationContext context) : base(context)
    {
    }
}
