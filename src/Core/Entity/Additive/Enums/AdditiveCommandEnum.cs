namespace Sakura.Core.Entity.Additive.Enums;

/// <summary>
///     Команды в состоянии управления задания к добавке
/// </summary>
public enum AdditiveCommandEnum
{
    /// <summary>
    ///     Остановить выполнения задания
    /// </summary>
    Stop = 0,

    /// <summary>
    ///     Сформировать задания
    /// </summary>
    Set = 1,

    /// <summary>
    ///     Запустить задание
    /// </summary>
    Start = 2,

    /// <summary>
    ///     Пауза выполнения задания
    /// </summary>
    Pause = 3,

    /// <summary>
    ///     Продолжить выполнения задания
    /// </summary>
    Resume = 4,

    /// <summary>
    ///     Дозированная добавка завершена или сбой
    /// </summary>
    Confirm = 5
}
