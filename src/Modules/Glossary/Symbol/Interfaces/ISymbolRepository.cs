/*
 * Repository contract for SymbolModel, with no members beyond IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Symbol.Models;

namespace Sakura.Modules.Glossary.Symbol.Interfaces
{
    public interface ISymbolRepository : IAsyncRepository<SymbolModel>
    {
    }
}
