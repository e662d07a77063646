using Sakura.Core.Unit;

namespace Sakura.Core.Locale
{
    /// <summary>
    /// Локализация для <see cref="StateUnit"/>.
    /// </summary>
    public class StateUnitLocale
    {
        /// <summary>
        /// Преобразовать состояния юнита в строку.
        /// </summary>
        /// <param name="value">Значение состояния.</param>
        /// <returns>Возвращает локализованную строку.</returns>
        public static string ToString(StateUnit value) =>
            value switch
            {
                StateUnit.Created => "Создан",
                StateUnit.Initialization => "Инициализация",
                StateUnit.InitializationFailed => "Ошибка инициализации",
                StateUnit.Execution => "Запущен",
                StateUnit.ExecutionWithoutChangingCycleCount => "Запущен, без изменения счётчика",
                StateUnit.ExecutionWithError => "Запущен с ошибками",
                StateUnit.Pause => "Приостановлен",
                StateUnit.Stopped => "Остановлен",
                _ => null
            };

        /// <summary>
        /// Преобразовать состояния юнита в строку.
        /// </summary>
        /// <param name="value">Значение состояния.</param>
        /// <returns>Возвращает локализованную строку.</returns>
        public static string ToString(string value)
        {
            // Enum.TryParse is case-sensitive here and also accepts numeric strings; an undefined
            // number parses but maps to null in the switch.
            if (System.Enum.TryParse(value, out StateUnit state))
                return ToString(state);

            // Null or unrecognised input returns null, the same as an unknown enum value.
            return default;
        }
    }
}
