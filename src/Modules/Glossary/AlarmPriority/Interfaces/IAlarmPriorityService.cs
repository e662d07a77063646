/*
 * Service contract for AlarmPriorityModel, taking all members from IGlossaryService.
 */
using Sakura.Modules.Glossary.AlarmPriority.Models;

namespace Sakura.Modules.Glossary.AlarmPriority.Interfaces
{
    public interface IAlarmPriorityService : IGlossaryService<AlarmPriorityModel>
    {
    }
}
