/*
 * Passes imported symbols straight to the symbol service's bulk import; unlike the other importers
 * it takes no entity id mapping, so nothing in the symbols is rewritten.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Configuration.Interfaces;
using Sakura.Modules.Glossary.Symbol.Interfaces;
using Sakura.Modules.Glossary.Symbol.Models;

namespace Sakura.Modules.Configuration.Services;

public class SymbolConfigurationService : ISymbolConfigurationService
{
    private ISymbolService _symbolService;
    public SymbolConfigurationService(ISymbolService symbolService) => _symbolService = symbolService;

    public async Task Import(List<SymbolModel> data)
    {
        await _symbolService.ImportAsync(data);
    }
}
