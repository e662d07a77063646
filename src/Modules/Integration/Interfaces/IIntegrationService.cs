/*
 * Contract for creating, updating and deleting integration records, each returning an
 * IntegrationModel, with update and delete addressing the record by integer id.
 */
using System.Threading.Tasks;
using Sakura.Modules.Integration.Models;

namespace Sakura.Modules.Integration.Interfaces
{
    public interface IIntegrationService
    {
        Task<IntegrationModel> CreateAsync(IntegrationModel data);
        Task<IntegrationModel> UpdateAsync(int id, IntegrationModel data);
        Task<IntegrationModel> DeleteAsync(int id);
    }
}
