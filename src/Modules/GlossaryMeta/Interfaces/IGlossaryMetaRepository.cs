/*
 * Repository contract for GlossaryMetaModel, adding nothing to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.GlossaryMeta.Models;

namespace Sakura.Modules.GlossaryMeta.Interfaces
{
    public interface IGlossaryMetaRepository : IAsyncRepository<GlossaryMetaModel>
    {
    }
}
