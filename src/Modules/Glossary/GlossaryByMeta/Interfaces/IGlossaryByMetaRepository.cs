/*
 * Repository for meta-based glossary items that adds lookup by long id.
 */
using System.Threading.Tasks;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.GlossaryByMeta.Models;

namespace Sakura.Modules.Glossary.GlossaryByMeta.Interfaces
{
	public interface IGlossaryByMetaRepository : IAsyncRepository<GlossaryByMetaModel>
	{
		Task<GlossaryByMetaModel> GetAsync(long id);
	}
}
