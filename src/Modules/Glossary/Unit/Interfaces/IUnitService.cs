/*
 * Unit glossary service that adds a change of state to a UnitState value by id.
 */
using System.Threading.Tasks;
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Modules.Glossary.Unit.Interfaces
{
    public interface IUnitService : IGlossaryService<UnitModel>
    {
        Task<UnitModel> UpdateStateAsync(int id, UnitState state);
    }
}
