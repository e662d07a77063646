/*
 * Exposes limit changes under api/Limit: raising the total volume, switching a limit on or off,
 * and soft deletion. Each action is a thin pass-through to the limit service, which loads the
 * limit, changes it, saves it and records an event.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Sakura.Core;
using Sakura.Modules.Glossary.Partner.Interfaces;
using Sakura.Modules.Glossary.Partner.Models;


namespace Sakura.Modules.Glossary.Partner.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class LimitController : ControllerBase
    {
        private ILimitService limitService;
        public LimitController(ILimitService limitService)
        {
            this.limitService = limitService;
        }

        //UPDATE 
        [Authorize]
        [HttpPut("{id}")]
        public async Task<LimitModel> IncreaseVolume(int id, float volume)
        {
            // The volume is a simple type without FromBody, so it binds from the query string; the
            // service rejects zero or negative values.
            return await limitService.IncreaseVolumeAsync(id, volume);
        }

        [Authorize]
        [HttpPut("{id}/state")]
        public async Task<LimitModel> UpdateState(int id, bool state)
        {
            // The state is also bound from the query string; true makes the limit usable for
            // reservations, and false makes them fail.
            return await limitService.UpdateStateAsync(id, state);
        }

        //DELETE  
        [Authorize]
        [HttpDelete("{id}")]
        public async Task<LimitModel> Delete(int id)
        {
            return await limitService.DeleteAsync(id);
        }
    }
}
