/*
 * ASN service that creates an ASN under a unit and applies targeted updates by ASN id, each
 * returning an AsnModel.
 */
using System.Threading.Tasks;
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Entity.Interfaces
{
    public interface IAsnService
    {
        Task<AsnModel> CreateAsync(int unitId, AsnModel asn);
        
        Task<AsnModel> UpdateAsync(int id, AsnModel asn);

        /// <summary>
        /// AsnState here is the Work, Repair and Verification enum from Entity.Models, not the
        /// ushort Core ASN state.
        /// </summary>
        Task<AsnModel> UpdateStateAsync(int id, AsnState asnState);

        Task<AsnModel> UpdateFuelTypeAsync(int id, int idFuelType);

        Task<AsnModel> UpdateFillingAlgorithm(int id, string algorithm);
        
        Task<AsnModel> UpdateRepairStateAsync(int id, string message, bool stateToRepair);

        Task<AsnModel> UpdateLastExternalNumberOperation(int id, uint number);
    }
}
