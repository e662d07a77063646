using System.ComponentModel.DataAnnotations;
using System.IO.Ports;
using Sakura.Core.Common.Models;

namespace Sakura.Core.Unit.UniversalFilling;

public class UniversalFillingSettingModel
{
    public UniversalFillingCommonSettingModel Common { get; set; }

    /// <summary>
    /// Optional. When it is set, both links are wrapped in a reserve transport.
    /// </summary>
    public UniversalFillingCommonSettingModel Reserve { get; set; }
}

/// <summary>
/// The same shape is used for both the primary link and the reserve link.
/// </summary>
public class UniversalFillingCommonSettingModel
{
    /// <summary>
    /// RTU uses ComPort, Baudrate and Parity and ignores IpAddress, Port and ReadFunction; any
    /// other value builds a TCP transport.
    /// </summary>
    public TypeConnection ConnectionType { get; set; }

    /// <summary>
    /// Id устройства. Необходим для RTU подключения
    /// </summary>
    public byte ModbusId { get; set; }

    /// <summary>
    /// Таймаут
    /// </summary>
    public int ReadTimeout { get; set; }

    /// <summary>
    /// Both timeouts are passed to the transport unchanged, for RTU and TCP alike.
    /// </summary>
    public int WriteTimeout { get; set; }

    /// <summary>
    /// Метод отправки запроса для получения регистров
    /// </summary>
    public ModbusReadFunction ReadFunction { get; set; }

    /// <summary>
    /// Длина пакета modbus (для сокращением запросом по сети)
    /// </summary>
    public ushort MaxPacketReadSize { get; set; }

    #region TCP/IP
    /// <summary>
    /// Ip-Адрес устройства
    /// </summary>
    [RegularExpression(
        @"^((([01]?[0-9]{1,2})|(2[0-4][0-9])|(25[0-5]))[.]){3}(([0-1]?[0-9]{1,2})|(2[0-4][0-9])|(25[0-5]))$",
        ErrorMessage = "TransportIpAddress is invalid")]
    public string IpAddress { get; set; }

    /// <summary>
    /// Port устройства
    /// </summary>
    public int Port { get; set; }
    #endregion

    #region RTU

    /// <summary>
    /// Последовательный порт
    /// </summary>
    public string ComPort { get; set; }

    /// <summary>
    /// Скорость порта. Бит/с
    /// </summary>
    public int Baudrate { get; set; }

    /// <summary>
    /// Контроль четности
    /// </summary>
    public Parity Parity { get; set; }

    #endregion
}
