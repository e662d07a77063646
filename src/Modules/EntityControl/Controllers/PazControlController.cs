using System.Threading.Tasks;
using Sakura.Core.Common.Models;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Operation.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Sakura.Modules.EntityControl.Controllers;

/// <summary>
/// Управление ПАЗ
/// </summary>
[ApiController]
[Route("api/paz-control")]
public class PazControlController : ControllerBase
{
    /// <summary>
    /// Manual and automatic switching, interception, release and decline all need the Operator
    /// role. Clearing an error needs only an authenticated user. There is no class-level Authorize,
    /// so an action added without its own attribute has no access check.
    /// </summary>
    private readonly IPazControlService _pazControlService;

    public PazControlController(IPazControlService pazControlService)
    {
        _pazControlService = pazControlService;
    }

    /// <summary>
    /// Перехватить управление оборудованием до окончания выполнения текущего задания
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/interception-control")]
    [Authorize(Roles = "Operator")]
    public async Task InterceptionControl(int id) => await _pazControlService.InterceptionControl(id);
    /// <summary>
    /// Вернуть управление оборудованием в автомат
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/release-control")]
    [Authorize(Roles = "Operator")]
    public async Task ReleaseControl(int id) => await _pazControlService.ReleaseControl(id);
    
    /// <summary>
    /// Declines a pending external request to intercept control of the safety interlock. It needs
    /// the Operator role, like interception and release.
    /// </summary>
    [HttpPost("{id}/decline-external-request-interception-control")]
    [Authorize(Roles = "Operator")]
    public async Task DeclineExternalRequestInterceptionControl(int id) => await _pazControlService.DeclineExternalRequestInterceptionControl(id);
    
    /// <summary>
    /// Очистка ошибки
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/clear-error")]
    [Authorize]
    public async Task ClearError(int id) => await _pazControlService.ClearError(id);
    
    
    /// <summary>
    /// Перевести ПАЗ в РУ
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/to-manual")]
    [Authorize(Roles = "Operator")]
    public async Task ToManual(int id) => await _pazControlService.ToManual(id);
    
    /// <summary>
    /// Перевести ПАЗ в АВ
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/from-manual")]
    [Authorize(Roles = "Operator")]
    public async Task FromManual(int id) => await _pazControlService.FromManual(id);
    
}
