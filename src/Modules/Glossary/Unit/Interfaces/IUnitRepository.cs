/*
 * Unit repository that adds GetActiveUnitAsync, which returns a list of UnitModel.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Modules.Glossary.Unit.Interfaces
{
    public interface IUnitRepository : IAsyncRepository<UnitModel>
    {
        Task<List<UnitModel>> GetActiveUnitAsync();
    }
}
