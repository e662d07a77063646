/*
 * Items of a meta-defined glossary, with every call taking an int metaId; single items use long
 * ids, unlike IGlossaryService's int ids, and ImportAsync accepts and returns lists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Glossary.GlossaryByMeta.Models;

namespace Sakura.Modules.Glossary.GlossaryByMeta.Interfaces
{
    public interface IGlossaryByMetaService
    {
        Task<GlossaryByMetaModel> CreateAsync(int metaId, GlossaryByMetaModel data);
		
        Task<List<GlossaryByMetaModel>> ImportAsync(int metaId, List<GlossaryByMetaModel> items);

        Task<GlossaryByMetaModel> UpdateAsync(int metaId, long id, GlossaryByMetaModel data);

        Task<GlossaryByMetaModel> DeleteAsync(int metaId, long id);
    }
}
