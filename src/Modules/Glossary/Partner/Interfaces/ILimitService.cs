/*
 * Limit operations: toggle state, increase, reserve or fix volumes given as float, and delete;
 * FixedVolume takes a TaskOutModel instead of a limit id.
 */
using System.Threading.Tasks;
using Sakura.Modules.Glossary.Partner.Models;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Glossary.Partner.Interfaces
{
    public interface ILimitService
    {
        Task<LimitModel> UpdateStateAsync(int id, bool state);

        Task<LimitModel> IncreaseVolumeAsync(int id, float volume);

        Task<LimitModel> DeleteAsync(int id);

        Task<LimitModel> ReserveVolume(int id, float volume);

        Task<LimitModel> FixedVolume(TaskOutModel task);
    }
}
