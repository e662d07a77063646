/*
 * API shape of a dashboard. It carries `Config` as parsed JSON instead of the raw string stored in
 * the model.
 */
using Newtonsoft.Json;
using Sakura.Modules.Dashboard.Models;

namespace Sakura.Modules.Dashboard.Dto;

public class DashboardModelView
{
    public int Id { get; set; }
    
    public string Name { get; set; }
    
    public string Description { get; set; }
    
    public bool IsActual { get; set; }
    
    public int Index { get; set; }
    
    public object Config { get; set; }
    
    public DateTimeOffset Created { get; set; }

    public DashboardModelView() { }

    public DashboardModelView(DashboardModel data)
    {
        Id = data.Id;
        Name = data.Name;
        Description = data.Description;
        IsActual = data.IsActual;
        Index = data.Index;
        // Newtonsoft parses the stored string into a JSON token tree, so clients receive nested
        // JSON rather than a quoted string.
        Config = JsonConvert.DeserializeObject(data.Config);
        Created = data.Created;
    }

    /// <summary>
    /// `Created` is not copied back, and neither are the integration fields. The service sets or
    /// keeps those values itself.
    /// </summary>
    public DashboardModel ToModel()
    {
        return new DashboardModel()
        {
            Id = Id,
            Name = Name,
            Description = Description,
            IsActual = IsActual,
            Index = Index,
            Config = JsonConvert.SerializeObject(Config)
        };
    }
}
