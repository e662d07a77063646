/*
 * Imports a whole configuration; replaceExisting maps int ids to nullable int ids and may be
 * omitted as null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Configuration.Models;

namespace Sakura.Modules.Configuration.Interfaces
{
	public interface IConfigurationService
	{
		Task Import(ConfigurationModel configuration, Dictionary<int, int?> replaceExisting = null);
	}
}
