/*
 * Exposes trend metadata over HTTP under api/trend-meta, and every action needs an authenticated
 * caller. Reads go straight to the repository, while create, update and delete go through the
 * trend-meta service and return the model it gives back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Trend.Interfaces;
using Sakura.Modules.Trend.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace Sakura.Modules.Trend.Controllers
{
    [Route("api/trend-meta")]
    [ApiController]
    public class TrendMetaController : ControllerBase
    {
        private readonly ITrendMetaService _trendMetaService;
        private readonly ITrendMetaRepository _trendMetaRepository;
        public TrendMetaController
            (
            ITrendMetaService trendMetaService,
            ITrendMetaRepository trendMetaRepository
            )
        {
            _trendMetaService = trendMetaService;
            _trendMetaRepository = trendMetaRepository;
        }
        [HttpGet]
        [Authorize]
        public async Task<IEnumerable<TrendMetaModel>> Get()
        {
            // Sorts by IsActual descending, then by EntityId ascending, and loads the whole set
            // into one list with no paging.
            return await _trendMetaRepository.GetAsQueryable().OrderByDescending(u=>u.IsActual).ThenBy(u=>u.EntityId).ToListAsync();
        }
        [HttpGet("{id}")]
        [Authorize]
        public async Task<TrendMetaModel> Get(int id)
        {
            // Whatever the repository returns for an unknown id is passed back unchanged.
            return await _trendMetaRepository.GetAsync(id);
        }
        [HttpPost]
        [Authorize]
        public async Task<TrendMetaModel> Post([FromBody] TrendMetaModel data)
        {
            return await _trendMetaService.CreateAsync(data);
        }
        [HttpPut("{id}")]
        [Authorize]
        public async Task<TrendMetaModel> Put(int id, [FromBody] TrendMetaModel data)
        {
            // The route id and the body go to the service as separate arguments; this action does
            // not compare the id with the one in the body.
            return await _trendMetaService.UpdateAsync(id, data);
        }
        [HttpDelete("{id}")]
        [Authorize]
        public async Task<TrendMetaModel> Delete(int id)
        {
            return await _trendMetaService.DeleteAsync(id);
        }


    }
}
