/*
 * Syncs a glossary record from an integration by external id, update time and attribute
 * dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sakura.Modules.Glossary
{
	public interface IGlossarySynchronization
    {
		Task<GlossaryModel> SyncByIntegration(string externalId, System.DateTimeOffset updated, IDictionary<string, object> attributes);
	}
}
