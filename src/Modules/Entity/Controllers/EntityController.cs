/*
 * Serves entities and their parent–child links as JSON over HTTP. Reads query the entity and
 * hierarchy repositories directly, and writes go through the entity service. Setting, Meta and
 * Config are handled as JSON text: writes take a JSON object from the body and turn it into a
 * compact string, and the children endpoint parses the stored text again before sending it. Every
 * action needs an authenticated user, and all writes need Administrator.
 */
using System.Dynamic;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sakura.Modules.Entity.Enums;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Modules.Entity.Controllers;

[Route("api/[controller]")]
[ApiController]
public class EntityController:ControllerBase
{
    private readonly IEntityRepository _entityRepository;
    private readonly IEntityHierarchyRepository _entityHierarchyRepository;
    private readonly IEntityService _entityService;

    public EntityController(IEntityRepository entityRepository,IEntityHierarchyRepository entityHierarchyRepository,IEntityService entityService)
    {
        _entityRepository = entityRepository;
        _entityHierarchyRepository = entityHierarchyRepository;
        _entityService = entityService;
    }

    [HttpGet]
    [Authorize]
    public async Task<IEnumerable<EntityModel>> GetAll()
    {
        return await _entityRepository.GetAsync();
    }
    
    [HttpGet("{id}")]
    [Authorize]
    public async Task<dynamic> Get(int id)
    {
        // Projects the entity and a few fields of its unit into an anonymous object, so the full
        // model graph is not serialized. An unknown id gives null rather than an exception.
        return await _entityRepository.GetAsMinimalQueryable()
            .Include(u=>u.Unit)
            .Select(u=>new {u.Id,u.Name, u.Type,u.UnitId,UnitName = u.Unit.Name,UnitState = u.Unit.State,UnitType = u.Unit.Type,u.Meta,u.Setting,u.Config})
            .FirstOrDefaultAsync(u => u.Id == id);
    }
    
    [HttpGet("hierarchy")]
    [Authorize]
    public async Task<List<EntityHierarchyModel>> GetHierarchy()
    {
        // Loads the ids first so that only links touching an entity from this repository's query
        // are returned. Contains is translated into an IN list, so an empty id list gives an empty
        // result.
        var entityIds = await _entityRepository.GetAsMinimalQueryable()
            .Select(u => u.Id).ToListAsync();

        return await _entityHierarchyRepository.GetAsMinimalQueryable().Where(u=>entityIds.Contains(u.ChildId) || entityIds.Contains(u.ParentId))
            .ToListAsync();
    }

    [HttpGet("{id}/children")]
    [Authorize]
    public async Task<ActionResult> GetEntityChildren(int id)
    {
        var links = await _entityHierarchyRepository.GetAsync(u=>u.ParentId == id);

        var childIds = links.Select(u => u.ChildId);

        // childIds is still a deferred projection over the loaded links, and it is used inside the
        // filter expression. If the parent has no links, the filter matches nothing.
        var children = await _entityRepository.GetAsync(u=>childIds.Any(v=>u.Id == v));

        // The three columns hold JSON text, so each one is parsed with Newtonsoft. This way they
        // are sent as nested JSON rather than as escaped strings.
        return Ok(children.Select(u=>new {u.Id,u.Type,u.Name, Setting = JsonConvert.DeserializeObject(u.Setting) ,Meta = JsonConvert.DeserializeObject(u.Meta) ,Config = JsonConvert.DeserializeObject(u.Config) }));
    }

    [HttpPost]
    [Authorize(Roles = "Administrator")]
    public async Task<EntityModel> Create([FromBody] EntityModel data)
    {
        // The unit id is taken from the body model itself, not from the route.
        return await _entityService.CreateAsync(data.UnitId,data);
    } 
    
    [HttpPut("{id}")]
    [Authorize(Roles = "Administrator")]
    public async Task<ActionResult> Update(int id,[FromBody] EntityModel data)
    {

        await _entityService.UpdateAsync(id,data);

        // Answers 202 with no body once the service call has finished.
        return StatusCode(202);
    }

    
    [HttpPut("{id}/settings")]
    [Authorize(Roles = "Administrator")]
    public async Task<ActionResult> UpdateSettings(int id,[FromBody]JObject? data)
    {
        // A missing or non-object body is rejected with 400 before the service is called.
        if (data == null)
        {
            return BadRequest();
        }
        
        // Formatting.None writes the object without indentation. For example, {"a": 1} is stored
        // as {"a":1}.
        await _entityService.UpdateSettingAsync(id, data.ToString(Formatting.None));

        return StatusCode(202);
    }
    
    [HttpPut("{id}/meta")]
    [Authorize(Roles = "Administrator")]
    public async Task<ActionResult> UpdateMeta(int id,[FromBody]JObject? data)
    {
        if (data == null)
        {
            return BadRequest();
        }
        
        await _entityService.UpdateMetaAsync(id, data.ToString(Formatting.None));

        return StatusCode(202);
    }
    
    [HttpPut("{id}/default-settings")]
    [Authorize(Roles = "Administrator")]
    public async Task<ActionResult> SetDefaultSettings(int id)
    {
        // Passes null instead of a JSON string through the same service call that UpdateSettings
        // uses.
        await _entityService.UpdateSettingAsync(id, null);

        return StatusCode(202);
    }
    
    [HttpDelete("{id}")]
    [Authorize(Roles = "Administrator")]
    public async Task<ActionResult> DestroyEntity(int id)
    {
        await _entityService.DeleteAsync(id);

        return NoContent();
    }
    
}
