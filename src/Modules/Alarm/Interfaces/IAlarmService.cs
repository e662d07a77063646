/*
 * Acknowledges an alarm by long id and takes a free-text comment.
 */
using System.Threading.Tasks;

namespace Sakura.Modules.Alarm.Interfaces
{
    public interface IAlarmService
    {
        Task AckAlarm(long id, string comment);
    }
}
