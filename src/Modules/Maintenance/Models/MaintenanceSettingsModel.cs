namespace Sakura.Modules.Maintenance.Models;

/// <summary>
/// The maintenance periods ТО1, ТО2 and ТО3.
/// </summary>
public class MaintenanceSettingsModel
{
    public int Period1 { get; set; }
    public int Period2 { get; set; }
    public int Period3 { get; set; }
}
