/*
 * Plain data shape for a glossary record: an integer key, an optional external id and integration
 * link, an actual flag, and lifecycle timestamps.
 */
using System;

namespace Sakura.Modules.Glossary
{
  public class GlossaryModel
  {
    public int Id { get; set; }

    public string ExternalId { get; set; }
    public int? IntegrationId { get; set; }

    public bool IsActual { get; set; }

    public DateTimeOffset Created { get; set; }
    public DateTimeOffset? Updated { get; set; }
    public DateTimeOffset? Synchronized { get; set; }
    public DateTimeOffset? Deleted { get; set; }
  }
}
