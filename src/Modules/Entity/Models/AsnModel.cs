using Sakura.Modules.Glossary.FuelType.Models;

namespace Sakura.Modules.Entity.Models;

/// <summary>
/// An ASN device is an EntityModel plus a fuel type, identification numbers, a state and filling
/// settings.
/// </summary>
public class AsnModel : EntityModel, ICloneable
{
    public int? FuelTypeId { get; set; }
    public FuelTypeModel FuelType { get; set; }
    
    public string InstallationName { get; set; }
    public string SerialNumber { get; set; }
    public string TechNumber { get; set; }
    
    /// <summary>
    /// Поправка при расчете наполнения при группировке АСН
    /// </summary>
    public ushort Offset { get; set; }

    public AsnState State { get; set; }
    public DateTimeOffset? DateOfLastVerification { get; set; }
    
    /// <summary>
    /// Режим слива
    /// </summary>
    public string Algorithm { get; set; }
    
    /// <summary>
    /// Причина перевода в ремонт
    /// </summary>
    public string ReasonTransferToRepair { get; set; }

    /// <summary>
    /// Номер последней операции наполнения синхронизированный с внешней системой
    /// </summary>
    public uint LastExternalNumberOperation { get; set; }
    
    /// <summary>
    /// Clone is shallow, so FuelType, Unit and the other references are shared with the original.
    /// </summary>
    public object Clone() => MemberwiseClone();
}
