/*
 * Exposes authorized HTTP endpoints under api/glossary/symbol. Reads go straight to the symbol
 * repository, while create, import, copy, update and delete are passed to the symbol service, and
 * its result becomes the response body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Sakura.Modules.Glossary.Symbol.Interfaces;
using Sakura.Modules.Glossary.Symbol.Models;

namespace Sakura.Modules.Glossary.Symbol.Controllers;

[Route("api/glossary/symbol")]
[ApiController]
public class SymbolController : ControllerBase
{
    private readonly ISymbolRepository symbolRepository;
    private readonly ISymbolService symbolService;
    
    public SymbolController(ISymbolRepository symbolRepository, ISymbolService symbolService)
    {
        this.symbolRepository = symbolRepository;
        this.symbolService = symbolService;
    }

    [HttpGet, Authorize]
    public async Task<IEnumerable<SymbolModel>> Get()
    {
        // Actual symbols come first, then those with the lowest Id. For example, Ids 1 (not
        // actual), 2 (actual) and 3 (actual) come back as 2, 3, 1. The list is materialized before
        // it is returned.
        return await this.symbolRepository
            .GetAsQueryable()
            .OrderByDescending(u => u.IsActual)
            .ThenBy(u => u.Id)
            .ToListAsync();
    }
    
    [HttpGet("{id}"), Authorize]
    public async Task<SymbolModel> Get(int id)
    {
        return await this.symbolRepository.GetAsync(id);
    }
    
    [HttpPost, Authorize]
    public async Task<SymbolModel> Post([FromBody] SymbolModel data)
    {
        return await this.symbolService.CreateAsync(data);
    }

    /// <summary>
    /// The whole list arrives in one request body, and the service's returned list is sent back.
    /// </summary>
    [HttpPost("import"), Authorize]
    public async Task<List<SymbolModel>> Import([FromBody] List<SymbolModel> items)
    {
        return await this.symbolService.ImportAsync(items);
    }
    
    [HttpPost("{id}/copy"), Authorize]
    public async Task<SymbolModel> Copy(int id)
    {
        return await this.symbolService.CopyAsync(id);
    }

    [HttpPut("{id}"), Authorize]
    public async Task<SymbolModel> Put(int id, [FromBody] SymbolModel data)
    {
        return await this.symbolService.UpdateAsync(id, data);
    }


    [HttpDelete("{id}"), Authorize]
    public async Task<SymbolModel> Delete(int id)
    {
        // Passes false as the second argument, and the service decides what that flag means.
        return await this.symbolService.DeleteAsync(id, false);
    }
}
