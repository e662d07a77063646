using Sakura.Core.Entity.Additive.Enums;

namespace Sakura.Core.Entity.Additive.Models
{
    /// <summary>
    /// Задача для дозатора
    /// </summary>
    public class AdditiveTaskModel
    {
        /// <summary>
        /// Режим
        /// </summary>
        public AdditiveModeEnum Mode { get; set; }

        /// <summary>
        /// Доза
        /// </summary>
        public float? Dose { get; set; }

        /// <summary>
        /// Скорость
        /// </summary>
        public float? Speed { get; set; }
    } // End of Class
} // End of Namespace
