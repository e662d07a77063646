/*
 * REST API for units. Reads go straight to the repository, and create, update, state changes and
 * delete go through the unit service. ASN creation goes through the ASN service, and execution
 * control goes through the unit control service. Any authenticated user can read units, change
 * state, resume execution or query status. Create, update, delete and ASN creation require the
 * Administrator role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Sakura.Core.Exceptions;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Glossary.Unit.Interfaces;
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Modules.Glossary.Unit.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class UnitController : ControllerBase
    {
        private readonly IUnitService _unitService;
        private readonly IAsnService _asnService;
        private readonly IUnitControlService _unitControlService;
        private readonly IUnitRepository _unitRepository;

        public UnitController(IUnitService unitService, IAsnService asnService, IUnitControlService unitControlService, IUnitRepository unitRepository)
        {
            _unitService = unitService;
            _asnService = asnService;
            _unitControlService = unitControlService;
            _unitRepository = unitRepository;
        }

        [HttpGet]
        [Authorize]
        public async Task<IEnumerable<UnitModel>> Get()
        {
            return await _unitRepository.GetAsync();
        }


        [HttpGet("{id}")]
        [Authorize]
        public async Task<ActionResult<UnitModel>> Get(int id)
        {
            var unit = await _unitRepository.GetAsync(id);
            // Missing units produce a plain 404 here, whereas Status throws
            // ObjectNotFoundException.
            if (unit == null) return NotFound();

            return unit;
        }


        [HttpPost]
        [Authorize(Roles= "Administrator")]
        public async Task<UnitModel> Create([FromBody] UnitModel unit)
        {
            return await _unitService.CreateAsync(unit);
        }

        [HttpPost("{unitId}/asn")]
        [Authorize(Roles = "Administrator")]
        public async Task<AsnModel> CreateAsn(int unitId, AsnModel asn)
        {
            return await _asnService.CreateAsync(unitId, asn);
        }

        [HttpPut("{id}")]
        [Authorize(Roles = "Administrator")]
        public async Task<UnitModel> Update(int id, [FromBody] UnitModel unit)
        {
            return await _unitService.UpdateAsync(id, unit);
        }


        [HttpPut("{id}/state")]
        [Authorize]
        public async Task<UnitModel> UpdateState(int id, UnitState state)
        {
            return await _unitService.UpdateStateAsync(id, state);
        }


        [HttpDelete("{id}")]
        [Authorize(Roles = "Administrator")]
        public async Task<ActionResult> Delete(int id, [FromQuery]bool force)
        {
            await _unitService.DeleteAsync(id, force);
            return NoContent();
        }


        [HttpPost("{id}/resume-execution")]
        [Authorize]
        public void ResumeExecution(int id)
        {
            _unitControlService.ResumeExecution(id);
        }

        [HttpGet("{id}/status")]
        [Authorize]
        public ActionResult Status(int id)
        {
            // The unit is looked up through the control service, not the repository, and a null
            // result there throws ObjectNotFoundException.
            var unit = _unitControlService.GetUnit(id);

            if (unit == null)
            {
                throw new ObjectNotFoundException();
            }

            // Whatever GetState returns is sent as the 200 response body.
            return Ok(unit.GetState());
        }
    }
}
