using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.GlossaryMeta.Models;

namespace Sakura.Modules.GlossaryMeta.Interfaces
{
    public interface IGlossaryMetaService
    {
        Task<GlossaryMetaModel> CreateAsync(GlossaryMetaModel data);
        
        Task<List<GlossaryMetaModel>> ImportAsync(List<GlossaryMetaModel> items);

        Task<GlossaryMetaModel> UpdateAsync(int id, GlossaryMetaModel data);

        /// <summary>
        /// Unlike IGlossaryService, DeleteAsync here has no force option.
        /// </summary>
        Task<GlossaryMetaModel> DeleteAsync(int id);
    }
}
