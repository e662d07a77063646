/*
 * Gives EntityModel records the generic EFAsyncRepository operations over ApplicationContext. It
 * adds no behaviour beyond the base class.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Entity.Repositories;

public class EntityRepository : EFAsyncRepository<EntityModel, ApplicationContext>, IEntityRepository
{
    public EntityRepository(ApplicationContext context) : base(context)
    {
    }
}
