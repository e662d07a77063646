/*
 * Base contract for a unit that talks to a physical device. It covers setup with an optional
 * transport, reading current and last data, settings and metadata updates, named commands with a
 * payload, tag writes and cleanup.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Core.Common.Models;
using Sakura.Core.Unit.Common.Transport;
using Sakura.Modules.Entity.Models;

namespace Sakura.Core.Entity;

public interface IEntity<out TEntityModel>
{
    /// <summary>
    ///     Инициализирует установку для взаимодействия с физическим объектом
    /// </summary>
    /// <param name="transport">Объект транспорта</param>
    void Setup(ITransport transport = null);

    /// <summary>
    ///     Считывает данные об установке
    /// </summary>
    /// <returns>Модель установки</returns>
    TEntityModel Read();

    Task<bool> UpdateSettings(EntityModel entityModel = null);
    Dictionary<string, object> ReadSettings();
    void UpdateMeta(EntityModel entityModel);
    void Cleanup();
    TEntityModel GetLastData();
    /// <summary>
    /// Returns whether the named command ran, and the payload may be omitted.
    /// </summary>
    Task<bool> RunCommand(string commandName, Dictionary<string, object> payload = null);
    Task WriteTag(TagModel tag);
}
