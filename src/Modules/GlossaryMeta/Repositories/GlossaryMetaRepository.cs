/*
 * Data access for glossary meta records through the shared EF-based async repository over the
 * application context.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.GlossaryMeta.Interfaces;
using Sakura.Modules.GlossaryMeta.Models;

namespace Sakura.Modules.GlossaryMeta.Repositories
{
  public class GlossaryMetaRepository : EFAsyncRepository<GlossaryMetaModel, ApplicationContext>, IGlossaryMetaRepository
  {
    public GlossaryMetaRepository(ApplicationContext context) : base(context)
    {
    }
  }
}
