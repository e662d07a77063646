/*
 * Holds an injected IExternalRequestService for the api/external-request-control route. The
 * class-level Authorize attribute means every action on this controller requires an authenticated
 * user.
 */
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Operation.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.EntityControl.Controllers;

/// <summary>
/// Добавление связок ассинхронной и аддитивной механики для ассинхронных устройств
/// </summary>
[Authorize]
[ApiController]
[Route("api/external-request-control")]
public class ExternalRequestControlController : ControllerBase
{
    private readonly IExternalRequestService _externalRequestService;


    public ExternalRequestControlController(IExternalRequestService externalRequestService)
    {
        _externalRequestService = externalRequestService;
    }
}
