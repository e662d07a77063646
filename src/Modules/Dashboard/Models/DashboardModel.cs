/*
 * Stored dashboard entity.
 */
namespace Sakura.Modules.Dashboard.Models;

public class DashboardModel
{
    public int Id { get; set; }

    public int? IntegrationId { get; set; }

    public string? ExternalId { get; set; }

    public string Name { get; set; }
    
    public string Description { get; set; }
    
    /// <summary>
    /// Raw JSON text, which the DTO parses and re-serializes.
    /// </summary>
    public string Config { get; set; }

    public bool IsActual { get; set; }
    
    public int Index { get; set; }

    public DateTimeOffset Created { get; set; }

    public DateTimeOffset? Updated { get; set; }

    /// <summary>
    /// A non-null value marks the row as soft-deleted and hidden by the query filter.
    /// </summary>
    public DateTimeOffset? Deleted { get; set; }
    
    /// <summary>
    /// The service keeps this value only when `ExternalId` is set.
    /// </summary>
    public DateTimeOffset? Synchronized { get; set; }
}
