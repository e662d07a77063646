/*
 * Repository contract for AlarmPriorityModel, adding no members to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.AlarmPriority.Models;

namespace Sakura.Modules.Glossary.AlarmPriority.Interfaces
{
    public interface IAlarmPriorityRepository : IAsyncRepository<AlarmPriorityModel>
    {
    }
}
