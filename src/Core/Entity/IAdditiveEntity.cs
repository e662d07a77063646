/*
 * Control contract for an additive unit, built on the basic entity contract. A caller can take or
 * release control of commands, or decline an external request to take it. The caller can then set
 * a task with Start, run it with Launch, and stop, pause or resume it. Every command here is
 * asynchronous.
 */
using System.Threading.Tasks;
using Sakura.Core.Entity.Additive.Models;

namespace Sakura.Core.Entity;

public interface IAdditiveEntity<out TEntityModel> : IEntity<TEntityModel>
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
    ///     Запрашивает отказ от захвата управляющих команд
    /// </summary>
    /// <returns></returns>
    Task DeclineExternalRequestInterceptionControl();

    /// <summary>
    ///     Задает новое задание для добавки
    /// </summary>
    /// <param name="task">Задание</param>
    /// <returns></returns>
    Task Start(AdditiveTaskModel task);

    /// <summary>
    ///     Запускает текущее задание на добавку
    /// </summary>
    /// <returns></returns>
    Task Launch();

    /// <summary>
    ///     Запрашивает остановку добавки
    /// </summary>
    /// <returns></returns>
    Task Stop();

    /// <summary>
    ///     Запрашивает паузу добавки
    /// </summary>
    /// <returns></returns>
    Task Pause();

    /// <summary>
    ///     Запрашивает продолжение
    /// </summary>
    /// <returns></returns>
    Task Continue();
}
