/*
 * Administrator-only endpoints that bind database connection details from the query string into
 * IntegrationDatabaseConnectionModel. They hand those details to IIntegrationDatabaseService and
 * return its results unchanged. The controller holds no state of its own, so every call builds its
 * connection from the request alone.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Sakura.Modules.Integration.Interfaces;
using Sakura.Modules.Integration.Models;

namespace Sakura.Modules.Integration.Controllers
{
    [Route("api/integration/database")]
    [ApiController]
    public class IntegrationDatabaseController : ControllerBase
    {
        private readonly IIntegrationDatabaseService _integrationDatabaseService;

        public IntegrationDatabaseController(IIntegrationDatabaseService integrationDatabaseService)
        {
            _integrationDatabaseService = integrationDatabaseService;
        }

        [HttpGet("list")]
        [Authorize(Roles = "Administrator")]
        public async Task<List<string>> TestConnection([FromQuery] IntegrationDatabaseConnectionModel connection)
        {
            return await _integrationDatabaseService.GetDatabaseListAsync(connection);
        }

        [HttpGet("info")]
        [Authorize(Roles = "Administrator")]
        public async Task<List<IntegrationDatabaseInfoModel>> GetDatabaseInfo([FromQuery] IntegrationDatabaseConnectionModel connection)
        {
            return await _integrationDatabaseService.GetDatabaseInfoAsync(connection);
        }
    }
}
