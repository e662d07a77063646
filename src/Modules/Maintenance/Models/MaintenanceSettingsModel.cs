namespace Sakura.Modules.Maintenance.Models;

/// <summary>
/// The maintenance periods ТО1, ТО2 and ТО3 in days (0 - none), and when each was last done or
/// rejected (by its number, 1 to 3).
/// </summary>
public class MaintenanceSettingsModel
{
    public int Period1 { get; set; }
    public int Period2 { get; set; }
    public int Period3 { get; set; }
    public Dictionary<int, DateTimeOffset> Done { get; set; } = new();
}
