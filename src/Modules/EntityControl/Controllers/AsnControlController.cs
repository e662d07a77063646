using System.Threading.Tasks;
using Sakura.Core.Common.Models;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Operation.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Sakura.Modules.EntityControl.Controllers;

/// <summary>
/// Управление ассинхронной механикой устройства
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class AsnControlController : ControllerBase
{
    /// <summary>
    /// The route comes from the [controller] token and resolves to api/AsnControl, unlike the fixed
    /// kebab-case routes of the other controllers, so renaming the class changes the URL. There is
    /// no class-level Authorize: each action carries its own.
    /// </summary>
    private readonly IAsnControlService _asnControlService;

    public AsnControlController(IAsnControlService asnControlService)
    {
        _asnControlService = asnControlService;
    }

    /// <summary>
    /// Перехватить управление оборудованием до окончания выполнения текущего задания
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/interception-control")]
    [Authorize(Roles = "Operator")]
    public async Task InterceptionControl(int id) => await _asnControlService.InterceptionControl(id);
    /// <summary>
    /// Вернуть управление оборудованием в автомат
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/release-control")]
    [Authorize(Roles = "Operator")]
    public async Task ReleaseControl(int id) => await _asnControlService.ReleaseControl(id);
    
    /// <summary>
    /// Declines a pending external request to intercept control. Interception, release, this action
    /// and start need the Operator role. Stop, pause, continue, clear-error and service-mode accept
    /// any authenticated user.
    /// </summary>
    [HttpPost("{id}/decline-external-request-interception-control")]
    [Authorize(Roles = "Operator")]
    public async Task DeclineExternalRequestInterceptionControl(int id) => await _asnControlService.DeclineExternalRequestInterceptionControl(id);
    
    /// <summary>
    /// Запустить выполнение задания на дозирование
    /// </summary>
    /// <param name="id"></param>
    /// <param name="task"></param>
    /// <returns></returns>
    [HttpPost("{id}/start")]
    [Authorize(Roles = "Operator")]
    public async Task<TaskModel> Start(int id, [FromBody] AsnFillingTask task) => await _asnControlService.Start(id,task);
    /// <summary>
    /// Остановить выполнение задания на дозирование
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/stop")]
    [Authorize]
    public async Task Stop(int id) => await _asnControlService.Stop(id);
    /// <summary>
    /// Поставить задание на дозирование на паузу
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/pause")]
    [Authorize]
    public async Task Pause(int id) => await _asnControlService.Pause(id);
    
    
    /// <summary>
    /// Продолжить выполнение задания на дозирование
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/continue")]
    [Authorize]
    public async Task Continue(int id) => await _asnControlService.Continue(id);
    
    /// <summary>
    /// Очистка ошибки
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/clear-error")]
    [Authorize]
    public async Task ClearError(int id) => await _asnControlService.ClearError(id);
    
    /// <summary>
    /// В сервисном режиме: сработать дозатором
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPut("{id}/service-mode")]
    [Authorize]
    public async Task<ActionResult> ToggleServiceMode(int id)
    {
        // A service exception propagates before Ok is reached, so a 200 reply means the toggle
        // call completed. This is the only action here using PUT and an explicit ActionResult.
        await _asnControlService.ToggleServiceMode(id);
        return Ok();
    }
}
