/*
 * Synchronization directions ExternalToSakura = 0, SakuraToExternal = 1 and Full = 2.
 */
namespace Sakura.Modules.Integration.Enums
{
	public enum IntegrationDatabaseSynchronizationType
	{
		ExternalToSakura,
		SakuraToExternal,
		Full
	}
}
