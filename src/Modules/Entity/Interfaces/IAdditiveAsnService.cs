/*
 * Creates an additive ASN model under the unit with the given id.
 */
using System.Threading.Tasks;
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Entity.Interfaces
{
    public interface IAdditiveAsnService
    {
        Task<AdditiveAsnModel> CreateAsync(int unitId, AdditiveAsnModel data);
    }
}
