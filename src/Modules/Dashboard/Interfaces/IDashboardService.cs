/*
 * Dashboard calls that create from a model and update or delete by int id, each returning a
 * DashboardModel.
 */
using System.Threading.Tasks;
using Sakura.Modules.Dashboard.Models;

namespace Sakura.Modules.Dashboard.Interfaces
{
    public interface IDashboardService
    {
        Task<DashboardModel> CreateAsync(DashboardModel data);

        Task<DashboardModel> UpdateAsync(int id, DashboardModel data);

        Task<DashboardModel> DeleteAsync(int id);
    }
}
