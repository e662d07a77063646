/*
 * Fuel type repository that inherits all of its data access from the generic EF async repository
 * over ApplicationContext, adding no members.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.FuelType.Models;

namespace Sakura.Modules.Glossary.FuelType.Repositories
{
    public class FuelTypeRepository : EFAsyncRepository<FuelTypeModel, ApplicationContext>, Interfaces.IFuelTypeRepository
    {
        public FuelTypeRepository(ApplicationContext context)
            : base(context) 
        { 
        }
    }
}
