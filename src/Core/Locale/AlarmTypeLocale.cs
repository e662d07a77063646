using Sakura.Core.Common.Models;

namespace Sakura.Core.Locale
{
    /// <summary>
    /// Локализация для <see cref="AlarmType"/>.
    /// </summary>
    public class AlarmTypeLocale
    {
        /// <summary>
        /// Преобразовать тип сигнала в строку.
        /// </summary>
        /// <param name="value">Значение типа.</param>
        /// <returns>Возвращает локализованную строку.</returns>
        public static string ToString(AlarmType value) =>
            value switch
            {
                AlarmType.Info => "Информация",
                AlarmType.Warning => "Предупреждение",
                AlarmType.Error => "Ошибка",
                _ => null
            };
    }
}
