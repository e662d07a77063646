/*
 * Carries an entity and its additive operation info; the additive end-filling handler saves that
 * info under the entity's Id.
 */
using Sakura.Core.Entity.Additive.Models;
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Operation.Dto;

public class AdditiveEndFillingDto
{
    public AdditiveEndFillingDto(EntityModel entity, AdditiveOperationInfoModel operation)
    {
        Entity = entity;
        Operation = operation;
    }

    public EntityModel Entity { get; set; }

    public AdditiveOperationInfoModel Operation { get; set; }
}
