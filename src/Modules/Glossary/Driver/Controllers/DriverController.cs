/*
 * Exposes drivers over HTTP to authorized callers. Reads go straight to the repository, and writes
 * go through the driver service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Driver.Interfaces;
using Sakura.Modules.Glossary.Driver.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Sakura.Modules.Glossary.Driver.Controllers
{
    /// <summary>
    /// [controller] is replaced by the class name without its Controller suffix, so routes start at
    /// api/Driver.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class DriverController : ControllerBase
    {
        private IDriverService driverService;
        private IDriverRepository driverRepository;

        public DriverController(IDriverService driverService, IDriverRepository driverRepository)
        {
            this.driverService = driverService;
            this.driverRepository = driverRepository;
        }

        [HttpGet]
        [Authorize]
        public async Task<IEnumerable<DriverModel>> Get()
        {
            // Actual drivers come first, because sorting the bool in descending order puts true
            // before false, and each group is then ordered by name.
            return await driverRepository.GetAsQueryable().OrderByDescending(u => u.IsActual).ThenBy(u => u.Name).ToListAsync();
        }

        /// <summary>
        /// Overload of Get; the {id} template tells the two routes apart.
        /// </summary>
        [HttpGet("{id}")]
        [Authorize]
        public async Task<DriverModel> Get(int id)
        {
            return await driverRepository.GetAsync(id);
        }

        [HttpPost]
        [Authorize]
        public async Task<DriverModel> Post([FromBody] DriverModel driver)
        {
            // Create, import and update go through the service rather than the repository.
            return await driverService.CreateAsync(driver);
        }

        [HttpPost("import")]
        [Authorize]
        public async Task<List<DriverModel>> Import([FromBody] List<DriverModel> items)
        {
            return await driverService.ImportAsync(items);
        }

        [HttpPut("{id}")]
        [Authorize]
        public async Task<DriverModel> Put(int id, [FromBody] DriverModel driver)
        {
            return await driverService.UpdateAsync(id, driver);
        }

        [HttpDelete("{id}")]
        [Authorize]
        public async Task<DriverModel> Delete(int id)
        {
            // force is always false from this endpoint.
            return await driverService.DeleteAsync(id, false);
        }
    }
}
