/*
 * Serves resource metadata: an authorized GET to api/Resource/meta returns, unchanged, the list
 * that IResourceService builds, in which each entry names a resource type and its attributes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Sakura.Modules.Resource.Interfaces;
using Sakura.Modules.Resource.Models;

namespace Sakura.Modules.Resource.Controllers;

[Route("api/[controller]")]
[ApiController]
public class ResourceController : ControllerBase
{
    private readonly IResourceService _resourceService;

    public ResourceController(IResourceService resourceService)
    {
        _resourceService = resourceService;
    }

    [HttpGet("meta")]
    [Authorize]
    public List<ResourceMetaModel> GetMetaAll()
    {
        return _resourceService.GetMeta();
    }
}
