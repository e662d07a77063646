/*
 * Driver repository that inherits all of its data access from the generic EF async repository over
 * ApplicationContext and adds nothing of its own.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Driver.Models;

namespace Sakura.Modules.Glossary.Driver.Repositories
{
    public class DriverRepository : EFAsyncRepository<DriverModel, ApplicationContext>, Interfaces.IDriverRepository
    {
        public DriverRepository(ApplicationContext context)
            : base(context) 
        { 
        }
    }
}
