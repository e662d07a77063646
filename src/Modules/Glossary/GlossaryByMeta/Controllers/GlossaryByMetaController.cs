/*
 * Serves HTTP endpoints for glossary entries grouped under a meta id, and every endpoint requires
 * an authenticated user. Reads go straight to the repository and replace the stored Attributes
 * JSON text with parsed objects before returning. Create, import, update and delete are handed to
 * the service together with the meta id from the route.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.GlossaryByMeta.Interfaces;
using Sakura.Modules.Glossary.GlossaryByMeta.Models;

namespace Sakura.Modules.Glossary.GlossaryByMeta.Controllers;
[Route("api/glossary/by-meta")]
[ApiController]
public class GlossaryByMetaController : ControllerBase
{
  private readonly IGlossaryByMetaRepository _glossaryByMetaRepository;
  private readonly IGlossaryByMetaService _glossaryByMetaService;

  public GlossaryByMetaController(IGlossaryByMetaRepository glossaryByMetaRepository, IGlossaryByMetaService glossaryByMetaService)
  {
    _glossaryByMetaRepository = glossaryByMetaRepository;
    _glossaryByMetaService = glossaryByMetaService;
  }

  [HttpGet("{metaId}")]
  [Authorize]
  public async Task<IEnumerable<GlossaryByMetaModel>> Get(int metaId)
  {
    // Actual entries come first, then the rest, each group in ascending Id order, and only entries
    // of the requested meta are kept.
    var filter = _glossaryByMetaRepository.GetAsQueryable().OrderByDescending(u => u.IsActual).ThenBy(u => u.Id)
      .Where(u => u.GlossaryMetaId == metaId);

    var data = await filter.ToListAsync();

    // Attributes comes from the json column as text. Replacing it with the parsed JSON lets the
    // serializer emit a nested object instead of a quoted string.
    data.ForEach(u => { u.Attributes = JsonConvert.DeserializeObject((string)u.Attributes); });

    return data;
  }

  [HttpGet("{metaId}/{id}")]
  [Authorize]
  public async Task<GlossaryByMetaModel> Get(int metaId, int id)
  {
    var data = await _glossaryByMetaRepository.GetAsync(id);
    // A missing entry gives a null result instead of an exception.
    if (data == null) return null;
    data.Attributes = JsonConvert.DeserializeObject((string)data.Attributes);
    return data;
  }

  [HttpPost("{metaId}")]
  [Authorize]
  public async Task<GlossaryByMetaModel> Post(int metaId, [FromBody] GlossaryByMetaModel data)
  {
    return await _glossaryByMetaService.CreateAsync(metaId, data);
  }

  [HttpPost("{metaId}/import")]
  [Authorize]
  public async Task<List<GlossaryByMetaModel>> Import(int metaId, [FromBody] List<GlossaryByMetaModel> items)
  {
    return await _glossaryByMetaService.ImportAsync(metaId, items);
  }

  [HttpPut("{metaId}/{id}")]
  [Authorize]
  public async Task<GlossaryByMetaModel> Put(int metaId, int id, [FromBody] GlossaryByMetaModel data)
  {
    return await _glossaryByMetaService.UpdateAsync(metaId, id, data);
  }

  [HttpDelete("{metaId}/{id}")]
  [Authorize]
  public async Task<GlossaryByMetaModel> Delete(int metaId, int id)
  {
    return await _glossaryByMetaService.DeleteAsync(metaId, id);
  }
}
