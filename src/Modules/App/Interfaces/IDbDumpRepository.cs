/*
 * Repository contract for DbDumpModel, adding nothing to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.App.Models;

namespace Sakura.Modules.App.Interfaces
{
	public interface IDbDumpRepository : IAsyncRepository<DbDumpModel>
	{
	}
}
