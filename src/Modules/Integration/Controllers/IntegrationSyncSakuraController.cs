using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Sakura.Modules.Integration.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Sakura.Modules.Integration.Controllers
{
    [Route("api/integration/sync-sakura")]
    [ApiController]
    public class IntegrationSyncSakuraController : ControllerBase
    {    
        [HttpGet("test-connection")]
        [Authorize(Roles = "Administrator")]
        public async Task<ActionResult> TestConnection([FromQuery] IntegrationSyncSakuraModel config)
        {
            using var request = new HttpClient();
            
            var uri = config.Server + "/api/auth/current";
            request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);

            try
            {
                await request.GetStringAsync(uri);
            }
            catch (System.Exception ex)
            {
                return BadRequest(ex.Message);
            }

            return Ok();
        }
    }
}
