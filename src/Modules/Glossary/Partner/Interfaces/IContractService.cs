/*
 * Contract update and delete by int id; adding a contract is declared on
 * IPartnerService.AddContract.
 */
using System.Threading.Tasks;
using Sakura.Modules.Glossary.Partner.Models;

namespace Sakura.Modules.Glossary.Partner.Interfaces
{
    public interface IContractService
    {
        Task<ContractModel> UpdateAsync(int id, ContractModel contract);

        Task<ContractModel> DeleteAsync(int id);
    }
}
