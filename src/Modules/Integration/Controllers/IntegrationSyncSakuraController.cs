/*
 * Checks whether a remote server accepts a bearer token by calling its current-user endpoint with
 * a new HttpClient. Any exception becomes a 400 carrying its message, and success becomes an empty
 * 200.
 */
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
            using var httpClient = new HttpClient();
            
            // Server is concatenated as given, so Server "srv" gives "srv/api/auth/current".
            var uri = config.Server + "/api/auth/current";
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);

            try
            {
                // The body is discarded. GetStringAsync throws on a non-success status, so a
                // rejected token also ends in the catch.
                await httpClient.GetStringAsync(uri);
            }
            catch (System.Exception ex)
            {
                return BadRequest(ex.Message);
            }

            return Ok();
        }
    }
}
