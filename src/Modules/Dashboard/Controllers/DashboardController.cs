/*
 * Exposes dashboards over HTTP at api/dashboard. Reads go directly to the repository. Create,
 * update and delete go through the dashboard service, which validates input, stamps times and
 * records events. Every action converts between the stored model and the DTO, so callers see
 * `Config` as JSON rather than as a string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Sakura.Core.Exceptions;
using Sakura.Modules.Dashboard.Dto;
using Sakura.Modules.Dashboard.Interfaces;

namespace Sakura.Modules.Dashboard.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DashboardController : ControllerBase
    {
        private readonly IDashboardRepository _dashboardRepository;
        private readonly IDashboardService _dashboardService;

        public DashboardController(
            IDashboardRepository dashboardRepository,
            IDashboardService dashboardService)
        {
            _dashboardRepository = dashboardRepository;
            _dashboardService = dashboardService;
        }

        /// <summary>
        /// Only administrators can list dashboards. Soft-deleted rows are excluded by the query
        /// filter that the module registers.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "Administrator")]
        public async Task<IEnumerable<DashboardModelView>> GetAll()
        {
            // Sorting is descending on the bool, so actual dashboards come first; within each
            // group they are ordered by ascending `Index`.
            var result = await _dashboardRepository
                .GetAsQueryable()
                .OrderByDescending(u => u.IsActual)
                .ThenBy(u => u.Index)
                .ToListAsync();

            return result.Select(u => new DashboardModelView(u));
        }

        [HttpGet("{id}")]
        [Authorize]
        public async Task<DashboardModelView> Get(int id)
        {
            // A missing id becomes `ObjectNotFoundException` instead of a null response.
            var result = await _dashboardRepository
                .GetAsync(id) ?? throw new ObjectNotFoundException();

            return new DashboardModelView(result);
        }

        [HttpPost]
        [Authorize]
        public async Task<DashboardModelView> Post([FromBody] DashboardModelView data)
        {
            // The service copies fields from the body but not `Id`, so the database assigns the
            // id.
            var result = await _dashboardService.CreateAsync(data.ToModel());
            return new DashboardModelView(result);
        }
        
        [HttpPut("{id}")]
        [Authorize]
        public async Task<DashboardModelView> Put(
            int id, 
            [FromBody] DashboardModelView data)
        {
            // The route `id` selects the record, and any `Id` in the body is ignored.
            var result = await _dashboardService.UpdateAsync(id, data.ToModel());
            return new DashboardModelView(result);
        }
        
        [HttpDelete("{id}")]
        [Authorize]
        public async Task<DashboardModelView> Delete(int id)
        {
            // This is a soft delete: the record is returned with `Deleted` set.
            var result = await _dashboardService.DeleteAsync(id);
            return new DashboardModelView(result);
        }
    }
}
