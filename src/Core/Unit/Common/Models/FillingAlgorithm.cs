namespace Sakura.Core.Unit.Common.Models
{
    /// <summary>
    /// Перечисление типов алгоритмов наполнения
    /// </summary>
    public enum FillingAlgorithm
    {
        /// <summary>
        /// Дозирующее с корректировкой по сравнению текущего объёма с заданной дозой наката.
        /// </summary>
        ByVolumeDose = 0x0000,
        
        /// <summary>
        /// Дозирующее по импульсному сигналу датчика налива (по подсчету и объему импульсов в дискреты).
        /// </summary>
        ByCutOff = 0x0001,

        /// <summary>
        /// Дозирующее по массовой дозе.
        /// </summary>
        ByMassDose = 0x0002,
    }
}
