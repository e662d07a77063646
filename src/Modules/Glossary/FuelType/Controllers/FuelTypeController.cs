/*
 * Exposes fuel types as a REST resource under api/FuelType, and every action requires an
 * authorized user. Reads go straight to the repository. Create, import, update and delete go
 * through IFuelTypeService, which checks the Name and logs events. Requests and responses use
 * FuelTypeModelView, which converts Config between free JSON and the stored string.
 */
using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Authorization;

using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Glossary.FuelType.Interfaces;
using FuelTypeModelView = Sakura.Modules.Glossary.FuelType.Dto.FuelTypeModelView;
using FuelTypeModel = Sakura.Modules.Glossary.FuelType.Models.FuelTypeModel;

namespace Sakura.Modules.Glossary.FuelType.Controllers
{
    /// <summary>
    /// Контроллер для управления типами топлива
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class FuelTypeController : ControllerBase
    {
        private readonly IFuelTypeService _fuelTypeService;
        private readonly IFuelTypeRepository _fuelTypeRepository;

        public FuelTypeController(IFuelTypeService fuelTypeService, IFuelTypeRepository fuelTypeRepository)
        {
            _fuelTypeService = fuelTypeService;
            _fuelTypeRepository = fuelTypeRepository;
        }

        [HttpGet]
        [Authorize]
        public async Task<IEnumerable<FuelTypeModelView>> Get()
        {
            // Lists actual fuel types first, since descending order on a bool puts true before
            // false, and then sorts each group by Name.
            var result = await _fuelTypeRepository.GetAsQueryable().OrderByDescending(u=> u.IsActual ).ThenBy( u => u.Name).ToListAsync();
            return result.Select(u => new FuelTypeModelView(u));
        }

        [HttpGet("{id}")]
        [Authorize]
        public async Task<ActionResult<FuelTypeModelView>> Get(int id)
        {
            // Missing Id yields a 404 response rather than an exception.
            var result = await _fuelTypeRepository.GetAsync(id);
            if (result == null)
            {
                return NotFound();
            }
            return new FuelTypeModelView(result);
        }

        [HttpPost]
        [Authorize]
        public async Task<FuelTypeModelView> Create([FromBody] FuelTypeModelView data)
        {
            // ToModel serializes Config to text. The service builds a new entity, so any Id in the
            // body is ignored and the database assigns one.
            var result = await _fuelTypeService.CreateAsync(data.ToModel());
            return new FuelTypeModelView(result);
        }

        [HttpPost("import")]
        [Authorize]
        public async Task<IEnumerable<FuelTypeModelView>> Import([FromBody] List<FuelTypeModelView> items)
        {
            // All views are converted before the service runs, and the service saves them one by
            // one in body order.
            List<FuelTypeModel> data = items.Select( u => u.ToModel()).ToList();
            var result = await _fuelTypeService.ImportAsync(data);
            return result.Select(u => new FuelTypeModelView(u));
        }

        [HttpPut("{id}")]
        [Authorize]
        public async Task<FuelTypeModelView> Update(int id, [FromBody] FuelTypeModelView data)
        {
            // The route id picks the row to change; the Id inside the body is not used for the
            // lookup.
            var result = await _fuelTypeService.UpdateAsync(id, data.ToModel());
            return new FuelTypeModelView(result);
        }

        [HttpDelete("{id}")]
        [Authorize]
        public async Task Delete(int id)
        {
            // Passes force as false; the service marks the row deleted, and the action responds
            // with no body.
            await _fuelTypeService.DeleteAsync(id, false);
        }
    }
}
