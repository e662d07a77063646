/*
 * Alarm repository that adds a lookup by long id to the generic async repository.
 */
using System.Threading.Tasks;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Alarm.Models;

namespace Sakura.Modules.Alarm.Interfaces
{
	public interface IAlarmRepository : IAsyncRepository<Models.AlarmModel>
	{
		Task<AlarmModel> GetAsync(long id);
	}
}
