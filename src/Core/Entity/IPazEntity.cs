/*
 * Control contract for IPazEntity units, built on the basic entity contract. It lets a caller
 * take, release or decline control of commands, switch into and out of manual mode, and clear
 * errors, all asynchronously.
 */
using System.Threading.Tasks;

namespace Sakura.Core.Entity;

public interface IPazEntity<out TEntityModel> : IEntity<TEntityModel>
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
    ///     Запрашивает перевод в ручной режим
    /// </summary>
    /// <returns></returns>
    Task ToManual();

    /// <summary>
    ///     Запрашивает выход из ручного режима
    /// </summary>
    /// <returns></returns>
    Task FromManual();

    /// <summary>
    ///     Запрашивает сброс ошибки
    /// </summary>
    /// <returns></returns>
    Task ClearError();
}
