/*
 * Runtime state of a universal filling unit that is published to the hub. Info holds values parsed
 * from the device's info registers. Diagnostic holds the unit's own state, pause deadline,
 * reserve-link flag, cycle count and recent cycle times.
 */
namespace Sakura.Core.Unit.UniversalFilling;

public class UniversalFillingModel
{
    public UniversalFillingInfoModel Info { get; set; }
    public UniversalFillingDiagnostic Diagnostic { get; set; }

    public UniversalFillingModel()
    {
        Info = new UniversalFillingInfoModel();
        Diagnostic = new UniversalFillingDiagnostic();
    }
}

public class UniversalFillingInfoModel
{
    public ushort CycleCount { get; set; }

    public ushort CommunicationStatus { get; set; }

    public ushort EquipmentStatus { get; set; }

    public uint CurrentTimestamp { get; set; }
}

public class UniversalFillingDiagnostic
{
    public StateUnit State { get; set; }

    public DateTimeOffset? PauseUntil { get; set; }

    public bool IsReserveTransportActive { get; set; }

    /// <summary>
    /// Counts cycles since the last state change, because the unit resets it on every transition.
    /// </summary>
    public ulong CycleCount { get; set; }

    public List<uint> CycleTime { get; set; }

    public UniversalFillingDiagnostic()
    {
        State = StateUnit.Created;
        PauseUntil = null;
        IsReserveTransportActive = false;
        CycleCount = 0;
        CycleTime = new List<uint>();
    }
}
