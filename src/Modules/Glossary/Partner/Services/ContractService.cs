/*
 * Updates and soft-deletes contracts. An update validates the body, loads the stored contract,
 * copies over number and date, inserts any new limits through the limit repository, then saves the
 * contract and records events. Deletion only sets MarkDeleted, saves, and records an event.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Sakura.Core.Exceptions;
using Sakura.Modules.Glossary.Partner.Interfaces;
using Sakura.Modules.Glossary.Partner.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;

namespace Sakura.Modules.Glossary.Partner.Services
{
    public class ContractService : IContractService
    {
        private IContractRepository contractRepository;
        private ILimitRepository limitRepository;
        private IEventService eventService; 

        public ContractService(
        IContractRepository contractRepository, 
        ILimitRepository limitRepository,
        IEventService eventService)
        {
            this.contractRepository = contractRepository;
            this.limitRepository = limitRepository;
            this.eventService = eventService; 
        }

        public async Task<ContractModel> UpdateAsync(int id, ContractModel contract)
        {
            // The update is rejected before any database access if the contract is missing, has no
            // number, or any limit has a negative TotalVolume; for example, limits with totals 100
            // and -5 fail, while 0 is accepted.
            if (contract == null || string.IsNullOrEmpty(contract.Number) ||
                (contract.Limits != null &&
                contract.Limits.FirstOrDefault((u) => u.TotalVolume < 0) != null)) throw new ArgumentException();

            var entity = await contractRepository.GetAsync(id);
            if (entity == null) throw new ObjectNotFoundException(); 

            entity.Number = contract.Number;
            entity.Date = contract.Date;


            // Only limits without an id are new; those already on the contract keep their rows.
            if (contract.Limits != null && contract.Limits.Any((u) => u.Id == 0))
            {
                // The Select mutates each new limit to point at this contract, and ToList runs it
                // once so the changed objects are the ones saved and attached.
                var limits = contract.Limits.Where((u) => u.Id == 0).Select((u) => { u.ContractId = id;  return u; }).ToList();
                
                await limitRepository.AddRange(limits);
                // Appending to the loaded entity makes the returned contract include the new
                // limits alongside the existing ones.
                entity.Limits.AddRange(limits);
 
                eventService.Add(EventAction.AddLimit, limits); 
            }

            // The event records the entity returned by the save, which already includes any new
            // limits.
            entity = await contractRepository.UpdateAsync(entity);
            eventService.Add(EventAction.UpdateContract, entity); 
            return entity;
        }

        public async Task<ContractModel> DeleteAsync(int id)
        {
            // The limits stay unchanged when their contract is marked deleted.
            var contract = await contractRepository.GetAsync(id);
            if (contract == null) throw new ObjectNotFoundException();

            contract.MarkDeleted = true;

            contract = await contractRepository.UpdateAsync(contract);
            eventService.Add(EventAction.DeleteContract, contract); 
            return contract;
        }
    }
}
