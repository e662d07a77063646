/*
 * Serves the partner directory under api/Partner. Reads go straight to the partner repository,
 * whose query loads each partner's contracts, their limits and each limit's fuel type. Writes go
 * through the partner service, which validates input, saves and records an event. Adding a
 * contract is nested under its partner's route.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;

using Sakura.Modules.Glossary.Partner.Interfaces;
using Sakura.Modules.Glossary.Partner.Models;

namespace Sakura.Modules.Glossary.Partner.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class PartnerController : ControllerBase
    {
        /// <summary>
        /// Writes and event recording go through this service.
        /// </summary>
        private IPartnerService partnerService;

        /// <summary>
        /// Reads go through this repository directly, skipping the service.
        /// </summary>
        private IPartnerRepository partnerRepository;

        public PartnerController(
            IPartnerService partnerService,   
            IPartnerRepository partnerRepository,
            ApplicationContext context
            )
        {
            this.partnerService = partnerService;
            this.partnerRepository = partnerRepository;
        }

        // GET: api/Partner
        [Authorize]
        [HttpGet]
        public async Task<IEnumerable<PartnerModel>> Get()
        {
            return await partnerRepository.GetAsync();
        }

        [Authorize]
        [HttpGet("{id}")]
        public async Task<PartnerModel> Get(int id)
        {
            // FirstOrDefaultAsync yields null for an unknown id, and ASP.NET Core then answers
            // with 204 No Content rather than 404.
            return await partnerRepository.GetAsync(id);
        }

        //CREATE
        [Authorize]
        [HttpPost]
        public async Task<PartnerModel> Create([FromBody] PartnerModel partner)
        {
            return await partnerService.CreateAsync(partner);
        }

        [Authorize]
        [HttpPost("{id}/contract")]
        public async Task<PartnerModel> AddContract(int id, [FromBody] ContractModel contract)
        {
            // The response is the whole partner reloaded with all its contracts, not the created
            // contract alone.
            return await partnerService.AddContract(id, contract);
        }

        //UPDATE
        [Authorize]
        [HttpPut("{id}")]
        public async Task<PartnerModel> Update(int id, [FromBody] PartnerModel partner)
        {
            return await partnerService.UpdateAsync(id, partner);
        }

        //DELETE
        [Authorize]
        [HttpDelete("{id}")]
        public async Task<PartnerModel> Delete(int id)
        {
            return await partnerService.DeleteAsync(id);
        }
    }
}
