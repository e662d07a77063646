/*
 * Exposes alarm priorities over HTTP under api/alarm-priority, and every action requires
 * authorization. Reads go straight to the repository. Creating, bulk importing, updating and
 * deleting are delegated to the service. Each action returns whatever model or list the repository
 * or service produces as the response body.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Glossary.AlarmPriority.Interfaces;
using Sakura.Modules.Glossary.AlarmPriority.Models;
namespace Sakura.Modules.Glossary.AlarmPriority.Controllers
{
    [Route("api/alarm-priority")]
    [ApiController]
    public class AlarmPriorityController : ControllerBase
    {
        private readonly IAlarmPriorityService _alarmPriorityService;

        private readonly IAlarmPriorityRepository _alarmPriorityRepository;

        public AlarmPriorityController(IAlarmPriorityService alarmPriorityService, IAlarmPriorityRepository alarmPriorityRepository)
        {
            _alarmPriorityService = alarmPriorityService;
            _alarmPriorityRepository = alarmPriorityRepository;
        }

        [HttpGet]
        [Authorize]
        public async Task<IEnumerable<AlarmPriorityModel>> Get()
        {
            // Sorts by IsActual descending, then by Priority ascending among entries with equal
            // IsActual. The ordering is part of the query that ToListAsync executes.
            return await _alarmPriorityRepository.GetAsQueryable().OrderByDescending(u => u.IsActual).ThenBy(u => u.Priority)
                .ToListAsync();
        }

        [HttpGet("{id}")]
        [Authorize]
        public async Task<AlarmPriorityModel> Get(int id)
        {
            return await _alarmPriorityRepository.GetAsync(id);
        }

        [HttpPost]
        [Authorize]
        public async Task<AlarmPriorityModel> Post([FromBody]AlarmPriorityModel alarmPriority)
        {
            return await _alarmPriorityService.CreateAsync(alarmPriority);
        }
        
        /// <summary>
        /// Accepts a whole list in one request and returns the list that the service's ImportAsync
        /// produces.
        /// </summary>
        [HttpPost("import")]
        [Authorize]
        public async Task<List<AlarmPriorityModel>> Import([FromBody]List<AlarmPriorityModel> items)
        {
            return await _alarmPriorityService.ImportAsync(items);
        }

        [HttpPut("{id}")]
        [Authorize]
        public async Task<AlarmPriorityModel> Put(int id, [FromBody] AlarmPriorityModel alarmPriority)
        {
            // The id from the route and the model from the body are passed to the service
            // separately.
            return await _alarmPriorityService.UpdateAsync(id, alarmPriority);
        }

        [HttpDelete("{id}")]
        [Authorize]
        public async Task<AlarmPriorityModel> Delete(int id)
        {
            // The service is always called with false as its second argument.
            return await _alarmPriorityService.DeleteAsync(id, false);
        }
    }
}
