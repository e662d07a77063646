/*
 * Partner CRUD by int id, plus AddContract, which takes a partner id and a ContractModel and
 * returns a PartnerModel.
 */
using System.Threading.Tasks;
using Sakura.Modules.Glossary.Partner.Models;

namespace Sakura.Modules.Glossary.Partner.Interfaces
{
	public interface IPartnerService
	{
		Task<PartnerModel> CreateAsync(PartnerModel partner);

		Task<PartnerModel> AddContract(int id, ContractModel contract);
		
		Task<PartnerModel> UpdateAsync(int id, PartnerModel partner);
		
		Task<PartnerModel> DeleteAsync(int id);
    }
}
