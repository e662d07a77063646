/*
 * Typed description of a grid dashboard layout: a column count, a row height, compaction and
 * responsive flags, and a list of placed widgets.
 */
namespace Sakura.Modules.Dashboard.Models;

public class DashboardConfigModel
{
    public ushort ColNum { get; set; }

    public ushort RowHeight { get; set; }

    public bool VerticalCompact { get; set; }

    public bool Responsive { get; set; }
    
    public List<DashboardConfigLayoutItem> Layout { get; set; }
}

/// <summary>
/// One placed widget. `X` and `Y` give its grid position and `W` and `H` its size, all as unsigned
/// 16-bit values.
/// </summary>
public class DashboardConfigLayoutItem
{
    public int Id { get; set; }
    
    public string Label { get; set; }
    
    public string WidgetType { get; set; }

    public List<DashboardConfigFeatureItem> Features { get; set; }
    
    public ushort X { get; set; }

    public ushort Y { get; set; }

    public ushort W { get; set; }

    public ushort H { get; set; }
};

public class DashboardConfigFeatureItem
{
    public string Type { get; set; }

    /// <summary>
    /// Untyped, so each feature `Type` can carry its own payload.
    /// </summary>
    public object Data { get; set; }
}
