/*
 * Creates, updates and soft-deletes partners and adds contracts to them. Each write validates the
 * input, checks that the partner exists where needed, saves through the repositories and records
 * an event. Adding a contract and updating a partner both reload the partner at the end, so the
 * caller gets the full partner with contracts, limits and fuel types, not just the saved entity.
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
    public class PartnerService : IPartnerService
    {
        private IPartnerRepository partnerRepository;
        private IContractRepository contractRepository;

        private IEventService eventService;  

        public PartnerService(
            IPartnerRepository partnerRepository,
            IContractRepository contractRepository,

            IEventService eventService)
        {
            this.partnerRepository = partnerRepository;
            this.contractRepository = contractRepository;
            
            this.eventService = eventService;
        }
        public async Task<PartnerModel> CreateAsync(PartnerModel partner)
        {
            // A partner must have a non-empty name.
            if (partner == null || string.IsNullOrEmpty(partner.Name)) throw new ArgumentException();

            partner = await partnerRepository.CreateAsync(partner);
            eventService.Add(EventAction.AddPartner, partner); 
            return partner;
        }

        public async Task<PartnerModel> AddContract(int id, ContractModel contract)
        {
            // Unlike the contract update, a new contract needs no number; it is rejected only if
            // it is null or has a limit with a negative TotalVolume.
            if (contract == null || 
                (contract.Limits != null && 
                contract.Limits.FirstOrDefault((u) => u.TotalVolume < 0) != null)) throw new ArgumentException();
            var partner = await partnerRepository.GetAsync(id);
            if (partner == null) throw new ObjectNotFoundException(); 
            
            // Any PartnerId in the body is overwritten, so the contract always joins the partner
            // named in the route.
            contract.PartnerId = id;
            
            contract = await contractRepository.CreateAsync(contract);
            eventService.Add(EventAction.AddContract, contract); 

            // This reload runs after the contract is saved, so the response includes the new
            // contract in the partner's contract list.
            return await partnerRepository.GetAsync(id);
        }


        public async Task<PartnerModel> UpdateAsync(int id, PartnerModel partner)
        {
            if (partner == null || string.IsNullOrEmpty(partner.Name)) throw new ArgumentException();

            var entity = await partnerRepository.GetAsync(id);
            if (entity == null) throw new ObjectNotFoundException(); 

            // Only name and description are copied, and the request's Contracts list is ignored;
            // contracts change only through their own endpoints.
            entity.Name = partner.Name;
            entity.Description = partner.Description;

            entity = await partnerRepository.UpdateAsync(entity);
            eventService.Add(EventAction.UpdatePartner, entity);

            // This reload returns the partner with its full contract, limit and fuel-type graph.
            return await partnerRepository.GetAsync(id);
        }

        public async Task<PartnerModel> DeleteAsync(int id)
        {
            var partner = await partnerRepository.GetAsync(id);
            if (partner == null) throw new ObjectNotFoundException();  

            // Only the partner is flagged; its contracts and limits keep MarkDeleted false.
            partner.MarkDeleted = true;

            partner = await partnerRepository.UpdateAsync(partner);
            eventService.Add(EventAction.DeletePartner, partner); 
            return partner;
        }


    }
}
