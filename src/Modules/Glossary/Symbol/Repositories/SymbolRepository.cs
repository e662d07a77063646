/*
 * Symbol repository over the application's EF context, adding no members beyond the inherited
 * generic async repository.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Symbol.Interfaces;
using Sakura.Modules.Glossary.Symbol.Models;

namespace Sakura.Modules.Glossary.Symbol.Repositories;

public class SymbolRepository : EFAsyncRepository<SymbolModel, ApplicationContext>, ISymbolRepository
{
    public SymbolRepository(ApplicationContext context) : base(context)
    { }
}
