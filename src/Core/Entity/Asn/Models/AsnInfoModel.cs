using Sakura.Core.Entity.Asn.Enums;
using Sakura.Core.Unit.Common.Models;
using System;
using System.Linq;
using System.Text;

namespace Sakura.Core.Entity.Asn.Models
{
    /// <summary>
    /// Decoded live readings of the operation in progress. Property types fix the ToBytes layout,
    /// so widening one changes every later offset.
    /// </summary>
    public class AsnInfoModel
    {
        /// <summary>
        ///     Сумматор объема
        /// </summary>
        public double SumVolume { get; set; }
        /// <summary>
        ///     Сумматор массы
        /// </summary>
        public double SumMass { get; set; }
        /// <summary>
        ///     Коэффициент преобразования СУИТ в<br />
        ///     m3*1000 для Volume<br />
        ///     kg*1000 для Mass
        /// </summary>
        public double CalibrationFactor { get; set; }
        /// <summary>
        ///     Объемный расход
        /// </summary>
        public float VolumeFlow { get; set; }
        /// <summary>
        ///     Массовый расход
        /// </summary>
        public float MassFlow { get; set; }
        /// <summary>
        ///     Плотность
        /// </summary>
        public float Density { get; set; }
        /// <summary>
        ///     Температура
        /// </summary>
        public float Temperature { get; set; }
        /// <summary>
        ///     Давление
        /// </summary>
        public float Pressure { get; set; }
        /// <summary>
        ///     Текущий объем выданный в операции
        /// </summary>
        public float CurrVolume { get; set; }
        /// <summary>
        ///     Текущая масса выданная в операции
        /// </summary>
        public float CurrMass { get; set; }
        /// <summary>
        ///     Текущая доза выданная в операции
        /// </summary>
        public float CurrDose { get; set; }
        /// <summary>
        ///     Номер последней операции
        /// </summary>
        public uint LastOperationNumber { get; set; }
        /// <summary>
        ///     Состояние выполнения операции
        /// </summary>
        public AsnState State { get; set; }
        /// <summary>
        ///     Номер текущего алгоритма
        /// </summary>
        public ushort CurrentState { get; set; }
        /// <summary>
        ///     Источник управления
        /// </summary>
        public SourceControl Source { get; set; }
        /// <summary>
        ///     Номер выполняемого алгоритма
        /// </summary>
        public ushort Algorithm { get; set; }
        /// <summary>
        ///     Тип операции
        /// </summary>
        public TypeOfOperation OperationType { get; set; }
        /// <summary>
        ///     Номер последнего события
        /// </summary>
        public uint NumberOfLastEvent { get; set; }
        /// <summary>
        ///     Код ошибки
        /// </summary>
        public ushort ErrorCode { get; set; }
        /// <summary>
        ///     Код ошибки 1
        /// </summary>
        public ushort ErrorHistory1 { get; set; }
        /// <summary>
        ///     Код ошибки 2
        /// </summary>
        public ushort ErrorHistory2 { get; set; }
        /// <summary>
        ///     Код ошибки 3
        /// </summary>
        public ushort ErrorHistory3 { get; set; }
        /// <summary>
        ///     Код ошибки 4
        /// </summary>
        public ushort ErrorHistory4 { get; set; }
        /// <summary>
        ///     Код ошибки 5
        /// </summary>
        public ushort ErrorHistory5 { get; set; }
        /// <summary>
        /// Produces 86 bytes. Three doubles take 0–23, eight floats 24–55 and LastOperationNumber
        /// 56–59. State, CurrentState, Source, Algorithm and OperationType take 60–69,
        /// NumberOfLastEvent 70–73, ErrorCode 74–75 and the five history codes 76–85.
        /// </summary>
        public byte[] ToBytes()
        {
            // Each enum is cast to ushort, so it always takes two bytes whatever its underlying
            // type. Values above 65535 would be truncated. BitConverter uses host byte order.
            return BitConverter.GetBytes(SumVolume)
                .Concat(BitConverter.GetBytes(SumMass))
                .Concat(BitConverter.GetBytes(CalibrationFactor))
                .Concat(BitConverter.GetBytes(VolumeFlow))
                .Concat(BitConverter.GetBytes(MassFlow))
                .Concat(BitConverter.GetBytes(Density))
                .Concat(BitConverter.GetBytes(Temperature))
                .Concat(BitConverter.GetBytes(Pressure))
                .Concat(BitConverter.GetBytes(CurrVolume))
                .Concat(BitConverter.GetBytes(CurrMass))
                .Concat(BitConverter.GetBytes(CurrDose))
                .Concat(BitConverter.GetBytes(LastOperationNumber))
                .Concat(BitConverter.GetBytes((ushort)State))
                .Concat(BitConverter.GetBytes(CurrentState))
                .Concat(BitConverter.GetBytes((ushort)Source))
                .Concat(BitConverter.GetBytes(Algorithm))
                .Concat(BitConverter.GetBytes((ushort)OperationType))
                .Concat(BitConverter.GetBytes(NumberOfLastEvent))
                .Concat(BitConverter.GetBytes(ErrorCode))
                .Concat(BitConverter.GetBytes(ErrorHistory1))
                .Concat(BitConverter.GetBytes(ErrorHistory2))
                .Concat(BitConverter.GetBytes(ErrorHistory3))
                .Concat(BitConverter.GetBytes(ErrorHistory4))
                .Concat(BitConverter.GetBytes(ErrorHistory5))
                .ToArray();
        }
    }
}
