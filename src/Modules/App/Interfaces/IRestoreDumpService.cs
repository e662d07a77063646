/*
 * Restores the dump at pathToDump through the given database connection model.
 */
using System.Threading.Tasks;
using Sakura.Core.Common.Models;

namespace Sakura.Modules.App.Interfaces
{
	public interface IRestoreDumpService
	{
		Task RestoreDump(ConnectionToRestoreDatabaseModel connectionDatabase, string pathToDump);
	}
}
