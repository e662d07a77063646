/*
 * Exposes contract update and delete under api/Contract, passing each request straight to the
 * injected contract service, which does validation, lookup, saving and event logging, and
 * returning the contract model it gives back.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Sakura.Core;
using Sakura.Modules.Glossary.Partner.Interfaces;
using Sakura.Modules.Glossary.Partner.Models;

namespace Sakura.Modules.Glossary.Partner.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ContractController : ControllerBase
    {
        private IContractService contractService;
        public ContractController(IContractService contractService) 
        {
            this.contractService = contractService; 
        }

        //UPDATE
        [Authorize]
        [HttpPut("{id}")]
        public async Task<ContractModel> Put(int id, [FromBody] ContractModel contract)
        {
            // The service adds only limits with Id 0 and ignores changes to limits already on the
            // contract.
            return await contractService.UpdateAsync(id, contract);
        }

        //DELETE
        [Authorize(Roles = "Storekeeper")]
        [HttpDelete("{id}")]
        public async Task<ContractModel> Delete(int id)
        {
            // This is the one action here limited to the Storekeeper role; the service only sets
            // MarkDeleted, so the row remains.
            return await contractService.DeleteAsync(id);
        }
    }
}
