/*
 * Exposes additive control actions over HTTP under api/additive-control/{id}. Each action passes
 * the route id straight to IAdditiveControlService and awaits it, returning no body; start also
 * passes the task from the request body. Control handover and start need the Operator role, while
 * launch, stop, pause and continue accept any authenticated user.
 */
using System.Threading.Tasks;
using Sakura.Core.Entity.Additive.Models;
using Sakura.Modules.EntityControl.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Sakura.Modules.EntityControl.Controllers;

/// <summary>
/// ApiController makes ASP.NET Core bind the start task from the JSON body and answer with a 400
/// response on model validation errors before the action runs.
/// </summary>
[ApiController]
[Route("api/additive-control")]
public class AdditiveControlController : ControllerBase
{
    private readonly IAdditiveControlService _additiveControlService;

    /// <summary>
    /// The service comes from dependency injection, and the controller keeps no other state.
    /// </summary>
    public AdditiveControlController(IAdditiveControlService additiveControlService)
    {
        _additiveControlService = additiveControlService;
    }
    
    [HttpPost("{id}/interception-control")]
    [Authorize(Roles = "Operator")]
    public async Task InterceptionControl(int id) => await _additiveControlService.InterceptionControl(id);
    
    [HttpPost("{id}/release-control")]
    [Authorize(Roles = "Operator")]
    public async Task ReleaseControl(int id) => await _additiveControlService.ReleaseControl(id);
    
    /// <summary>
    /// None of these actions catch anything, so any exception from the service reaches the ASP.NET
    /// Core pipeline unchanged.
    /// </summary>
    [HttpPost("{id}/decline-external-request-interception-control")]
    [Authorize(Roles = "Operator")]
    public async Task DeclineExternalRequestInterceptionControl(int id) => await _additiveControlService.DeclineExternalRequestInterceptionControl(id);
    
   /// <summary>
   /// Зажечь
   /// </summary>
   /// <param name="id">Id дозатора</param>
   /// <returns></returns>
    [HttpPost("{id}/start")]
    [Authorize(Roles = "Operator")]
    public async Task Start(int id, [FromBody] AdditiveTaskModel task) => await _additiveControlService.Start(id, task);
    
    /// <summary>
    /// Запустить
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/launch")]
    [Authorize]
    public async Task Launch(int id) => await _additiveControlService.Launch(id);
    
    /// <summary>
    /// Сбросить (Нетушить!)
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/stop")]
    [Authorize]
    public async Task Stop(int id) => await _additiveControlService.Stop(id);
    
    /// <summary>
    /// Заслонка
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/pause")]
    [Authorize]
    public async Task Pause(int id) => await _additiveControlService.Pause(id);
    
    /// <summary>
    /// Открыть
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/continue")]
    [Authorize]
    public async Task Continue(int id) => await _additiveControlService.Continue(id);

}
