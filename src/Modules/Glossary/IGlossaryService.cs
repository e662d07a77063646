/*
 * Generic glossary CRUD with list import; DeleteAsync's force flag defaults to false when omitted.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sakura.Modules.Glossary
{
	public interface IGlossaryService<TModel>
    {
		Task<TModel> CreateAsync(TModel data);

		Task<List<TModel>> ImportAsync(List<TModel> data);
		
		Task<TModel> UpdateAsync(int id, TModel data);
		
		Task<TModel> DeleteAsync(int id, bool force = false);
    }
}
