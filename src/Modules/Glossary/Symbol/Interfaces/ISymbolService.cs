/*
 * Symbol glossary service that adds copying a symbol by int id.
 */
using System.Threading.Tasks;
using Sakura.Modules.Glossary.Symbol.Models;

namespace Sakura.Modules.Glossary.Symbol.Interfaces
{
    public interface ISymbolService: IGlossaryService<SymbolModel>
    {
		Task<SymbolModel> CopyAsync(int id);
    }
}
