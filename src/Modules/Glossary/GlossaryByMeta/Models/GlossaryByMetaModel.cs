/*
 * One glossary entry under a meta, with free-form attributes and lifecycle timestamps.
 */
namespace Sakura.Modules.Glossary.GlossaryByMeta.Models;
public class GlossaryByMetaModel
{
  public long Id { get; set; }
  public int GlossaryMetaId { get; set; }

  /// <summary>
  /// Typed as object so it can hold either the stored JSON text or its parsed form.
  /// </summary>
  public object Attributes { get; set; }

  public string ExternalId { get; set; }

  public int? IntegrationId { get; set; }

  public bool IsActual { get; set; }

  public DateTimeOffset Created { get; set; }

  public DateTimeOffset? Updated { get; set; }

  public DateTimeOffset? Synchronized { get; set; }

  public DateTimeOffset? Deleted { get; set; }

}
