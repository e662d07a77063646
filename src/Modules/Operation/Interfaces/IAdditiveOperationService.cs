/*
 * Contract that saves additive operation info for the entity with the given integer id and returns
 * the resulting operation model.
 */
using System.Threading.Tasks;
using Sakura.Core.Entity.Additive.Models;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Interfaces;

public interface IAdditiveOperationService
{
    Task<AdditiveOperationModel> SaveOperation(int entityId, AdditiveOperationInfoModel operation);
}
