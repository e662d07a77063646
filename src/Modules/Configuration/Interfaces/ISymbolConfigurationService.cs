/*
 * Imports symbols; unlike the other imports it takes no id map.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Glossary.Symbol.Models;

namespace Sakura.Modules.Configuration.Interfaces
{
	public interface ISymbolConfigurationService
	{
		Task Import(List<SymbolModel> data);
	}
}
