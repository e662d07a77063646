/*
 * Exposes glossary meta records over HTTP at api/glossary-meta, and every action requires an
 * authenticated caller. Reads go straight to the repository and turn the stored JSON text of
 * Attributes and Config back into JSON objects before returning them. Writes, import and delete
 * are handed to the service, which serializes those fields and records events.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.GlossaryMeta.Interfaces;
using Sakura.Modules.GlossaryMeta.Models;

namespace Sakura.Modules.GlossaryMeta.Controllers
{
  [Route("api/glossary-meta"), ApiController]
  public class GlossaryMetaController : ControllerBase
  {
    private readonly IGlossaryMetaRepository _glossaryMetaRepository;
    private readonly IGlossaryMetaService _glossaryMetaService;

    public GlossaryMetaController(IGlossaryMetaRepository glossaryMetaRepository, IGlossaryMetaService glossaryMetaService)
    {
      _glossaryMetaRepository = glossaryMetaRepository;
      _glossaryMetaService = glossaryMetaService;
    }

    [HttpGet, Authorize]
    public async Task<IEnumerable<GlossaryMetaModel>> Get()
    {
      // Descending on a bool puts actual records first; within each group records are ordered by
      // Id.
      var data = await _glossaryMetaRepository.GetAsQueryable()
        .OrderByDescending(u => u.IsActual)
        .ThenBy(u => u.Id)
        .ToListAsync();

      data.ForEach(u =>
      {
        // The database holds these fields as JSON text, so the cast to string holds after loading.
        // Parsing them makes the response carry nested JSON rather than an escaped string.
        u.Attributes = JsonConvert.DeserializeObject((string)u.Attributes);
        u.Config = JsonConvert.DeserializeObject((string)u.Config);
      });
      return data;
    }

    [HttpGet("{id}"), Authorize]
    public async Task<GlossaryMetaModel> Get(int id)
    {
      // Parses the same two fields the list action parses, so both reads return one shape.
      var data = await _glossaryMetaRepository.GetAsync(id);
      data.Attributes = JsonConvert.DeserializeObject((string)data.Attributes);
      data.Config = JsonConvert.DeserializeObject((string)data.Config);

      return data;
    }

    /// <summary>
    /// The body may carry Attributes and Config as parsed JSON or as text; the service accepts
    /// either.
    /// </summary>
    [HttpPost, Authorize]
    public async Task<GlossaryMetaModel> Post([FromBody] GlossaryMetaModel glossaryMeta) => await _glossaryMetaService.CreateAsync(glossaryMeta);

    [HttpPost("import"), Authorize]
    public async Task<List<GlossaryMetaModel>> Import([FromBody] List<GlossaryMetaModel> items) => await _glossaryMetaService.ImportAsync(items);

    [HttpPut("{id}"), Authorize]
    public async Task<GlossaryMetaModel> Put(int id, [FromBody] GlossaryMetaModel glossaryMeta) => await _glossaryMetaService.UpdateAsync(id, glossaryMeta);

    [HttpDelete("{id}"), Authorize]
    public async Task<GlossaryMetaModel> Delete(int id) => await _glossaryMetaService.DeleteAsync(id);
  }
}
