/*
 * Gives the by-meta glossary the shared EF repository behaviour plus a lookup by long id.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.GlossaryByMeta.Interfaces;
using Sakura.Modules.Glossary.GlossaryByMeta.Models;

namespace Sakura.Modules.Glossary.GlossaryByMeta.Repositories;
public class GlossaryByMetaRepository : EFAsyncRepository<GlossaryByMetaModel, ApplicationContext>, IGlossaryByMetaRepository
{
  public GlossaryByMetaRepository(ApplicationContext context) : base(context)
  {
  }

  /// <summary>
  /// FindAsync returns an entity the context already tracks without a round trip, and otherwise
  /// queries by key.
  /// </summary>
  public async Task<GlossaryByMetaModel> GetAsync(long id)
  {
    return await context.Set<GlossaryByMetaModel>().FindAsync(id);
  }
}
