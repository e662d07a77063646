/*
 * Administrator-only REST endpoints for integration records. Reads go straight to the repository,
 * while writes go through the service. Every record leaving the controller is wrapped in an
 * IntegrationModelView, and incoming bodies are turned back into models with ToModel. Only Create
 * opens an explicit transaction on the shared ApplicationContext, so Update and Delete rely on
 * whatever the service itself does.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Modules.Integration.Dto;
using Sakura.Modules.Integration.Interfaces;

namespace Sakura.Modules.Integration.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class IntegrationController : ControllerBase
    {
        private readonly ApplicationContext _context;
        private readonly IIntegrationRepository _integrationRepository;
        private readonly IIntegrationService _integrationService;

        public IntegrationController(ApplicationContext context, IIntegrationRepository integrationRepository, IIntegrationService integrationService)
        {
            _context = context;
            _integrationRepository = integrationRepository;
            _integrationService = integrationService;
        }

        [HttpGet]
        [Authorize(Roles = "Administrator")]
        public  async Task<IEnumerable<IntegrationModelView>> GetAll()
        {
            // Records with IsActual true come first, because descending order puts true before
            // false, and ties are sorted by Type ascending. ToListAsync loads the rows before the
            // Select, so the view-model constructor runs in memory and is not translated to SQL.
            var result = await _integrationRepository.GetAsQueryable().OrderByDescending(u => u.IsActual).ThenBy(u => u.Type).ToListAsync();
            return result.Select(u => new IntegrationModelView(u));
        }

        [HttpGet("{id:int}")]
        [Authorize(Roles = "Administrator")]
        public async Task<IntegrationModelView> GetSingle(int id)
        {
            var result = await _integrationRepository.GetAsync(id);
            return new IntegrationModelView(result);
        }

        [HttpPost]
        [Authorize(Roles = "Administrator")]
        public async Task<IntegrationModelView> Create([FromBody] IntegrationModelView data)
        {
            // The transaction belongs to the same context the service is expected to use. Because
            // of await using, if CreateAsync throws, the commit is skipped and disposal rolls back
            // the uncommitted transaction.
            await using IDbContextTransaction transaction = await _context.Database.BeginTransactionAsync();
            var result = await _integrationService.CreateAsync(data.ToModel());
            await transaction.CommitAsync();
            return new IntegrationModelView(result);
        }

        [HttpPut("{id:int}")]
        [Authorize(Roles = "Administrator")]
        public async Task<IntegrationModelView> Update(int id, [FromBody] IntegrationModelView data)
        {
            // The id from the route and the converted body are passed separately, so the service
            // decides which record the body applies to.
            var result = await _integrationService.UpdateAsync(id, data.ToModel());
            return new IntegrationModelView(result);
        }

        [HttpDelete("{id:int}")]
        [Authorize(Roles = "Administrator")]
        public async Task<ActionResult> Delete(int id)
        {
            await _integrationService.DeleteAsync(id);
            // Returns 204 with an empty body instead of the deleted record.
            return NoContent();
        }
    }
}
