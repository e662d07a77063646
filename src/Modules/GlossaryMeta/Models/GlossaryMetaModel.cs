/*
 * Glossary meta record as stored and returned. Attributes and Config hold JSON text when saved and
 * parsed JSON after the controller reads them.
 */
using System;

namespace Sakura.Modules.GlossaryMeta.Models
{
  public class GlossaryMetaModel
  {
    public int Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public object Attributes { get; set; }
    public object Config { get; set; }
    public bool IsActual { get; set; }

    public string ExternalId { get; set; }
    public int? IntegrationId { get; set; }

    public DateTimeOffset Created { get; set; }
    public DateTimeOffset? Updated { get; set; }
    public DateTimeOffset? Synchronized { get; set; }
    public DateTimeOffset? Deleted { get; set; }
  }
}
