/*
 * Repository contract for DashboardModel, adding nothing to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Dashboard.Models;

namespace Sakura.Modules.Dashboard.Interfaces
{
    public interface IDashboardRepository : IAsyncRepository<DashboardModel>
    {
    }
}
