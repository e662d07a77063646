/*
 * Builds a DbDumpModel from a sequence of table names passed as withTable.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.App.Models;

namespace Sakura.Modules.App.Interfaces
{
	public interface IBackupService
	{
		Task<DbDumpModel> CreateBackup(IEnumerable<string> withTable);
	}
}
