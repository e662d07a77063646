/*
 * Control contract for an ASN unit, built on the basic entity contract. Besides taking, releasing
 * and declining control, it accepts a FillingTask through Start. It can also stop, pause, resume
 * and clear errors, all asynchronously. ToggleServiceMode and IsNotFilling are synchronous; the
 * toggle takes an optional flag and returns whether service mode is on.
 */
using System.Threading.Tasks;
using Sakura.Core.Unit.Common.Models;

namespace Sakura.Core.Entity;

public interface IAsnEntity<out TEntityModel> : IEntity<TEntityModel>
{
    /// <summary>
    ///     Запрашивает захват управляющих команд
    /// </summary>
    /// <returns></returns>
    Task InterceptionControl();

    /// <summary>
    ///     Запрашивает отказ от захвата управляющих команд
    /// </summary>
    /// <returns></returns>
    Task ReleaseControl();

    /// <summary>
    ///     Отклоняет внешний запрос на захват управляющих команд
    /// </summary>
    /// <returns></returns>
    Task DeclineExternalRequestInterceptionControl();

    /// <summary>
    ///     Задает новое задание для АСН
    /// </summary>
    /// <param name="fillingTask">Задание</param>
    /// <returns></returns>
    Task Start(FillingTask fillingTask);

    /// <summary>
    ///     Запрашивает остановку АСН
    /// </summary>
    /// <returns></returns>
    Task Stop();

    /// <summary>
    ///     Запрашивает паузу АСН
    /// </summary>
    /// <returns></returns>
    Task Pause();

    /// <summary>
    ///     Запрашивает продолжение
    /// </summary>
    /// <returns></returns>
    Task Continue();

    /// <summary>
    ///     Запрашивает сброс ошибки
    /// </summary>
    /// <returns></returns>
    Task ClearError();

    /// <summary>
    ///     Переключает сервисный режим
    /// </summary>
    /// <returns>Включен ли сервисный</returns>
    bool ToggleServiceMode(bool? on = null);

    /// <summary>
    ///     Проверяет, что сейчас не идет юнит не занят
    /// </summary>
    /// <returns></returns>
    bool IsNotFilling();
}
