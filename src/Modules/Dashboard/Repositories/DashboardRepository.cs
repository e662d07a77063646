/*
 * Dashboard repository that adds nothing to the generic EF repository over `ApplicationContext`;
 * it exists so it can be injected under its own interface.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Dashboard.Interfaces;
using Sakura.Modules.Dashboard.Models;

namespace Sakura.Modules.Dashboard.Repositories;

public class DashboardRepository : EFAsyncRepository<DashboardModel, ApplicationContext>, IDashboardRepository
{
    public DashboardRepository(ApplicationContext context) : base(context)
    {
    }
}
