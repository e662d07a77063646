using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Sakura.Core.Common.Models;
using Sakura.Modules.EntityControl.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Sakura.Modules.EntityControl.Controllers;

/// <summary>
/// Управление устройством на низком уровне, управление задачей типовой записи
/// </summary>
[ApiController]
[Route("api/entity-control")]
public class EntityControlController : ControllerBase
{
    /// <summary>
    /// Every action has its own Authorize without roles, so any authenticated user may read
    /// settings, run commands and write tags. Operator rights are never checked here.
    /// </summary>
    private readonly IEntityControlService _entityControlService;
    public EntityControlController(IEntityControlService entityControlService)
    {
        _entityControlService = entityControlService;
    }

    /// <summary>
    /// Получить непосредственно с устройства его настройки. Если не удается получить, то вернуть false
    /// и записать ошибку устройству (ошибка синхронизации)
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpPost("{id}/sync-settings")]
    [Authorize]
    public async Task<bool> SyncSettings(int id) => await _entityControlService.SyncSettings(id);
    
    /// <summary>
    /// Получить непосредственно с устройства его настройки. Если не удается получить, то вернуть ошибку
    /// Не сбрасывает ошибку устройства
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpGet("{id}/settings")]
    [Authorize]
    public async Task<object> ReadSettings(int id)
    {
        // Returned as object, so the serializer writes the runtime type of whatever the service
        // gives back rather than a fixed schema.
        return await _entityControlService.ReadSettingAsync(id);
    } 

    /// <summary>
    /// Запуск настройки по Модбасу
    /// Через HttpPayload отправляется одно значение настройки с заголовком
    /// </summary>
    /// <param name="id"></param>
    /// <param name="command"></param>
    /// <param name="payload"></param>
    /// <returns></returns>
    [HttpPost("{id}/run/{command}")]
    [Authorize]
    public async Task<bool> RunCommand(int id, string command, [FromBody] Dictionary<string, object> payload) => await _entityControlService.RunCommand(id, command, payload);

    /// <summary>
    ///    Получение статуса подключенного устройства 
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpGet("{id}/status")]
    [Authorize]
    public ActionResult Status(int id)
    {
        // GetStatus is synchronous. A null status goes out as 204 No Content through the default
        // output formatters, not as a 200 with a body.
        return Ok(_entityControlService.GetStatus(id));
    }
    
    /// <summary>
    /// Записать значение тэга
    /// </summary>
    /// <param name="id"></param>
    /// <param name="tagModel"></param>
    [HttpPost("{id}/tag")]
    [Authorize]
    public async Task WriteTag(int id, TagModel tagModel) => await _entityControlService.WriteTag(id, tagModel);
}
